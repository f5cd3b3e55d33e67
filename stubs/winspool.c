/*
 * Stand-in for Windows' winspool.drv, built as libwinspool.Drv.so for Mono. It is not Windows
 * code: it serves only the calls RawPrinterHelper makes.
 *
 * A printer is a folder under the spool folder that the environment setting TALDAZO_SPOOL_DIR
 * names; OpenPrinter fails for a printer that has no folder there. Each document's bytes land in
 * a new file, doc-XXXXXX, in its printer's folder.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct {
    char folder[4096];
    FILE *doc;
} Printer;

int OpenPrinterA(const char *name, Printer **handle, void *defaults)
{
    (void)defaults;
    *handle = NULL;
    const char *spool = getenv("TALDAZO_SPOOL_DIR");
    if (!spool || !name || !*name || strchr(name, '/'))
        return 0;
    Printer *p = calloc(1, sizeof *p);
    struct stat st;
    snprintf(p->folder, sizeof p->folder, "%s/%s", spool, name);
    if (stat(p->folder, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(p);
        return 0;
    }
    *handle = p;
    return 1;
}

int ClosePrinter(Printer *p)
{
    if (!p)
        return 0;
    if (p->doc)
        fclose(p->doc);
    free(p);
    return 1;
}

/* The document information (name, output file, data type) is not used: the bytes are kept raw. */
int StartDocPrinterA(Printer *p, int32_t level, void *info)
{
    (void)level; (void)info;
    if (!p || p->doc)
        return 0;
    char path[4200];
    snprintf(path, sizeof path, "%s/doc-XXXXXX", p->folder);
    int fd = mkstemp(path);
    if (fd < 0)
        return 0;
    p->doc = fdopen(fd, "wb");
    return p->doc != NULL;
}

int EndDocPrinter(Printer *p)
{
    if (!p || !p->doc)
        return 0;
    int ok = fclose(p->doc) == 0;
    p->doc = NULL;
    return ok;
}

int StartPagePrinter(Printer *p) { return p && p->doc; }

int EndPagePrinter(Printer *p) { return p && p->doc; }

int WritePrinter(Printer *p, const void *bytes, int32_t count, int32_t *written)
{
    *written = 0;
    if (!p || !p->doc || count < 0)
        return 0;
    *written = (int32_t)fwrite(bytes, 1, (size_t)count, p->doc);
    return *written == count;
}
