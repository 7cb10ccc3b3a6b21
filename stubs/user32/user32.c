/*
 * Stand-in for user32.dll's ReleaseCapture and SendMessage, for Mono on X11 only (app.config maps
 * user32.dll here); not Windows' user32, which Windows builds still call. Where no window manager
 * runs, SendMessage(WM_NCLBUTTONDOWN, hit-test code) does what the system's move and size loop does
 * on Windows: while the left button stays down, it follows the pointer and moves the top-level X
 * window that holds hWnd, or moves and resizes the edges that the code names, not below the
 * window's minimum size. Built by the client's project: gcc -shared -fPIC user32.c -lX11.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <unistd.h>

#define WM_NCLBUTTONDOWN 0xA1
enum { HT_CAPTION = 2, HT_LEFT = 10, HT_RIGHT, HT_TOP, HT_TOPLEFT, HT_TOPRIGHT, HT_BOTTOM, HT_BOTTOMLEFT, HT_BOTTOMRIGHT };

int ReleaseCapture(void)
{
    return 1;
}

static int at_least(int value, int minimum)
{
    return value < minimum ? minimum : value;
}

void *SendMessage(void *hWnd, int message, void *wParam, void *lParam)
{
    Display *display;
    Window window = (Window)hWnd, root, parent, child, *children;
    unsigned int count, width, height, border, depth, mask;
    int x, y, startX, startY, pointerX, pointerY, windowX, windowY, down = 1;
    int minWidth = 1, minHeight = 1;
    long hit = (long)wParam, supplied;
    XSizeHints hints;

    if (message != WM_NCLBUTTONDOWN || !(display = XOpenDisplay(NULL))) return 0;
    /* The top-level window is the one whose parent is the root window. */
    while (XQueryTree(display, window, &root, &parent, &children, &count))
    {
        if (children) XFree(children);
        if (parent == root) break;
        window = parent;
    }
    XGetGeometry(display, window, &root, &x, &y, &width, &height, &border, &depth);
    if (XGetWMNormalHints(display, window, &hints, &supplied) && (hints.flags & PMinSize))
    {
        minWidth = at_least(hints.min_width, 1);
        minHeight = at_least(hints.min_height, 1);
    }
    int left = hit == HT_LEFT || hit == HT_TOPLEFT || hit == HT_BOTTOMLEFT;
    int right = hit == HT_RIGHT || hit == HT_TOPRIGHT || hit == HT_BOTTOMRIGHT;
    int top = hit == HT_TOP || hit == HT_TOPLEFT || hit == HT_TOPRIGHT;
    int bottom = hit == HT_BOTTOM || hit == HT_BOTTOMLEFT || hit == HT_BOTTOMRIGHT;
    XQueryPointer(display, root, &root, &child, &startX, &startY, &windowX, &windowY, &mask);
    while (down)
    {
        XQueryPointer(display, root, &root, &child, &pointerX, &pointerY, &windowX, &windowY, &mask);
        down = (mask & Button1Mask) != 0;
        int dx = pointerX - startX, dy = pointerY - startY;
        int newX = x, newY = y, newWidth = (int)width, newHeight = (int)height;
        if (hit == HT_CAPTION)
        {
            newX += dx;
            newY += dy;
        }
        if (right) newWidth = at_least((int)width + dx, minWidth);
        if (left)
        {
            newWidth = at_least((int)width - dx, minWidth);
            newX = x + (int)width - newWidth;
        }
        if (bottom) newHeight = at_least((int)height + dy, minHeight);
        if (top)
        {
            newHeight = at_least((int)height - dy, minHeight);
            newY = y + (int)height - newHeight;
        }
        XMoveResizeWindow(display, window, newX, newY, (unsigned int)newWidth, (unsigned int)newHeight);
        XFlush(display);
        usleep(10000);
    }
    XCloseDisplay(display);
    return 0;
}
