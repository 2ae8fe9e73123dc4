/* Stand-in for user32's GetKeyState, which MouseGesture calls through DllImport("User32.dll")
   (mapped here by MouseGesture.dll.config): reports whether the asked virtual key is down now on
   this machine's X display, with the high bit set as Windows does. */
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *display;

static int down(const char keys[32], KeySym sym)
{
	KeyCode code = XKeysymToKeycode(display, sym);
	return code && (keys[code / 8] & (1 << (code % 8)));
}

short GetKeyState(int vk)
{
	char keys[32];
	int pressed = 0;
	if (!display && !(display = XOpenDisplay(NULL))) return 0;
	XQueryKeymap(display, keys);
	switch (vk) {
	case 0x10: pressed = down(keys, XK_Shift_L) || down(keys, XK_Shift_R); break;
	case 0x11: pressed = down(keys, XK_Control_L) || down(keys, XK_Control_R); break;
	case 0x12: pressed = down(keys, XK_Alt_L) || down(keys, XK_Alt_R) || down(keys, XK_Meta_L); break;
	default:
		if ((vk >= '0' && vk <= '9') || (vk >= 'A' && vk <= 'Z')) pressed = down(keys, vk + ((vk >= 'A') ? 'a' - 'A' : 0));
		break;
	}
	return pressed ? (short)0x8000 : 0;
}
