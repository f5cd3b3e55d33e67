/*
 * Stand-in for Windows' user32.dll, built as libuser32.so for Mono. It is not Windows code: it
 * serves only the two calls AutoClosingMessageBox makes, on the X11 display that Mono's WinForms
 * uses (DISPLAY).
 *
 * FindWindow finds a window below the root whose title (_NET_WM_NAME or WM_NAME) is the given
 * text and returns its X11 id; the class name is not matched, as TaldaZo passes none. SendMessage
 * with WM_CLOSE asks that window to close, as a window manager does, with a WM_DELETE_WINDOW
 * client message; Mono's WinForms turns that into WM_CLOSE for the form. Other messages are
 * ignored.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

#define WM_CLOSE 0x0010

static int has_title(Display *dpy, Window w, const char *title)
{
    int same = 0;
    XTextProperty prop;
    Atom net_name = XInternAtom(dpy, "_NET_WM_NAME", False);
    if (XGetTextProperty(dpy, w, &prop, net_name) && prop.value) {
        same = strcmp((const char *)prop.value, title) == 0;
        XFree(prop.value);
    }
    char *name = NULL;
    if (!same && XFetchName(dpy, w, &name) && name) {
        same = strcmp(name, title) == 0;
        XFree(name);
    }
    return same;
}

static Window find_titled(Display *dpy, Window parent, const char *title)
{
    Window root, up, *children = NULL, found = 0;
    unsigned int n = 0;
    if (!XQueryTree(dpy, parent, &root, &up, &children, &n))
        return 0;
    for (unsigned int i = 0; i < n && !found; i++)
        if (has_title(dpy, children[i], title))
            found = children[i];
    for (unsigned int i = 0; i < n && !found; i++)
        found = find_titled(dpy, children[i], title);
    if (children)
        XFree(children);
    return found;
}

intptr_t FindWindow(const char *class_name, const char *title)
{
    (void)class_name;
    if (!title)
        return 0;
    Display *dpy = XOpenDisplay(NULL);
    if (!dpy)
        return 0;
    Window w = find_titled(dpy, DefaultRootWindow(dpy), title);
    XCloseDisplay(dpy);
    return (intptr_t)w;
}

intptr_t SendMessage(intptr_t hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    (void)wparam; (void)lparam;
    if (msg != WM_CLOSE || !hwnd)
        return 0;
    Display *dpy = XOpenDisplay(NULL);
    if (!dpy)
        return 0;
    XEvent ev;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = (Window)hwnd;
    ev.xclient.message_type = XInternAtom(dpy, "WM_PROTOCOLS", False);
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)XInternAtom(dpy, "WM_DELETE_WINDOW", False);
    ev.xclient.data.l[1] = CurrentTime;
    XSendEvent(dpy, (Window)hwnd, False, NoEventMask, &ev);
    XCloseDisplay(dpy);
    return 0;
}
