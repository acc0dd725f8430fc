/* Stand-in for the Windows calls that src/BookmarkKey.cs makes (user32, kernel32, advapi32), over Linux and X11.
   Windows is not rebuilt: keys come from XInput2 raw events of the X display, integrity from the uid of /proc/PID/status.
   Mono loads it through the dllmap of stubs/App.config; errno carries the Windows error code. */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XInput2.h>
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint16_t page, usage; uint32_t flags; intptr_t target; } Device;
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t extra; } HookData;
typedef intptr_t (*HookProc)(int code, intptr_t message, HookData *data);
static Display *display;
static int xinput;
static volatile intptr_t target;
static HookProc hook;

/* An HRAWINPUT here is the key event itself, in the 32 bits that a ClientMessage carries: tag 1 in bits 24+, up in bit 16, scan code in bits 8-15, virtual key in 0-7. */
static uint16_t VirtualKey(KeySym sym) {
	if (sym >= XK_F1 && sym <= XK_F24) return 0x70 + (sym - XK_F1);
	if (sym >= XK_a && sym <= XK_z) return 'A' + (sym - XK_a);
	if ((sym >= XK_A && sym <= XK_Z) || (sym >= XK_0 && sym <= XK_9)) return sym;
	return 0;
}

static void *Read(void *unused) {
	Atom post = XInternAtom(display, "_SWF_PostMessageAtom", False);
	for (XEvent event;;) {
		XNextEvent(display, &event);
		if (event.xcookie.type != GenericEvent || event.xcookie.extension != xinput || !XGetEventData(display, &event.xcookie)) continue;
		XIRawEvent *raw = event.xcookie.data;
		long input = 1 << 24 | (raw->evtype == XI_RawKeyRelease) << 16 | ((raw->detail - 8) & 0xFF) << 8 | VirtualKey(XkbKeycodeToKeysym(display, raw->detail, 0, 0));
		XFreeEventData(display, &event.xcookie);
		if (!target) continue;
		XEvent message = { .xclient = { .type = ClientMessage, .window = target, .message_type = post, .format = 32, .data.l = { target, 0xFF, 1, input } } };
		XSendEvent(display, target, False, 0, &message);
		XFlush(display);
	}
	return unused;
}

int RegisterRawInputDevices(Device *devices, uint32_t count, uint32_t size) {
	for (uint32_t i = 0; i < count; i++) {
		if (devices[i].page != 1 || devices[i].usage != 6) continue;
		target = devices[i].flags & 1 ? 0 : devices[i].target;
		if (display || !target) continue;
		int event, error, major = 2, minor = 2;
		display = XOpenDisplay(NULL);
		XQueryExtension(display, "XInputExtension", &xinput, &event, &error);
		XIQueryVersion(display, &major, &minor);
		unsigned char bits[XIMaskLen(XI_LASTEVENT)] = { 0 };
		XISetMask(bits, XI_RawKeyPress);
		XISetMask(bits, XI_RawKeyRelease);
		XIEventMask mask = { XIAllMasterDevices, sizeof bits, bits };
		XISelectEvents(display, DefaultRootWindow(display), &mask, 1);
		XSync(display, False);
		pthread_t thread;
		pthread_create(&thread, NULL, Read, NULL);
	}
	return 1;
}

/* Windows calls a low-level hook on the thread that set it before the raw input of the same key: so here, on reading that input. */
uint32_t GetRawInputData(intptr_t input, uint32_t command, unsigned char *data, uint32_t *size, uint32_t headerSize) {
	uint32_t needed = headerSize + 16, up = (input >> 16) & 1;
	if (command != 0x10000003 || headerSize != 8 + 2 * sizeof(void *) || input >> 24 != 1) { errno = 87; return -1; }
	if (!data) { *size = needed; return 0; }
	if (*size < needed) { errno = 122; *size = needed; return -1; }
	HookData key = { input & 0xFF, (input >> 8) & 0xFF, up ? 0x80 : 0, 0, 0 };
	uint32_t header[2] = { 1, needed }, message = up ? 0x101 : 0x100;
	if (hook) hook(0, message, &key);
	memset(data, 0, needed);
	uint16_t keyboard[4] = { key.scanCode, up, 0, key.vkCode };
	memcpy(data, header, 8);
	memcpy(data + headerSize, keyboard, 8);
	memcpy(data + headerSize + 8, &message, 4);
	return needed;
}

void *SetWindowsHookEx(int kind, HookProc callback, void *module, uint32_t thread) {
	if (kind != 13) { errno = 87; return NULL; }
	hook = callback;
	return &hook;
}

int UnhookWindowsHookEx(void *handle) { hook = NULL; return 1; }
intptr_t CallNextHookEx(void *handle, int code, intptr_t message, void *data) { return 0; }
void *GetModuleHandleW(const void *module) { return dlopen(NULL, RTLD_LAZY); }

/* A process handle and its token hold the effective uid of the process. */
void *OpenProcess(uint32_t access, int inherit, int pid) {
	char path[32], line[256];
	snprintf(path, sizeof path, "/proc/%d/status", pid);
	FILE *file = fopen(path, "r");
	if (!file) { errno = 87; return NULL; }
	int *uid = malloc(sizeof *uid), real;
	while (fgets(line, sizeof line, file) && sscanf(line, "Uid: %d %d", &real, uid) != 2);
	fclose(file);
	return uid;
}

int CloseHandle(void *handle) { free(handle); return 1; }

int OpenProcessToken(int *process, uint32_t access, int **token) {
	*token = malloc(sizeof **token);
	**token = *process;
	return 1;
}

/* TokenIntegrityLevel: TOKEN_MANDATORY_LABEL {Sid, Attributes}, then the SID: revision 1, one sub-authority, authority 16 (mandatory label). */
int GetTokenInformation(int *token, int kind, unsigned char *buffer, int size, int *needed) {
	*needed = 2 * sizeof(void *) + 12;
	if (kind != 25) { errno = 87; return 0; }
	if (size < *needed) { errno = 122; return 0; }
	unsigned char *sid = buffer + 2 * sizeof(void *);
	uint32_t attributes = 0x20, level = *token == 0 ? 0x3000 : 0x2000;
	memcpy(buffer, &sid, sizeof sid);
	memcpy(buffer + sizeof sid, &attributes, 4);
	memcpy(sid, (unsigned char[8]){ 1, 1, 0, 0, 0, 0, 0, 16 }, 8);
	memcpy(sid + 8, &level, 4);
	return 1;
}

unsigned char *GetSidSubAuthorityCount(unsigned char *sid) { return sid + 1; }
uint32_t *GetSidSubAuthority(unsigned char *sid, uint32_t index) { return (uint32_t *)(sid + 8) + index; }
