/*
 * Stand-in for Windows' user32.dll, built by stubs/layout into libuser32.so beside the launcher,
 * where Mono finds it for [DllImport("user32.dll")]. It exports GetKeyState only and answers from
 * the X server's live keyboard for the left and right Shift, Ctrl and Alt keys (high bit 0x8000
 * while down); every other key reads 0.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *display;

short GetKeyState(int key)
{
    KeySym sym;
    char keys[32];
    KeyCode code;
    switch (key) {
    case 0xA0: sym = XK_Shift_L; break;
    case 0xA1: sym = XK_Shift_R; break;
    case 0xA2: sym = XK_Control_L; break;
    case 0xA3: sym = XK_Control_R; break;
    case 0xA4: sym = XK_Alt_L; break;
    case 0xA5: sym = XK_Alt_R; break;
    default: return 0;
    }
    if (!display && !(display = XOpenDisplay(NULL))) return 0;
    code = XKeysymToKeycode(display, sym);
    if (!code) return 0;
    XQueryKeymap(display, keys);
    return (keys[code / 8] & (1 << (code % 8))) ? (short)0x8000 : 0;
}
