/*
 * Stand-in for the one User32 entry point the game calls, GetKeyboardState, for Mono on Linux
 * (Mono's own User32 mapping lacks it). It answers from the X server's key state: XQueryKeymap
 * gives the keycodes held down, and each keycode's keysym is turned into its Windows virtual-key
 * code. Built into libUser32.so beside Golems.exe and mapped by the dllmap in App.config.
 */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <string.h>

static Display *display;

/* The virtual-key code of a keysym, or 0 for keys the table does not know. */
static int ToVirtualKey(KeySym keysym)
{
    if (keysym >= XK_a && keysym <= XK_z) return 'A' + (int)(keysym - XK_a);
    if (keysym >= XK_A && keysym <= XK_Z) return 'A' + (int)(keysym - XK_A);
    if (keysym >= XK_0 && keysym <= XK_9) return '0' + (int)(keysym - XK_0);
    if (keysym >= XK_F1 && keysym <= XK_F24) return 0x70 + (int)(keysym - XK_F1);
    if (keysym >= XK_KP_0 && keysym <= XK_KP_9) return 0x60 + (int)(keysym - XK_KP_0);
    switch (keysym) {
    case XK_BackSpace: return 0x08;
    case XK_Tab: return 0x09;
    case XK_Return: case XK_KP_Enter: return 0x0D;
    case XK_Shift_L: return 0xA0;
    case XK_Shift_R: return 0xA1;
    case XK_Control_L: return 0xA2;
    case XK_Control_R: return 0xA3;
    case XK_Alt_L: case XK_Meta_L: return 0xA4;
    case XK_Alt_R: case XK_Meta_R: case XK_ISO_Level3_Shift: return 0xA5;
    case XK_Pause: return 0x13;
    case XK_Escape: return 0x1B;
    case XK_space: return 0x20;
    case XK_Prior: return 0x21;
    case XK_Next: return 0x22;
    case XK_End: return 0x23;
    case XK_Home: return 0x24;
    case XK_Left: return 0x25;
    case XK_Up: return 0x26;
    case XK_Right: return 0x27;
    case XK_Down: return 0x28;
    case XK_Insert: return 0x2D;
    case XK_Delete: return 0x2E;
    case XK_KP_Multiply: return 0x6A;
    case XK_KP_Add: return 0x6B;
    case XK_KP_Subtract: return 0x6D;
    case XK_KP_Decimal: return 0x6E;
    case XK_KP_Divide: return 0x6F;
    case XK_semicolon: return 0xBA;
    case XK_equal: return 0xBB;
    case XK_comma: return 0xBC;
    case XK_minus: return 0xBD;
    case XK_period: return 0xBE;
    case XK_slash: return 0xBF;
    case XK_grave: return 0xC0;
    case XK_bracketleft: return 0xDB;
    case XK_backslash: return 0xDC;
    case XK_bracketright: return 0xDD;
    case XK_apostrophe: return 0xDE;
    default: return 0;
    }
}

/* Fills 256 bytes, one per virtual key, with 0x80 for a key held down; returns 0 without a
 * display. The left/right modifier keys also set the shared Shift, Control and Menu codes. */
int GetKeyboardState(unsigned char *keyState)
{
    char keys[32];
    int keycode;

    if (display == NULL && (display = XOpenDisplay(NULL)) == NULL)
        return 0;
    memset(keyState, 0, 256);
    XQueryKeymap(display, keys);
    for (keycode = 8; keycode < 256; keycode++) {
        int vk;
        if (!(keys[keycode / 8] & (1 << (keycode % 8))))
            continue;
        vk = ToVirtualKey(XkbKeycodeToKeysym(display, (KeyCode)keycode, 0, 0));
        if (vk == 0)
            continue;
        keyState[vk] = 0x80;
        if (vk == 0xA0 || vk == 0xA1) keyState[0x10] = 0x80;
        if (vk == 0xA2 || vk == 0xA3) keyState[0x11] = 0x80;
        if (vk == 0xA4 || vk == 0xA5) keyState[0x12] = 0x80;
    }
    return 1;
}
