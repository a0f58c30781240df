/*
 * Stand-in for Windows' user32.dll on X11, with only the two calls the program makes:
 * RegisterHotKey and UnregisterHotKey, done with key grabs on the root window through Xlib.
 * A press of a grabbed key is posted to the registering window as WM_HOTKEY, in the form that
 * Mono's own PostMessage uses, so the form's WndProc receives it as on Windows. The build makes
 * it libuser32.so beside the exe, where Mono finds it for [DllImport("user32.dll")].
 */
#include <X11/Xlib.h>
#include <poll.h>
#include <pthread.h>

#define MOD_ALT 0x0001
#define MOD_CONTROL 0x0002
#define MOD_SHIFT 0x0004
#define WM_HOTKEY 0x0312
#define MAX_HOTKEYS 16

struct hotkey
{
    Window window;
    int id;
    KeyCode keycode;
    unsigned int modifiers;
};

static Display *display;
static pthread_t reader;
static pthread_mutex_t hotkeys_lock = PTHREAD_MUTEX_INITIALIZER;
static struct hotkey hotkeys[MAX_HOTKEYS];
static int hotkey_count;
static int grab_failed;

/* Caps Lock and Num Lock don't change a Windows hotkey, so every grab is made under each
 * combination of the two. */
static const unsigned int lock_masks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static int catch_grab_error(Display *d, XErrorEvent *error)
{
    // BadAccess means another client holds the combination already.
    grab_failed = 1;
    return 0;
}

static void grab(KeyCode keycode, unsigned int modifiers, int on)
{
    Window root = DefaultRootWindow(display);
    for (int i = 0; i < 4; i++)
    {
        if (on)
        {
            XGrabKey(display, keycode, modifiers | lock_masks[i], root, False, GrabModeAsync, GrabModeAsync);
        }
        else
        {
            XUngrabKey(display, keycode, modifiers | lock_masks[i], root);
        }
    }
}

static void post_hotkey(Window window, int id)
{
    // Mono reads a ClientMessage of this atom as a posted message: hwnd, msg, wParam, lParam.
    XEvent event = { 0 };
    event.xclient.type = ClientMessage;
    event.xclient.window = window;
    event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = window;
    event.xclient.data.l[1] = WM_HOTKEY;
    event.xclient.data.l[2] = id;
    XSendEvent(display, window, False, 0, &event);
    XFlush(display);
}

static void *read_key_presses(void *unused)
{
    struct pollfd connection = { ConnectionNumber(display), POLLIN, 0 };
    for (;;)
    {
        // The connection is read only under the lock, so a grab's error always reaches
        // RegisterHotKey's own XSync; the timeout picks up events queued by a read made there.
        poll(&connection, 1, 100);
        pthread_mutex_lock(&hotkeys_lock);
        if (hotkey_count == 0)
        {
            pthread_mutex_unlock(&hotkeys_lock);
            return NULL;
        }
        while (XPending(display) > 0)
        {
            XEvent event;
            XNextEvent(display, &event);
            unsigned int modifiers = event.xkey.state & (ShiftMask | ControlMask | Mod1Mask);
            for (int i = 0; event.type == KeyPress && i < hotkey_count; i++)
            {
                if (hotkeys[i].keycode == event.xkey.keycode && hotkeys[i].modifiers == modifiers)
                {
                    post_hotkey(hotkeys[i].window, hotkeys[i].id);
                }
            }
        }
        pthread_mutex_unlock(&hotkeys_lock);
    }
}

int RegisterHotKey(void *hWnd, int id, unsigned int fsModifiers, unsigned int vk)
{
    pthread_mutex_lock(&hotkeys_lock);
    // A connection of its own keeps clear of Mono's. It and its reader thread live only while a
    // hotkey is registered, so that no thread of this file is left reading when the process ends.
    if (display == NULL)
    {
        display = XOpenDisplay(NULL);
    }
    // A letter's or digit's virtual key code is its upper-case ASCII code, which is its keysym too.
    KeyCode keycode = display != NULL ? XKeysymToKeycode(display, vk) : 0;
    unsigned int modifiers = ((fsModifiers & MOD_ALT) ? Mod1Mask : 0)
        | ((fsModifiers & MOD_CONTROL) ? ControlMask : 0)
        | ((fsModifiers & MOD_SHIFT) ? ShiftMask : 0);
    int registered = 0;
    if (keycode != 0 && hotkey_count < MAX_HOTKEYS)
    {
        XErrorHandler previous = XSetErrorHandler(catch_grab_error);
        grab_failed = 0;
        grab(keycode, modifiers, 1);
        XSync(display, False);
        XSetErrorHandler(previous);
        if (grab_failed)
        {
            grab(keycode, modifiers, 0);
        }
        else if (hotkey_count > 0 || pthread_create(&reader, NULL, read_key_presses, NULL) == 0)
        {
            hotkeys[hotkey_count++] = (struct hotkey) { (Window)hWnd, id, keycode, modifiers };
            registered = 1;
        }
    }
    if (display != NULL && hotkey_count == 0)
    {
        // Closing the connection releases any grab made above.
        XCloseDisplay(display);
        display = NULL;
    }
    pthread_mutex_unlock(&hotkeys_lock);
    return registered;
}

int UnregisterHotKey(void *hWnd, int id)
{
    pthread_mutex_lock(&hotkeys_lock);
    int unregistered = 0;
    for (int i = 0; i < hotkey_count; i++)
    {
        if (hotkeys[i].window == (Window)hWnd && hotkeys[i].id == id)
        {
            grab(hotkeys[i].keycode, hotkeys[i].modifiers, 0);
            XFlush(display);
            hotkeys[i] = hotkeys[--hotkey_count];
            unregistered = 1;
            break;
        }
    }
    int last = unregistered && hotkey_count == 0;
    pthread_mutex_unlock(&hotkeys_lock);
    if (last)
    {
        // The reader thread ends once it sees no hotkey left; the connection closes after it.
        pthread_join(reader, NULL);
        XCloseDisplay(display);
        display = NULL;
    }
    return unregistered;
}
