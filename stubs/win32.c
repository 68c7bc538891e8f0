/*
 * Stand-in for Windows (user32, gdi32, kernel32, dwmapi) under Mono and Xvfb: the entry points that
 * src/ declares, done over the X display. Window handles are X window ids; screen pixels come from
 * the root window; keys come from XRecord and reach the low-level hook procedure with Windows
 * virtual-key codes; the keyboard layout is the XKB group's name as a Windows language id. Mapped
 * for CaptureApp by the dllmap in CaptureApp.exe.config. Not part of the program itself.
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/record.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { uint32_t vk, scan, flags, time; void *extra; } KBDLLHOOKSTRUCT;
typedef struct { int size, flags; Window active, focus, capture, menu, move, caret; int l, t, r, b; } GUITHREADINFO;
typedef intptr_t (*HookProc)(int code, intptr_t msg, KBDLLHOOKSTRUCT *key);
typedef int (*EnumProc)(Window hwnd, void *data);

/* libgdiplus, which backs System.Drawing under Mono */
extern int GdipGetDC(void *graphics, void **hdc);
extern int GdipReleaseDC(void *graphics, void *hdc);
extern int GdipCreateBitmapFromScan0(int w, int h, int stride, int format, void *scan0, void **bitmap);
extern int GdipDrawImageRectI(void *graphics, void *image, int x, int y, int w, int h);
extern int GdipDisposeImage(void *image);

static Display *dpy;
static int failed;
static int quiet(Display *d, XErrorEvent *e) { failed = 1; return 0; }
static XErrorHandler previous;

/* Opens the display once; errors from windows that went away are noted, not fatal. */
static Display *begin(void) {
	if (!dpy) dpy = XOpenDisplay(NULL);
	failed = 0;
	previous = XSetErrorHandler(quiet);
	return dpy;
}
static void end(void) { XSync(dpy, False); XSetErrorHandler(previous); }

/* The root's child that holds w: under a window manager its frame, as Windows counts a top-level
 * window's frame in its bounds. */
static Window toplevel(Window w) {
	Window root, parent, *children;
	unsigned int n;
	while (w && XQueryTree(dpy, w, &root, &parent, &children, &n)) {
		if (children) XFree(children);
		if (parent == root || parent == None) return w;
		w = parent;
	}
	return w;
}

void *GetDC(Window hwnd) { return (void *)1; }
int ReleaseDC(Window hwnd, void *dc) { return 1; }
void *GetModuleHandle(const char *name) { return (void *)1; }
int SetProcessDpiAwarenessContext(intptr_t value) { return 1; }
int SetProcessDPIAware(void) { return 1; }
int AllowSetForegroundWindow(int pid) { return 1; }
int AttachThreadInput(uint32_t a, uint32_t b, int attach) { return 1; }
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
/* E_NOTIMPL: no window is cloaked, and Bounds falls back to GetWindowRect. */
int DwmGetWindowAttribute(Window hwnd, int attr, void *value, int size) { return (int)0x80004001; }

/* The destination is libgdiplus' graphics, handed out by Graphics.GetHdc and marked busy there. */
int BitBlt(void *dst, int x, int y, int w, int h, void *src, int sx, int sy, int rop) {
	void *bitmap = NULL, *hdc;
	begin();
	XImage *image = XGetImage(dpy, DefaultRootWindow(dpy), sx, sy, w, h, AllPlanes, ZPixmap);
	end();
	if (!image) return 0;
	GdipReleaseDC(dst, dst);
	int ok = GdipCreateBitmapFromScan0(w, h, image->bytes_per_line, 0x22009, image->data, &bitmap) == 0
		&& GdipDrawImageRectI(dst, bitmap, x, y, w, h) == 0;
	if (bitmap) GdipDisposeImage(bitmap);
	GdipGetDC(dst, &hdc);
	XDestroyImage(image);
	return ok;
}

/* The top-level window holding the focus; with the focus following the pointer, the one under
 * it; the root window (the desktop) when there is none. */
Window GetForegroundWindow(void) {
	Window w, root = DefaultRootWindow(begin()), child = None, r;
	int revert, i;
	unsigned int mask;
	XGetInputFocus(dpy, &w, &revert);
	if (w == None || w == PointerRoot) XQueryPointer(dpy, root, &r, &child, &i, &i, &i, &i, &mask), w = child;
	w = w && w != root ? toplevel(w) : root;
	end();
	return w;
}

int SetForegroundWindow(Window hwnd) {
	XWindowAttributes a;
	begin();
	if (XGetWindowAttributes(dpy, hwnd, &a) && a.map_state == IsViewable) {
		XRaiseWindow(dpy, toplevel(hwnd));
		XSetInputFocus(dpy, hwnd, RevertToParent, CurrentTime);
	}
	end();
	return !failed;
}

int GetWindowRect(Window hwnd, RECT *rect) {
	XWindowAttributes a;
	Window child;
	int x = 0, y = 0;
	begin();
	int ok = XGetWindowAttributes(dpy, hwnd, &a)
		&& XTranslateCoordinates(dpy, hwnd, a.root, 0, 0, &x, &y, &child);
	end();
	if (!ok || failed) return 0;
	rect->left = x; rect->top = y; rect->right = x + a.width; rect->bottom = y + a.height;
	return 1;
}

static int walk(Window parent, EnumProc proc, void *data, int deep) {
	Window root, up, *children = NULL;
	unsigned int n = 0;
	begin();
	XQueryTree(dpy, parent, &root, &up, &children, &n);
	end();
	int go = 1;
	/* X lists children bottom first; Windows enumerates topmost first. */
	for (int i = (int)n - 1; i >= 0 && go; i--)
		go = proc(children[i], data) && (!deep || walk(children[i], proc, data, deep));
	if (children) XFree(children);
	return go;
}
int EnumWindows(EnumProc proc, void *data) { walk(DefaultRootWindow(begin()), proc, data, 0); end(); return 1; }
int EnumChildWindows(Window parent, EnumProc proc, void *data) { walk(parent, proc, data, 1); return 1; }

int IsWindowVisible(Window hwnd) {
	XWindowAttributes a;
	begin();
	int ok = XGetWindowAttributes(dpy, hwnd, &a) && a.map_state == IsViewable;
	end();
	return ok && !failed;
}

static long property(Window hwnd, const char *name) {
	Atom type, atom = XInternAtom(begin(), name, False);
	int format;
	unsigned long n, left;
	unsigned char *data = NULL;
	long value = -1;
	if (XGetWindowProperty(dpy, hwnd, atom, 0, 1, False, AnyPropertyType, &type, &format, &n, &left, &data) == Success
		&& data && n) value = format == 32 ? *(long *)data : format == 16 ? *(short *)data : *data;
	if (data) XFree(data);
	end();
	return failed ? -1 : value;
}
int IsIconic(Window hwnd) { return property(hwnd, "WM_STATE") == IconicState; }

/* The process id from _NET_WM_PID; its main thread, which runs a Mono UI, has the same id. */
uint32_t GetWindowThreadProcessId(Window hwnd, uint32_t *pid) {
	long value = hwnd ? property(hwnd, "_NET_WM_PID") : -1;
	if (pid) *pid = value < 0 ? 0 : (uint32_t)value;
	return value < 0 ? 0 : (uint32_t)value;
}

int GetClassName(Window hwnd, uint16_t *name, int size) {
	XClassHint hint = { NULL, NULL };
	int n = 0;
	begin();
	if (XGetClassHint(dpy, hwnd, &hint) && hint.res_class)
		for (; hint.res_class[n] && n < size - 1; n++) name[n] = (unsigned char)hint.res_class[n];
	if (size > 0) name[n] = 0;
	if (hint.res_name) XFree(hint.res_name);
	if (hint.res_class) XFree(hint.res_class);
	end();
	return n;
}

int GetGUIThreadInfo(uint32_t thread, GUITHREADINFO *info) {
	Window w;
	int revert;
	begin();
	XGetInputFocus(dpy, &w, &revert);
	end();
	info->focus = w == PointerRoot ? None : w;
	info->active = info->focus ? toplevel(info->focus) : None;
	return 1;
}

/* The current XKB group's name as a Windows layout: the language id in both words. */
intptr_t GetKeyboardLayout(uint32_t thread) {
	XkbStateRec state;
	int id = 0x0400;
	XkbDescPtr kb = XkbAllocKeyboard();
	begin();
	if (kb && XkbGetState(dpy, XkbUseCoreKbd, &state) == Success
		&& XkbGetNames(dpy, XkbGroupNamesMask, kb) == Success && kb->names->groups[state.group]) {
		char *name = XGetAtomName(dpy, kb->names->groups[state.group]);
		id = !strncmp(name, "English", 7) ? 0x0409 : !strncmp(name, "Russian", 7) ? 0x0419
			: !strncmp(name, "Portuguese", 10) ? 0x0416 : 0x0400;
		XFree(name);
	}
	end();
	if (kb) XkbFreeKeyboard(kb, 0, True);
	return (intptr_t)id << 16 | id;
}

/* The keyboard hook: XRecord reports every key on the display to a thread of its own. */
static Display *control;
static XRecordContext context;
static HookProc hook;
static unsigned char vk[256], down[256];
static volatile int enabled;

static void key(XPointer closure, XRecordInterceptData *d) {
	if (d->category == XRecordFromServer && enabled) {
		int press = (d->data[0] & 0x7F) == KeyPress, code = vk[d->data[1]];
		int sys = (down[0x12] || code == 0xA4 || code == 0xA5) && !down[0x11];
		KBDLLHOOKSTRUCT k = { code, d->data[1] - 8u, (press ? 0 : 0x80) | (down[0x12] ? 0x20 : 0),
			(uint32_t)d->server_time, NULL };
		if (code) hook(0, (press ? 0x100 : 0x101) + (sys ? 4 : 0), &k);
		down[code] = press;
		/* Shift, Control and Alt also have one code for both sides. */
		if (code >= 0xA0 && code <= 0xA5) down[0x10 + (code - 0xA0) / 2] = down[code & ~1] | down[code | 1];
	}
	XRecordFreeData(d);
}

static void *listen(void *data) {
	Display *records = XOpenDisplay(NULL);
	XRecordEnableContext(records, context, key, NULL);
	XCloseDisplay(records);
	return NULL;
}

static int virtualkey(KeySym s, KeySym shifted) {
	if (shifted >= XK_KP_0 && shifted <= XK_KP_9) return 0x60 + (int)(shifted - XK_KP_0);
	if (s >= XK_0 && s <= XK_9) return 0x30 + (int)(s - XK_0);
	if (s >= XK_a && s <= XK_z) return 0x41 + (int)(s - XK_a);
	switch (s) {
		case XK_Print: return 0x2C;
		case XK_Escape: return 0x1B;
		case XK_Return: case XK_KP_Enter: return 0x0D;
		case XK_Shift_L: return 0xA0;
		case XK_Shift_R: return 0xA1;
		case XK_Control_L: return 0xA2;
		case XK_Control_R: return 0xA3;
		case XK_Alt_L: case XK_Meta_L: return 0xA4;
		case XK_Alt_R: case XK_ISO_Level3_Shift: return 0xA5;
	}
	return 0;
}

void *SetWindowsHookEx(int id, HookProc proc, void *module, uint32_t thread) {
	pthread_t reader;
	if (id != 13 || hook || !(control = XOpenDisplay(NULL))) return NULL;
	for (int c = 8; c < 256; c++)
		vk[c] = virtualkey(XkbKeycodeToKeysym(control, c, 0, 0), XkbKeycodeToKeysym(control, c, 0, 1));
	XRecordRange *range = XRecordAllocRange();
	XRecordClientSpec clients = XRecordAllClients;
	range->device_events.first = KeyPress;
	range->device_events.last = KeyRelease;
	context = XRecordCreateContext(control, 0, &clients, 1, &range, 1);
	XFree(range);
	XSync(control, False);
	if (!context) return NULL;
	hook = proc;
	enabled = 1;
	pthread_create(&reader, NULL, listen, NULL);
	pthread_detach(reader);
	return (void *)control;
}

int UnhookWindowsHookEx(void *handle) {
	if (!hook || handle != control) return 0;
	enabled = 0;
	XRecordDisableContext(control, context);
	XFlush(control);
	return 1;
}

intptr_t CallNextHookEx(void *handle, int code, intptr_t msg, void *key) { return 0; }

/* The keys down now, as the hook saw them; 0x8000 is Windows' "down" bit. */
short GetAsyncKeyState(int key) { return down[key & 0xFF] ? (short)0x8000 : 0; }
