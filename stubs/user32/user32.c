/*
 * Stand-in for user32 under Mono: a small native library that Mono loads for
 * DllImport("user32.dll"). It does the window calls that util.win32.Native declares on the real
 * X11 windows (under Mono a control's Handle is an X11 window id), through its own Xlib
 * connection to the display in DISPLAY.
 */
#include <X11/Xlib.h>
#include <pthread.h>
#include <stdint.h>

typedef struct { int32_t left, top, right, bottom; } RECT;

#define GW_HWNDNEXT 2
#define GW_CHILD 5
#define SWP_NOSIZE 0x1
#define SWP_NOMOVE 0x2

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static int failed;

static int ignore_error(Display *d, XErrorEvent *e) { (void)d; (void)e; failed = 1; return 0; }

/* Takes the lock and the connection; X errors of the calls until leave() are only noted. */
static Display *enter(int (**previous)(Display *, XErrorEvent *))
{
    pthread_mutex_lock(&lock);
    if (!display)
        display = XOpenDisplay(NULL);
    failed = 0;
    *previous = XSetErrorHandler(ignore_error);
    return display;
}

static int leave(int (*previous)(Display *, XErrorEvent *))
{
    int ok;
    if (display)
        XSync(display, False);
    XSetErrorHandler(previous);
    ok = display && !failed;
    pthread_mutex_unlock(&lock);
    return ok;
}

/* The parent and the children (bottom to top) of a window; 0 when it does not exist. */
static int tree(Display *d, Window w, Window *parent, Window **children, unsigned int *count)
{
    Window root;
    *children = NULL;
    *count = 0;
    return d && XQueryTree(d, w, &root, parent, children, count) && !failed;
}

uintptr_t GetParent(uintptr_t hwnd)
{
    int (*previous)(Display *, XErrorEvent *);
    Display *d = enter(&previous);
    Window parent = 0, *children;
    unsigned int count;
    if (tree(d, hwnd, &parent, &children, &count))
    {
        if (parent == DefaultRootWindow(d))
            parent = 0;
        XFree(children);
    }
    else
        parent = 0;
    leave(previous);
    return parent;
}

int IsChild(uintptr_t parent, uintptr_t hwnd)
{
    int (*previous)(Display *, XErrorEvent *);
    Display *d = enter(&previous);
    Window w = hwnd, up, *children;
    unsigned int count;
    int found = 0;
    while (!found && w && tree(d, w, &up, &children, &count))
    {
        XFree(children);
        w = up == DefaultRootWindow(d) ? 0 : up;
        found = w && w == parent;
    }
    leave(previous);
    return found;
}

/* GW_CHILD: the topmost child; GW_HWNDNEXT: the sibling below the window. */
uintptr_t GetWindow(uintptr_t hwnd, uint32_t cmd)
{
    int (*previous)(Display *, XErrorEvent *);
    Display *d = enter(&previous);
    Window result = 0, parent, *children;
    unsigned int count, i;
    if (cmd == GW_CHILD && tree(d, hwnd, &parent, &children, &count))
    {
        if (count)
            result = children[count - 1];
        XFree(children);
    }
    else if (cmd == GW_HWNDNEXT && tree(d, hwnd, &parent, &children, &count) && (XFree(children), 1)
             && tree(d, parent, &parent, &children, &count))
    {
        for (i = 1; i < count; i++)
            if (children[i] == hwnd)
                result = children[i - 1];
        XFree(children);
    }
    leave(previous);
    return result;
}

/* The window's rectangle in screen coordinates. */
int GetWindowRect(uintptr_t hwnd, RECT *rect)
{
    int (*previous)(Display *, XErrorEvent *);
    Display *d = enter(&previous);
    XWindowAttributes attributes;
    Window child;
    int x = 0, y = 0;
    rect->left = rect->top = rect->right = rect->bottom = 0;
    if (d && XGetWindowAttributes(d, hwnd, &attributes)
        && XTranslateCoordinates(d, hwnd, DefaultRootWindow(d), 0, 0, &x, &y, &child))
    {
        rect->left = x;
        rect->top = y;
        rect->right = x + attributes.width;
        rect->bottom = y + attributes.height;
    }
    return leave(previous);
}

int SetWindowPos(uintptr_t hwnd, intptr_t after, int x, int y, int cx, int cy, uint32_t flags)
{
    int (*previous)(Display *, XErrorEvent *);
    Display *d = enter(&previous);
    (void)after;
    if (d && !(flags & SWP_NOMOVE) && !(flags & SWP_NOSIZE))
        XMoveResizeWindow(d, hwnd, x, y, cx > 0 ? cx : 1, cy > 0 ? cy : 1);
    else if (d && !(flags & SWP_NOSIZE))
        XResizeWindow(d, hwnd, cx > 0 ? cx : 1, cy > 0 ? cy : 1);
    else if (d && !(flags & SWP_NOMOVE))
        XMoveWindow(d, hwnd, x, y);
    return leave(previous);
}

/* The screen's resolution in dots per inch. */
uint32_t GetDpiForWindow(uintptr_t hwnd)
{
    int (*previous)(Display *, XErrorEvent *);
    Display *d = enter(&previous);
    uint32_t dpi = 96;
    (void)hwnd;
    if (d && DisplayWidthMM(d, DefaultScreen(d)) > 0)
        dpi = (uint32_t)(DisplayWidth(d, DefaultScreen(d)) * 25.4 / DisplayWidthMM(d, DefaultScreen(d)) + 0.5);
    leave(previous);
    return dpi;
}

uintptr_t GetForegroundWindow(void)
{
    int (*previous)(Display *, XErrorEvent *);
    Display *d = enter(&previous);
    Window focus = 0;
    int revert;
    if (d)
        XGetInputFocus(d, &focus, &revert);
    leave(previous);
    return focus > PointerRoot ? focus : 0;
}

/* Raises the window and gives it the input focus; false when it is not viewable. */
int SetForegroundWindow(uintptr_t hwnd)
{
    int (*previous)(Display *, XErrorEvent *);
    Display *d = enter(&previous);
    if (d)
    {
        XRaiseWindow(d, hwnd);
        XSetInputFocus(d, hwnd, RevertToParent, CurrentTime);
    }
    return leave(previous);
}
