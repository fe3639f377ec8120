/*
 * Stand-in for BelbeTor.WinForms.WGL.dll, the Windows-only helper that gives a form an OpenGL
 * context through WGL. Here Windows Forms runs under Mono on X11, where a form's Handle is its X11
 * window, so the same three calls are made with GLX on that window instead.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <GL/glx.h>

static Display *MyDisplay;
static Window MyWindow;

/* The context goes on a visual matching the window's own, as a context must. */
int SetupWin32Context(void *hWnd, void **phRC)
{
    XWindowAttributes Attributes;
    XVisualInfo Template, *Visual;
    GLXContext Context;
    int Count, DoubleBuffered = 0;

    if (!MyDisplay && !(MyDisplay = XOpenDisplay(NULL))) return 0;
    if (!XGetWindowAttributes(MyDisplay, (Window)hWnd, &Attributes)) return 0;

    Template.visualid = XVisualIDFromVisual(Attributes.visual);
    Visual = XGetVisualInfo(MyDisplay, VisualIDMask, &Template, &Count);
    if (!Visual) return 0;
    glXGetConfig(MyDisplay, Visual, GLX_DOUBLEBUFFER, &DoubleBuffered);
    Context = DoubleBuffered ? glXCreateContext(MyDisplay, Visual, NULL, True) : NULL;
    XFree(Visual);
    if (!Context || !glXMakeCurrent(MyDisplay, (Window)hWnd, Context)) return 0;

    MyWindow = (Window)hWnd;
    *phRC = Context;
    return 1;
}

int Win32SwapBuffers(void)
{
    if (!MyWindow) return 0;

    glXSwapBuffers(MyDisplay, MyWindow);
    return 1;
}

void DestroyWin32Context(void *hRC)
{
    if (!hRC) return;

    glXMakeCurrent(MyDisplay, None, NULL);
    glXDestroyContext(MyDisplay, (GLXContext)hRC);
    MyWindow = 0;
}
