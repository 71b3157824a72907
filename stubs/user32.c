/* user32.dll 的替身（stand-in）：Mono 在 Linux/X11 下找不到 user32.dll，
 * 本文件编译为 libuser32.so 放在 IEViewer.exe 旁，只提供程序调用的两个函数。
 *   ReleaseCapture：直接返回成功。
 *   SendMessage(hWnd, WM_NCLBUTTONDOWN, HTCAPTION, 0)：与 Windows 一样拖动窗口——
 *     找到 hWnd 在根窗口下的顶层祖先，左键按住期间跟随指针移动它，松开后返回。
 *   其他消息返回 0。 */
#include <X11/Xlib.h>
#include <unistd.h>

#define WM_NCLBUTTONDOWN 0xA1
#define HTCAPTION 2

int ReleaseCapture(void)
{
    return 1;
}

static Window TopLevel(Display *d, Window w)
{
    Window root, parent, *kids;
    unsigned int n;
    while (XQueryTree(d, w, &root, &parent, &kids, &n))
    {
        if (kids) XFree(kids);
        if (parent == root || parent == None) break;
        w = parent;
    }
    return w;
}

void *SendMessage(void *hWnd, int msg, void *wParam, void *lParam)
{
    if (msg != WM_NCLBUTTONDOWN || (long)wParam != HTCAPTION) return 0;
    Display *d = XOpenDisplay(NULL);
    if (!d) return 0;
    Window w = TopLevel(d, (Window)hWnd);
    XWindowAttributes a;
    Window root, child;
    int x0, y0, x, y, wx, wy;
    unsigned int mask;
    XGetWindowAttributes(d, w, &a);
    XQueryPointer(d, w, &root, &child, &x0, &y0, &wx, &wy, &mask);
    // 左键按住期间窗口跟随指针
    while (XQueryPointer(d, w, &root, &child, &x, &y, &wx, &wy, &mask) && (mask & Button1Mask))
    {
        XMoveWindow(d, w, a.x + x - x0, a.y + y - y0);
        XFlush(d);
        usleep(10000);
    }
    XCloseDisplay(d);
    return 0;
}
