/*
 * Stand-in for Windows' setupapi.dll, built as libsetupapi.so for Mono. It is not Windows code:
 * it serves only the calls TaldaZo makes (DisplayUtils, WmiUtils, AutoClosingMessageBox) to count
 * the machine's keyboards.
 *
 * The keyboard class ("keyboard", GUID 4D36E96B-E325-11CE-BFC1-08002BE10318) lists the keyboards
 * of the Linux input device list, /proc/bus/input/devices, or of the file that the environment
 * setting TALDAZO_INPUT_DEVICES names. A device there is a keyboard when its handlers include
 * "kbd" and its event bits include key repeat (EV_REP), as real keyboards have and power buttons
 * do not. Any other class has no devices. As on Windows, a device information set is a pointer to
 * memory of its own, and SetupDiEnumDeviceInfo refuses a SP_DEVINFO_DATA whose cbSize is not the
 * size of that structure in this process (32 bytes in a 64-bit one, with its pointer-sized field).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;

static const GUID KEYBOARD = { 0x4D36E96B, 0xE325, 0x11CE, { 0xBF, 0xC1, 0x08, 0x00, 0x2B, 0xE1, 0x03, 0x18 } };

typedef struct { int count; } DeviceSet;

#define MAX_SETS 64
static DeviceSet *sets[MAX_SETS];

/* The slot of a set that SetupDiGetClassDevs handed out, or -1. */
static int find_set(intptr_t handle)
{
    for (int i = 0; i < MAX_SETS; i++)
        if (handle && sets[i] == (DeviceSet *)handle)
            return i;
    return -1;
}

static int count_keyboards(void)
{
    const char *path = getenv("TALDAZO_INPUT_DEVICES");
    FILE *f = fopen(path && *path ? path : "/proc/bus/input/devices", "r");
    if (!f)
        return 0;
    char line[1024];
    int count = 0, kbd = 0;
    unsigned long ev = 0;
    for (;;) {
        char *got = fgets(line, sizeof line, f);
        if (!got || line[0] == '\n') {            /* a blank line ends a device */
            if (kbd && (ev & (1UL << 20)))
                count++;
            kbd = 0;
            ev = 0;
            if (!got)
                break;
        } else if (strncmp(line, "H: Handlers=", 12) == 0) {
            for (char *t = strtok(line + 12, " \n"); t; t = strtok(NULL, " \n"))
                if (strcmp(t, "kbd") == 0)
                    kbd = 1;
        } else if (strncmp(line, "B: EV=", 6) == 0) {
            ev = strtoul(line + 6, NULL, 16);
        }
    }
    fclose(f);
    return count;
}

int SetupDiClassGuidsFromName(const char *name, GUID *list, uint32_t size, uint32_t *required)
{
    if (!name || strcasecmp(name, "keyboard") != 0) {
        *required = 0;
        return 1;
    }
    *required = 1;
    if (size < 1)
        return 0;
    list[0] = KEYBOARD;
    return 1;
}

/* The enumerator may be a number, a string or a pointer in the callers' declarations; it is not
   used. */
intptr_t SetupDiGetClassDevs(const GUID *cls, const void *enumerator, void *parent, uint32_t flags)
{
    (void)enumerator; (void)parent; (void)flags;
    for (int i = 0; i < MAX_SETS; i++) {
        if (!sets[i]) {
            sets[i] = malloc(sizeof **sets);
            if (!sets[i])
                return -1;
            sets[i]->count = cls && memcmp(cls, &KEYBOARD, sizeof KEYBOARD) == 0 ? count_keyboards() : 0;
            return (intptr_t)sets[i];
        }
    }
    return -1;
}

int SetupDiEnumDeviceInfo(intptr_t handle, uint32_t index, SP_DEVINFO_DATA *data)
{
    int i = find_set(handle);
    return i >= 0 && data && data->cbSize == sizeof *data && index < (uint32_t)sets[i]->count;
}

int SetupDiDestroyDeviceInfoList(intptr_t handle)
{
    int i = find_set(handle);
    if (i < 0)
        return 0;
    free(sets[i]);
    sets[i] = NULL;
    return 1;
}
