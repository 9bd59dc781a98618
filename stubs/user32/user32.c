/*
 * Stand-in for Windows' user32.dll, built to libuser32.so so that Mono loads it for
 * DllImport("user32.dll"). It holds only the six functions that OverlayStateForm calls and acts
 * on the real X display: a window handle is an X window id, and the top-level windows are the
 * root's children. X has no capture exclusion, so SetWindowDisplayAffinity only records its value
 * on the window as the CARDINAL property _WIN32_DISPLAY_AFFINITY.
 */
#include <stdio.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef int (*EnumWindowsProc)(Window, void *);

static Display *dpy;
static XErrorHandler previous;

/* A window that vanished between two calls gives an X error; on this connection it is ignored
   instead of ending the process, and errors of other connections go to the handler set before. */
static int ignore_own_errors(Display *d, XErrorEvent *e)
{
    return d == dpy || !previous ? 0 : previous(d, e);
}

static Display *display(void)
{
    if (!dpy && (dpy = XOpenDisplay(NULL)))
        previous = XSetErrorHandler(ignore_own_errors);
    return dpy;
}

int EnumWindows(EnumWindowsProc proc, void *param)
{
    Window root, parent, *children = NULL;
    unsigned int count, i;
    if (!display() || !XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &count))
        return 0;
    for (i = 0; i < count && proc(children[i], param); i++) {}
    if (children) XFree(children);
    return 1;
}

int IsWindowVisible(Window w)
{
    XWindowAttributes a;
    return display() && XGetWindowAttributes(dpy, w, &a) && a.map_state == IsViewable;
}

int GetClassName(Window w, char *buffer, int size)
{
    XClassHint hint;
    if (!display() || !XGetClassHint(dpy, w, &hint))
        return 0;
    snprintf(buffer, size, "%s", hint.res_class);
    XFree(hint.res_name);
    XFree(hint.res_class);
    return strlen(buffer);
}

int GetWindowRect(Window w, RECT *rect)
{
    XWindowAttributes a;
    Window child;
    if (!display() || !XGetWindowAttributes(dpy, w, &a))
        return 0;
    XTranslateCoordinates(dpy, w, a.root, -a.border_width, -a.border_width, &rect->left, &rect->top, &child);
    rect->right = rect->left + a.width + 2 * a.border_width;
    rect->bottom = rect->top + a.height + 2 * a.border_width;
    return 1;
}

/* X never raises or focuses a window that is only moved, so the flags need nothing more. */
int SetWindowPos(Window w, Window insertAfter, int x, int y, int width, int height, unsigned int flags)
{
    if (!display())
        return 0;
    XMoveResizeWindow(dpy, w, x, y, width, height);
    XSync(dpy, False);
    return 1;
}

int SetWindowDisplayAffinity(Window w, unsigned int affinity)
{
    long value = affinity;
    if (!display())
        return 0;
    XChangeProperty(dpy, w, XInternAtom(dpy, "_WIN32_DISPLAY_AFFINITY", False), XA_CARDINAL, 32,
                    PropModeReplace, (unsigned char *)&value, 1);
    XSync(dpy, False);
    return 1;
}
