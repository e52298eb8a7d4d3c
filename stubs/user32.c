/* Stand-in for the user32.dll functions that Native.cs declares, as a native library for Mono on
   X11 (libX11). A hotkey is a key grab on the root window; its press is posted to the registered
   window as WM_HOTKEY through the ClientMessage that Mono's Windows Forms turns into a message. */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/Xproto.h>
#include <pthread.h>

typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { Window window; int id; KeyCode code; unsigned int mask, modifiers, vk; } Hotkey;

static Display *display;
static Hotkey hotkeys[64];
static int count, refused, held;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static XErrorHandler previous;
static const unsigned int locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
static const unsigned int named[][2] = { { 0x08, 0xFF08 }, { 0x09, 0xFF09 }, { 0x0D, 0xFF0D }, { 0x13, 0xFF13 },
    { 0x1B, 0xFF1B }, { 0x20, 0x20 }, { 0x21, 0xFF55 }, { 0x22, 0xFF56 }, { 0x23, 0xFF57 }, { 0x24, 0xFF50 }, { 0x25, 0xFF51 },
    { 0x26, 0xFF52 }, { 0x27, 0xFF53 }, { 0x28, 0xFF54 }, { 0x2C, 0xFF61 }, { 0x2D, 0xFF63 }, { 0x2E, 0xFFFF } };

/* Errors on this library's own connection are noted (a refused grab) or ignored; others go to
   Mono. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d != display) return previous ? previous(d, e) : 0;
    if (e->request_code == X_GrabKey) refused = 1;
    return 0;
}

/* Windows virtual-key code to X keysym; 0 where X has no counterpart. */
static KeySym keysym(unsigned int vk)
{
    if (vk >= '0' && vk <= '9') return vk;
    if (vk >= 'A' && vk <= 'Z') return vk + 32;
    if (vk >= 0x60 && vk <= 0x69) return 0xFFB0 + vk - 0x60;
    if (vk >= 0x70 && vk <= 0x87) return 0xFFBE + vk - 0x70;
    for (unsigned int i = 0; i < sizeof named / sizeof named[0]; i++) if (named[i][0] == vk) return named[i][1];
    return 0;
}

static void *listen_keys(void *unused)
{
    Atom post = XInternAtom(display, "_SWF_PostMessageAtom", False);
    for (;;)
    {
        XEvent event;
        XNextEvent(display, &event);
        if (event.type == KeyRelease) { if (held == event.xkey.keycode) held = 0; continue; }
        if (event.type != KeyPress) continue;
        unsigned int mask = event.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
        pthread_mutex_lock(&lock);
        for (int i = 0; i < count; i++)
        {
            Hotkey *h = &hotkeys[i];
            /* MOD_NOREPEAT: a key held down fires once. */
            if (h->code != event.xkey.keycode || h->mask != mask || ((h->modifiers & 0x4000) && held == h->code)) continue;
            XEvent message = { 0 };
            message.xclient.type = ClientMessage;
            message.xclient.window = h->window;
            message.xclient.message_type = post;
            message.xclient.format = 32;
            message.xclient.data.l[0] = (long)h->window;
            message.xclient.data.l[1] = 0x312;
            message.xclient.data.l[2] = h->id;
            message.xclient.data.l[3] = (long)((h->vk << 16) | (h->modifiers & 0xF));
            XSendEvent(display, h->window, False, 0, &message);
            XFlush(display);
        }
        held = event.xkey.keycode;
        pthread_mutex_unlock(&lock);
    }
    return unused;
}

static int start(void)
{
    static pthread_t thread;
    if (display) return 1;
    XInitThreads();
    if (!(display = XOpenDisplay(NULL))) return 0;
    previous = XSetErrorHandler(on_error);
    XkbSetDetectableAutoRepeat(display, True, NULL);
    pthread_create(&thread, NULL, listen_keys, NULL);
    return 1;
}

static void ungrab(Hotkey *h)
{
    for (int i = 0; i < 4; i++) XUngrabKey(display, h->code, h->mask | locks[i], DefaultRootWindow(display));
    XSync(display, False);
}

int UnregisterHotKey(void *window, int id)
{
    int found = 0;
    if (!start()) return 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < count; i++)
        if (hotkeys[i].window == (Window)window && hotkeys[i].id == id) { ungrab(&hotkeys[i]); hotkeys[i--] = hotkeys[--count]; found = 1; }
    pthread_mutex_unlock(&lock);
    return found;
}

/* FALSE where the id is in use, the combination is held here or by another X client, or X has no
   such key. */
int RegisterHotKey(void *window, int id, unsigned int modifiers, unsigned int vk)
{
    if (!start()) return 0;
    KeySym sym = keysym(vk);
    KeyCode code = sym ? XKeysymToKeycode(display, sym) : 0;
    unsigned int mask = (modifiers & 1 ? Mod1Mask : 0) | (modifiers & 2 ? ControlMask : 0) | (modifiers & 4 ? ShiftMask : 0);
    pthread_mutex_lock(&lock);
    int taken = !code || count == 64;
    for (int i = 0; i < count; i++)
        if ((hotkeys[i].window == (Window)window && hotkeys[i].id == id) || (hotkeys[i].code == code && hotkeys[i].mask == mask)) taken = 1;
    if (!taken)
    {
        Hotkey h = { (Window)window, id, code, mask, modifiers, vk };
        refused = 0;
        for (int i = 0; i < 4; i++) XGrabKey(display, code, mask | locks[i], DefaultRootWindow(display), False, GrabModeAsync, GrabModeAsync);
        XSync(display, False);
        if (refused) { ungrab(&h); taken = 1; }
        else hotkeys[count++] = h;
    }
    pthread_mutex_unlock(&lock);
    return !taken;
}

/* The deepest mapped window at a screen point. */
void *WindowFromPoint(POINT point)
{
    if (!start()) return 0;
    Window root = DefaultRootWindow(display), window = root, child;
    int x, y;
    while (XTranslateCoordinates(display, root, window, point.x, point.y, &x, &y, &child) && child) window = child;
    return window == root ? 0 : (void *)window;
}

/* Only GA_ROOT is asked for: the top-level window, a child of the root window. */
void *GetAncestor(void *window, unsigned int flags)
{
    Window current = (Window)window, root, parent, *children;
    unsigned int n;
    if (!window || !start()) return 0;
    while (XQueryTree(display, current, &root, &parent, &children, &n))
    {
        if (children) XFree(children);
        if (parent == root) return (void *)current;
        current = parent;
    }
    return 0;
}

int GetWindowRect(void *window, RECT *rect)
{
    XWindowAttributes a;
    Window child;
    int x, y;
    if (!start() || !XGetWindowAttributes(display, (Window)window, &a) ||
        !XTranslateCoordinates(display, (Window)window, DefaultRootWindow(display), 0, 0, &x, &y, &child)) return 0;
    rect->left = x - a.border_width; rect->top = y - a.border_width;
    rect->right = x + a.width + a.border_width; rect->bottom = y + a.height + a.border_width;
    return 1;
}
