/*
 * libBelbeTor.X11.so: the X11 back end that XlibWindow forwards to. One window with a GLX
 * context; its input goes into a FIFO of PipeMessages that getMessage hands on one at a time.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <GL/glx.h>
#include <poll.h>
#include <stdlib.h>
#include <string.h>

/* Must match PipeMessage's explicit layout byte for byte: type at 0, payload at 1, Y at 5, button at 9. */
#pragma pack(push, 1)
typedef struct
{
    unsigned char MyType;
    /* MyPointX doubles as the wheel; MyKeyPress's first byte doubles as the key and the special key. */
    union
    {
        int MyPointX;
        unsigned short MyKeyPress;
    } MyPayload;
    int MyPointY;
    unsigned char MyMouseButton;
} PipeMessage;
#pragma pack(pop)

/* PipeMessageType, eKey and eSpecialKey, with the values the C# side gives them. */
enum { TypeMouseDown = 1, TypeMouseUp, TypeMouseMove, TypeKeyPress, TypeSpecialKeyPress, TypeKeyDown, TypeKeyUp, TypeMouseWheel };
enum { KeyLeft = 1, KeyRight, KeyUp, KeyDown, KeyControl, KeyAlt, KeyShift };
enum { SpecialTab = 1, SpecialBackspace, SpecialEscape, SpecialPrintscreen, SpecialHome, SpecialEnd, SpecialPageUp, SpecialPageDown,
       SpecialCopy, SpecialPaste, SpecialEnter, SpecialF1 };

/* Messages beyond this many unread are dropped. */
#define MyQueueSize 1024
/* How long readFromClipboard waits for another program to answer. */
#define MyClipboardWaitMilliseconds 1000

static Display *MyDisplay;
static Window MyWindow;
static Colormap MyColormap;
static GLXContext MyContext;
static Atom MyDeleteAtom, MyClipboardAtom, MyUtf8Atom, MyTargetsAtom, MyPropertyAtom;
static int MyWidth, MyHeight, MyMapped, MyClosed = 1;
static char *MyClipboardText;

static PipeMessage MyQueue[MyQueueSize];
static int MyQueueHead, MyQueueCount;

static PipeMessage *enqueue(unsigned char TheType, int TheX, int TheY, unsigned char TheButton)
{
    PipeMessage *Message;
    if (MyQueueCount == MyQueueSize) return NULL;

    Message = &MyQueue[(MyQueueHead + MyQueueCount++) % MyQueueSize];
    memset(Message, 0, sizeof(PipeMessage));
    Message->MyType = TheType;
    Message->MyPayload.MyPointX = TheX;
    Message->MyPointY = TheY;
    Message->MyMouseButton = TheButton;
    return Message;
}

static void enqueueKey(unsigned char TheType, unsigned short TheKey)
{
    PipeMessage *Message = enqueue(TheType, 0, 0, 0);
    if (Message) Message->MyPayload.MyKeyPress = TheKey;
}

static int keyAction(KeySym TheSym)
{
    switch (TheSym)
    {
        case XK_Left: return KeyLeft;
        case XK_Right: return KeyRight;
        case XK_Up: return KeyUp;
        case XK_Down: return KeyDown;
        case XK_Control_L: case XK_Control_R: return KeyControl;
        case XK_Alt_L: case XK_Alt_R: return KeyAlt;
        case XK_Shift_L: case XK_Shift_R: return KeyShift;
    }
    return 0;
}

static int specialKey(KeySym TheSym)
{
    if (TheSym >= XK_F1 && TheSym <= XK_F12) return SpecialF1 + (int)(TheSym - XK_F1);
    switch (TheSym)
    {
        case XK_Tab: case XK_ISO_Left_Tab: return SpecialTab;
        case XK_BackSpace: return SpecialBackspace;
        case XK_Escape: return SpecialEscape;
        case XK_Print: return SpecialPrintscreen;
        case XK_Home: return SpecialHome;
        case XK_End: return SpecialEnd;
        case XK_Page_Up: return SpecialPageUp;
        case XK_Page_Down: return SpecialPageDown;
        case XK_Return: case XK_KP_Enter: return SpecialEnter;
    }
    return 0;
}

static void onKeyPress(XKeyEvent *TheEvent)
{
    char Text[8];
    KeySym Sym;
    int Key = 0;

    XLookupString(TheEvent, Text, sizeof(Text), &Sym, NULL);
    if ((Key = keyAction(Sym))) enqueueKey(TypeKeyDown, Key);
    else if ((Key = specialKey(Sym))) enqueueKey(TypeSpecialKeyPress, Key);
    else if (TheEvent->state & ControlMask)
    {
        if (Sym == XK_c || Sym == XK_C) enqueueKey(TypeSpecialKeyPress, SpecialCopy);
        else if (Sym == XK_v || Sym == XK_V) enqueueKey(TypeSpecialKeyPress, SpecialPaste);
    }
    else
    {
        /* Latin-1 keysyms are their own character codes; Unicode keysyms carry theirs below 0x01000000. */
        if ((Sym >= 0x20 && Sym <= 0x7e) || (Sym >= 0xa0 && Sym <= 0xff)) Key = (int)Sym;
        else if ((Sym & 0xff000000) == 0x01000000 && (Sym & 0xffffff) <= 0xffff) Key = (int)(Sym & 0xffffff);

        if (Key) enqueueKey(TypeKeyPress, (unsigned short)Key);
    }
}

static void onSelectionRequest(XSelectionRequestEvent *TheRequest)
{
    XSelectionEvent Reply;
    Atom Targets[3];
    /* Old clients name no property; the target then serves as one. */
    Atom Property = TheRequest->property != None ? TheRequest->property : TheRequest->target;

    memset(&Reply, 0, sizeof(Reply));
    Reply.type = SelectionNotify;
    Reply.requestor = TheRequest->requestor;
    Reply.selection = TheRequest->selection;
    Reply.target = TheRequest->target;
    Reply.time = TheRequest->time;
    Reply.property = None;

    if (TheRequest->target == MyTargetsAtom)
    {
        Targets[0] = MyTargetsAtom;
        Targets[1] = MyUtf8Atom;
        Targets[2] = XA_STRING;
        XChangeProperty(MyDisplay, TheRequest->requestor, Property, XA_ATOM, 32, PropModeReplace, (unsigned char *)Targets, 3);
        Reply.property = Property;
    }
    else if ((TheRequest->target == MyUtf8Atom || TheRequest->target == XA_STRING) && MyClipboardText)
    {
        XChangeProperty(MyDisplay, TheRequest->requestor, Property, TheRequest->target, 8, PropModeReplace,
                        (unsigned char *)MyClipboardText, (int)strlen(MyClipboardText));
        Reply.property = Property;
    }

    XSendEvent(MyDisplay, TheRequest->requestor, False, NoEventMask, (XEvent *)&Reply);
    XFlush(MyDisplay);
}

void closeWindow(void)
{
    MyClosed = 1;
    MyMapped = 0;
    if (!MyWindow) return;

    glXMakeCurrent(MyDisplay, None, NULL);
    glXDestroyContext(MyDisplay, MyContext);
    XDestroyWindow(MyDisplay, MyWindow);
    XFreeColormap(MyDisplay, MyColormap);
    XFlush(MyDisplay);
    MyWindow = 0;
}

void createWindow(const char *title, int minWidth, int minHeight)
{
    int WithAlpha[] = { GLX_RGBA, GLX_DOUBLEBUFFER, GLX_RED_SIZE, 8, GLX_GREEN_SIZE, 8, GLX_BLUE_SIZE, 8, GLX_ALPHA_SIZE, 8, None };
    int WithoutAlpha[] = { GLX_RGBA, GLX_DOUBLEBUFFER, GLX_RED_SIZE, 8, GLX_GREEN_SIZE, 8, GLX_BLUE_SIZE, 8, None };
    XVisualInfo *Visual;
    XSetWindowAttributes Attributes;
    XSizeHints *Hints;

    closeWindow();
    MyQueueHead = MyQueueCount = 0;
    if (!MyDisplay && !(MyDisplay = XOpenDisplay(NULL))) return;

    Visual = glXChooseVisual(MyDisplay, DefaultScreen(MyDisplay), WithAlpha);
    if (!Visual) Visual = glXChooseVisual(MyDisplay, DefaultScreen(MyDisplay), WithoutAlpha);
    if (!Visual) return;

    MyDeleteAtom = XInternAtom(MyDisplay, "WM_DELETE_WINDOW", False);
    MyClipboardAtom = XInternAtom(MyDisplay, "CLIPBOARD", False);
    MyUtf8Atom = XInternAtom(MyDisplay, "UTF8_STRING", False);
    MyTargetsAtom = XInternAtom(MyDisplay, "TARGETS", False);
    MyPropertyAtom = XInternAtom(MyDisplay, "BELBETOR_CLIPBOARD", False);

    MyColormap = XCreateColormap(MyDisplay, RootWindow(MyDisplay, Visual->screen), Visual->visual, AllocNone);
    Attributes.colormap = MyColormap;
    Attributes.border_pixel = 0;
    Attributes.event_mask = KeyPressMask | KeyReleaseMask | ButtonPressMask | ButtonReleaseMask | PointerMotionMask | StructureNotifyMask;
    MyWindow = XCreateWindow(MyDisplay, RootWindow(MyDisplay, Visual->screen), 0, 0, minWidth, minHeight, 0, Visual->depth,
                             InputOutput, Visual->visual, CWColormap | CWBorderPixel | CWEventMask, &Attributes);
    MyWidth = minWidth;
    MyHeight = minHeight;

    Hints = XAllocSizeHints();
    Hints->flags = PMinSize;
    Hints->min_width = minWidth;
    Hints->min_height = minHeight;
    XSetWMNormalHints(MyDisplay, MyWindow, Hints);
    XFree(Hints);
    XStoreName(MyDisplay, MyWindow, title);
    XSetWMProtocols(MyDisplay, MyWindow, &MyDeleteAtom, 1);
    XMapWindow(MyDisplay, MyWindow);

    MyContext = glXCreateContext(MyDisplay, Visual, NULL, True);
    XFree(Visual);
    glXMakeCurrent(MyDisplay, MyWindow, MyContext);
    MyClosed = 0;
}

void doEvents(void)
{
    XEvent Event, Next;
    int Key;

    while (MyWindow && XPending(MyDisplay))
    {
        XNextEvent(MyDisplay, &Event);
        switch (Event.type)
        {
            case ConfigureNotify:
                MyWidth = Event.xconfigure.width;
                MyHeight = Event.xconfigure.height;
                break;
            case MapNotify: MyMapped = 1; break;
            case UnmapNotify: MyMapped = 0; break;
            case ClientMessage:
                if ((Atom)Event.xclient.data.l[0] == MyDeleteAtom)
                {
                    closeWindow();
                    return;
                }
                break;
            case SelectionRequest: onSelectionRequest(&Event.xselectionrequest); break;
            case MotionNotify: enqueue(TypeMouseMove, Event.xmotion.x / 2, Event.xmotion.y / 2, 0); break;
            case ButtonPress:
            case ButtonRelease:
                if (Event.xbutton.button <= Button3)
                    enqueue(Event.type == ButtonPress ? TypeMouseDown : TypeMouseUp, Event.xbutton.x / 2, Event.xbutton.y / 2, (unsigned char)Event.xbutton.button);
                else if (Event.type == ButtonPress && Event.xbutton.button <= Button5)
                    enqueue(TypeMouseWheel, Event.xbutton.button == Button4 ? 1 : -1, 0, 0);
                break;
            case KeyPress: onKeyPress(&Event.xkey); break;
            case KeyRelease:
                /* A held key repeats as release and press at the same moment: only the press counts. */
                if (XPending(MyDisplay))
                {
                    XPeekEvent(MyDisplay, &Next);
                    if (Next.type == KeyPress && Next.xkey.time == Event.xkey.time && Next.xkey.keycode == Event.xkey.keycode) break;
                }
                if ((Key = keyAction(XLookupKeysym(&Event.xkey, 0)))) enqueueKey(TypeKeyUp, Key);
                break;
        }
    }
}

int getMessage(PipeMessage *TheEvent)
{
    if (!MyQueueCount) return 0;

    *TheEvent = MyQueue[MyQueueHead];
    MyQueueHead = (MyQueueHead + 1) % MyQueueSize;
    MyQueueCount--;
    return 1;
}

int clientSizeWidth(void) { return MyWidth; }

int clientSizeHeight(void) { return MyHeight; }

int swapBuffer(void)
{
    if (!MyWindow) return 0;

    glXSwapBuffers(MyDisplay, MyWindow);
    return 1;
}

int isVisible(void) { return MyMapped && !MyClosed; }

int isClosed(void) { return MyClosed; }

int copyToClipboard(const char *cString)
{
    if (!MyWindow) return 0;

    free(MyClipboardText);
    MyClipboardText = strdup(cString);
    XSetSelectionOwner(MyDisplay, MyClipboardAtom, MyWindow, CurrentTime);
    return XGetSelectionOwner(MyDisplay, MyClipboardAtom) == MyWindow;
}

int readFromClipboard(char *buffer, int bufferSize)
{
    Window Owner;
    XEvent Event;
    Atom Type;
    int Format, Waited;
    unsigned long Count, After;
    unsigned char *Data = NULL;
    struct pollfd Connection;

    if (!MyWindow || bufferSize <= 0 || (Owner = XGetSelectionOwner(MyDisplay, MyClipboardAtom)) == None) return 0;

    if (Owner == MyWindow)
    {
        if (!MyClipboardText) return 0;
        strncpy(buffer, MyClipboardText, bufferSize - 1);
        buffer[bufferSize - 1] = 0;
        return 1;
    }

    XConvertSelection(MyDisplay, MyClipboardAtom, MyUtf8Atom, MyPropertyAtom, MyWindow, CurrentTime);
    XFlush(MyDisplay);
    Connection.fd = ConnectionNumber(MyDisplay);
    Connection.events = POLLIN;
    for (Waited = 0; !XCheckTypedWindowEvent(MyDisplay, MyWindow, SelectionNotify, &Event); Waited += 10)
    {
        if (Waited >= MyClipboardWaitMilliseconds) return 0;
        poll(&Connection, 1, 10);
    }
    if (Event.xselection.property == None) return 0;

    XGetWindowProperty(MyDisplay, MyWindow, MyPropertyAtom, 0, bufferSize / 4, True, AnyPropertyType, &Type, &Format, &Count, &After, &Data);
    if (!Data) return 0;
    if (Count > (unsigned long)bufferSize - 1) Count = bufferSize - 1;
    memcpy(buffer, Data, Count);
    buffer[Count] = 0;
    XFree(Data);
    return 1;
}
