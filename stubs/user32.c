/* Stand-in for user32.dll on X (Linux, Mono), for the functions that the program imports.
 * Windows: on the X display in DISPLAY, top-level windows are the root window's children, an HWND
 * is the X window id and a window's process is its _NET_WM_PID; each thread has its own connection.
 * Keyboard: the low-level hook (WH_KEYBOARD_LL) watches the display's keys with the X RECORD
 * extension and calls the hook for each; X has already delivered a key when the hook blocks it,
 * so a blocked key is written to stderr as "user32: key 0xNN blocked". */
#include <X11/XKBlib.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/record.h>
#include <X11/keysym.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define WH_KEYBOARD_LL 13
#define HC_ACTION 0
#define WM_KEYDOWN 0x100
#define WM_KEYUP 0x101
#define WM_SYSKEYDOWN 0x104
#define WM_SYSKEYUP 0x105
#define LLKHF_ALTDOWN 0x20
#define LLKHF_UP 0x80
#define VK_SHIFT 0x10
#define VK_CONTROL 0x11
#define VK_MENU 0x12
#define VK_LSHIFT 0xA0
#define VK_LCONTROL 0xA2
#define VK_LMENU 0xA4

typedef unsigned int HWND;
typedef int (*WNDENUMPROC)(HWND hwnd, intptr_t lParam);
typedef intptr_t (*HOOKPROC)(int nCode, uintptr_t wParam, void *lParam);
typedef struct {
	uint32_t vkCode, scanCode, flags, time;
	uintptr_t dwExtraInfo;
} KBDLLHOOKSTRUCT;

static __thread Display *tDisplay;
static int (*gNextErrorHandler)(Display *, XErrorEvent *);

/* A window that is gone is no error here; errors of other connections go on to the handler before. */
static int onError(Display *display, XErrorEvent *error) {
	return display == tDisplay ? 0 : gNextErrorHandler(display, error);
}

static Display *display(void) {
	if (!tDisplay && (tDisplay = XOpenDisplay(NULL)) && !gNextErrorHandler)
		gNextErrorHandler = XSetErrorHandler(onError);
	return tDisplay;
}

static int topLevelWindows(Window **windows) {
	Window root, parent;
	unsigned int count = 0;
	if (!display() || !XQueryTree(tDisplay, DefaultRootWindow(tDisplay), &root, &parent, windows, &count))
		return 0;
	return count;
}

HWND FindWindowA(const char *className, const char *windowText) {
	Window *windows;
	HWND found = 0;
	int count = topLevelWindows(&windows), i;
	for (i = 0; i < count && !found; i++) {
		XClassHint hint = { NULL, NULL };
		char *name = NULL;
		if ((!className || (XGetClassHint(tDisplay, windows[i], &hint) && strcmp(hint.res_class, className) == 0))
				&& (!windowText || (XFetchName(tDisplay, windows[i], &name) && strcmp(name, windowText) == 0)))
			found = windows[i];
		XFree(hint.res_name);
		XFree(hint.res_class);
		XFree(name);
	}
	if (count)
		XFree(windows);
	return found;
}

int IsWindowVisible(HWND hwnd) {
	XWindowAttributes attributes;
	return display() && XGetWindowAttributes(tDisplay, hwnd, &attributes) && attributes.map_state == IsViewable;
}

int ShowWindow(HWND hwnd, int command) {
	int wasVisible;
	if (!hwnd || !display())
		return 0;
	wasVisible = IsWindowVisible(hwnd);
	if (command == 0) /* SW_HIDE */
		XUnmapWindow(tDisplay, hwnd);
	else
		XMapWindow(tDisplay, hwnd);
	XSync(tDisplay, False);
	return wasVisible;
}

int EnumWindows(WNDENUMPROC proc, intptr_t lParam) {
	Window *windows;
	int count = topLevelWindows(&windows), i;
	for (i = 0; i < count && proc(windows[i], lParam); i++)
		;
	if (count)
		XFree(windows);
	return 1;
}

unsigned int GetWindowThreadProcessId(HWND hwnd, unsigned int *processId) {
	Atom type;
	int format;
	unsigned long count, left;
	unsigned char *data = NULL;
	*processId = 0;
	if (display() && XGetWindowProperty(tDisplay, hwnd, XInternAtom(tDisplay, "_NET_WM_PID", False), 0, 1, False,
			XA_CARDINAL, &type, &format, &count, &left, &data) == Success && data && count)
		*processId = *(unsigned long *)data;
	XFree(data);
	return *processId;
}

/* The keyboard hook: one at a time, its own thread with a control and a data connection. */
static Display *gControl, *gData;
static XRecordContext gContext;
static HOOKPROC gHookProc;
static pthread_t gKeyThread;
static volatile int gStop;
static int gEnded;
static unsigned char gDown[256];

static unsigned int virtualKey(KeySym sym) {
	if (sym >= XK_a && sym <= XK_z)
		return sym - XK_a + 'A';
	if ((sym >= XK_A && sym <= XK_Z) || (sym >= XK_0 && sym <= XK_9))
		return sym;
	if (sym >= XK_F1 && sym <= XK_F12)
		return sym - XK_F1 + 0x70;
	switch (sym) {
	case XK_Tab: return 0x09;
	case XK_Return: return 0x0D;
	case XK_Escape: return 0x1B;
	case XK_space: return 0x20;
	case XK_Print: return 0x2C;
	case XK_Delete: return 0x2E;
	case XK_Super_L: return 0x5B;
	case XK_Super_R: return 0x5C;
	case XK_Menu: return 0x5D;
	case XK_Shift_L: return 0xA0;
	case XK_Shift_R: return 0xA1;
	case XK_Control_L: return 0xA2;
	case XK_Control_R: return 0xA3;
	case XK_Alt_L: return 0xA4;
	case XK_Alt_R: return 0xA5;
	}
	return 0;
}

short GetAsyncKeyState(int vk) {
	int left = vk == VK_SHIFT ? VK_LSHIFT : vk == VK_CONTROL ? VK_LCONTROL : vk == VK_MENU ? VK_LMENU : 0;
	if (left)
		return gDown[left] || gDown[left + 1] ? (short)0x8000 : 0;
	return vk > 0 && vk < 256 && gDown[vk] ? (short)0x8000 : 0;
}

static void onKey(XPointer closure, XRecordInterceptData *data) {
	if (data->category == XRecordFromServer) {
		int type = data->data[0] & 0x7f, up = type == KeyRelease;
		KBDLLHOOKSTRUCT key = { virtualKey(XkbKeycodeToKeysym(gControl, data->data[1], 0, 0)), data->data[1], 0, data->server_time, 0 };
		if (key.vkCode && (type == KeyPress || up)) {
			int alt = GetAsyncKeyState(VK_MENU) != 0;
			gDown[key.vkCode] = !up;
			key.flags = (alt ? LLKHF_ALTDOWN : 0) | (up ? LLKHF_UP : 0);
			if (gHookProc(HC_ACTION, alt ? (up ? WM_SYSKEYUP : WM_SYSKEYDOWN) : (up ? WM_KEYUP : WM_KEYDOWN), &key))
				fprintf(stderr, "user32: key 0x%02X blocked\n", key.vkCode);
		}
	}
	else if (data->category == XRecordEndOfData)
		gEnded = 1;
	XRecordFreeData(data);
}

/* Calls the hook for each key until stopped, then disables the context and reads the data connection to its end. */
static void *watchKeys(void *unused) {
	int disabled = 0;
	XRecordEnableContextAsync(gData, gContext, onKey, NULL);
	while (!gEnded) {
		struct pollfd events = { ConnectionNumber(gData), POLLIN, 0 };
		if (gStop && !disabled) {
			XRecordDisableContext(gControl, gContext);
			XSync(gControl, False);
			disabled = 1;
		}
		poll(&events, 1, 100);
		XRecordProcessReplies(gData);
	}
	XRecordFreeContext(gControl, gContext);
	XCloseDisplay(gData);
	XCloseDisplay(gControl);
	return NULL;
}

void *SetWindowsHookExA(int idHook, HOOKPROC proc, void *hMod, unsigned int threadId) {
	XRecordClientSpec clients = XRecordAllClients;
	XRecordRange *range;
	if (idHook != WH_KEYBOARD_LL || gHookProc || !(gControl = XOpenDisplay(NULL)))
		return NULL;
	if (!(gData = XOpenDisplay(NULL)) || !(range = XRecordAllocRange())) {
		XCloseDisplay(gControl);
		return NULL;
	}
	range->device_events.first = KeyPress;
	range->device_events.last = KeyRelease;
	gContext = XRecordCreateContext(gControl, 0, &clients, 1, &range, 1);
	XFree(range);
	XSync(gControl, False);
	gHookProc = proc;
	gStop = gEnded = 0;
	pthread_create(&gKeyThread, NULL, watchKeys, NULL);
	return &gKeyThread;
}

int UnhookWindowsHookEx(void *hook) {
	if (hook != &gKeyThread || !gHookProc)
		return 0;
	gStop = 1;
	pthread_join(gKeyThread, NULL);
	gHookProc = NULL;
	memset(gDown, 0, sizeof gDown);
	return 1;
}

intptr_t CallNextHookEx(void *hook, int nCode, uintptr_t wParam, void *lParam) {
	return 0;
}
