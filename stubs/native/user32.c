/*
 * Stand-in for Windows' user32.dll Raw Input (see README), built as libuser32.so. It plays the
 * touch panel: RegisterRawInputDevices records which window wants touch and which wants pen input
 * and starts replaying the digitizer script (DIGITIZER_SCRIPT, ../shared/digitizer-script.md).
 * Each frame becomes one HID input report of the stand-in digitizer (digitizer.h), kept under a
 * small handle, and WM_INPUT is posted to the window the way Mono's PostMessage does: a
 * "_SWF_PostMessageAtom" ClientMessage on this library's own X connection. GetRawInputData and
 * GetRawInputDeviceInfo then answer for that handle. Not part of Windows.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <X11/Xlib.h>
#include "digitizer.h"

#define WM_INPUT 0x00FF
#define RIM_INPUT 0
#define RIM_TYPEHID 2
#define RIDEV_REMOVE 0x00000001
#define RID_INPUT 0x10000003
#define RID_HEADER 0x10000005
#define RIDI_DEVICENAME 0x20000007
#define FRAME_MS 15
#define KEPT_REPORTS 64

#pragma pack(push, 1)
typedef struct {
    uint16_t usUsagePage;
    uint16_t usUsage;
    uint32_t dwFlags;
    intptr_t hwndTarget;
} RAWINPUTDEVICE;
#pragma pack(pop)

typedef struct {
    uint32_t dwType;
    uint32_t dwSize;
    intptr_t hDevice;
    intptr_t wParam;
} RAWINPUTHEADER;

typedef struct {
    uint32_t dwSizeHid;
    uint32_t dwCount;
} RAWHID;

typedef struct {
    intptr_t handle;
    int iface;
    uint8_t report[TOUCH_REPORT_LEN];
} kept_report;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static intptr_t targets[DIGITIZER_INTERFACES];
static int replay_started;
static kept_report kept[KEPT_REPORTS];
static intptr_t next_handle = 1;

static int report_length(int iface)
{
    return iface == DIGITIZER_TOUCH ? TOUCH_REPORT_LEN : PEN_REPORT_LEN;
}

static void sleep_ms(long ms)
{
    struct timespec t = { ms / 1000, (ms % 1000) * 1000000L };
    nanosleep(&t, NULL);
}

/* Scales a client-area pixel to the logical range. */
static unsigned logical(int pixel, int size)
{
    if (size <= 0) return 0;
    long v = ((long)pixel * LOGICAL_XY_MAX + size / 2) / size;
    return (unsigned)(v < 0 ? 0 : v > LOGICAL_XY_MAX ? LOGICAL_XY_MAX : v);
}

/* Keeps the report under a new handle and posts WM_INPUT for it to the registered window. */
static void send_report(Display *dpy, Atom post, int iface, const uint8_t *report)
{
    pthread_mutex_lock(&lock);
    intptr_t hwnd = targets[iface];
    intptr_t handle = next_handle++;
    kept_report *k = &kept[handle % KEPT_REPORTS];
    k->handle = handle;
    k->iface = iface;
    memcpy(k->report, report, report_length(iface));
    pthread_mutex_unlock(&lock);
    if (!hwnd) return;

    XEvent ev;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = (Window)hwnd;
    ev.xclient.message_type = post;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)hwnd;
    ev.xclient.data.l[1] = WM_INPUT;
    ev.xclient.data.l[2] = RIM_INPUT;
    ev.xclient.data.l[3] = (long)handle;
    XSendEvent(dpy, (Window)hwnd, False, NoEventMask, &ev);
    XFlush(dpy);
}

/* The registered window's client size, or 0 x 0 when none is registered. */
static void target_size(Display *dpy, int iface, int *w, int *h)
{
    pthread_mutex_lock(&lock);
    intptr_t hwnd = targets[iface];
    pthread_mutex_unlock(&lock);
    XWindowAttributes a;
    *w = *h = 0;
    if (hwnd && XGetWindowAttributes(dpy, (Window)hwnd, &a)) {
        *w = a.width;
        *h = a.height;
    }
}

static void *replay(void *arg)
{
    const char *path = getenv("DIGITIZER_SCRIPT");
    FILE *script = path && *path ? fopen(path, "r") : NULL;
    Display *dpy = script ? XOpenDisplay(NULL) : NULL;
    if (!dpy) {
        if (script) fclose(script);
        return NULL;
    }
    Atom post = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    int touching[TOUCH_FINGERS] = { 0 }, last_x[TOUCH_FINGERS], last_y[TOUCH_FINGERS];
    int pen_down = 0, pen_x = 0, pen_y = 0;
    struct timespec start;
    clock_gettime(CLOCK_MONOTONIC, &start);
    char line[4096];

    while (fgets(line, sizeof line, script)) {
        char *word = strtok(line, " \t\r\n");
        if (!word || word[0] == '#') continue;
        if (strcmp(word, "wait") == 0) {
            char *ms = strtok(NULL, " \t\r\n");
            sleep_ms(ms ? atol(ms) : 0);
            continue;
        }
        uint8_t report[TOUCH_REPORT_LEN] = { 0 };
        int w, h, send = 0;
        if (strcmp(word, "touch") == 0) {
            int x[TOUCH_FINGERS], y[TOUCH_FINGERS], n = 0, slot = 0;
            char *pt;
            while ((pt = strtok(NULL, " \t\r\n")) && n < TOUCH_FINGERS)
                if (sscanf(pt, "%d,%d", &x[n], &y[n]) == 2) n++;
            target_size(dpy, DIGITIZER_TOUCH, &w, &h);
            report[0] = TOUCH_REPORT_ID;
            /* Contacts of this frame touch; the ones missing from it are reported once lifted. */
            for (int c = 0; c < TOUCH_FINGERS; c++) {
                if (c >= n && !touching[c]) continue;
                if (c < n) {
                    last_x[c] = x[c];
                    last_y[c] = y[c];
                }
                uint8_t *s = &report[TOUCH_SLOT(slot++)];
                s[0] = (c < n) | 0x02; /* tip, confidence */
                s[1] = (uint8_t)(c + 1);
                put16(s + 2, logical(last_x[c], w));
                put16(s + 4, logical(last_y[c], h));
                touching[c] = c < n;
            }
            struct timespec now;
            clock_gettime(CLOCK_MONOTONIC, &now);
            long units = (now.tv_sec - start.tv_sec) * 10000L + (now.tv_nsec - start.tv_nsec) / 100000L;
            put16(&report[TOUCH_SCAN_TIME], (unsigned)(units & 0xFFFF));
            report[TOUCH_CONTACT_COUNT] = (uint8_t)slot;
            if (slot > 0) send_report(dpy, post, DIGITIZER_TOUCH, report);
        } else if (strcmp(word, "pen") == 0) {
            char *pt = strtok(NULL, " \t\r\n");
            double pressure = 0.5;
            int x, y;
            report[0] = PEN_REPORT_ID;
            if (pt && sscanf(pt, "%d,%d,%lf", &x, &y, &pressure) >= 2) {
                pen_down = send = 1;
                pen_x = x;
                pen_y = y;
                report[1] = 0x11; /* tip, in range */
            } else {
                send = pen_down;
                pen_down = 0;
                pressure = 0;
            }
            target_size(dpy, DIGITIZER_PEN, &w, &h);
            put16(&report[2], logical(pen_x, w));
            put16(&report[4], logical(pen_y, h));
            put16(&report[6], (unsigned)(pressure * LOGICAL_PRESSURE_MAX + 0.5));
            if (send) send_report(dpy, post, DIGITIZER_PEN, report);
        }
        sleep_ms(FRAME_MS);
    }
    fclose(script);
    XCloseDisplay(dpy);
    return NULL;
}

int RegisterRawInputDevices(const RAWINPUTDEVICE *pRawInputDevices, uint32_t uiNumDevices, uint32_t cbSize)
{
    if (cbSize != sizeof(RAWINPUTDEVICE)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    int start = 0;
    pthread_mutex_lock(&lock);
    for (uint32_t i = 0; i < uiNumDevices; i++) {
        const RAWINPUTDEVICE *d = &pRawInputDevices[i];
        int iface = d->usUsage == 0x04 ? DIGITIZER_TOUCH : d->usUsage == 0x02 ? DIGITIZER_PEN : -1;
        if (d->usUsagePage != 0x0D || iface < 0) continue;
        targets[iface] = (d->dwFlags & RIDEV_REMOVE) ? 0 : d->hwndTarget;
        if (targets[iface] && !replay_started) start = replay_started = 1;
    }
    pthread_mutex_unlock(&lock);
    if (start) {
        pthread_t thread;
        pthread_create(&thread, NULL, replay, NULL);
        pthread_detach(thread);
    }
    return 1;
}

uint32_t GetRawInputData(intptr_t hRawInput, uint32_t uiCommand, uint8_t *pData, uint32_t *pcbSize, uint32_t cbSizeHeader)
{
    if (cbSizeHeader != sizeof(RAWINPUTHEADER) || (uiCommand != RID_INPUT && uiCommand != RID_HEADER)) {
        errno = ERROR_INVALID_PARAMETER;
        return (uint32_t)-1;
    }
    pthread_mutex_lock(&lock);
    kept_report k = kept[hRawInput % KEPT_REPORTS];
    pthread_mutex_unlock(&lock);
    if (hRawInput <= 0 || k.handle != hRawInput) {
        errno = ERROR_INVALID_HANDLE;
        return (uint32_t)-1;
    }
    uint32_t len = (uint32_t)report_length(k.iface);
    uint32_t size = sizeof(RAWINPUTHEADER) + (uiCommand == RID_INPUT ? sizeof(RAWHID) + len : 0);
    if (!pData) {
        *pcbSize = size;
        return 0;
    }
    if (*pcbSize < size) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return (uint32_t)-1;
    }
    RAWINPUTHEADER header = { RIM_TYPEHID, sizeof(RAWINPUTHEADER) + sizeof(RAWHID) + len, DIGITIZER_RAW_DEVICE(k.iface), RIM_INPUT };
    memcpy(pData, &header, sizeof header);
    if (uiCommand == RID_INPUT) {
        RAWHID hid = { len, 1 };
        memcpy(pData + sizeof header, &hid, sizeof hid);
        memcpy(pData + sizeof header + sizeof hid, k.report, len);
    }
    return size;
}

/* RIDI_DEVICENAME: the interface path, UTF-8 as Mono marshals CharSet.Auto; sizes in characters. */
uint32_t GetRawInputDeviceInfo(intptr_t hDevice, uint32_t uiCommand, char *pData, uint32_t *pcbSize)
{
    int iface = hDevice == DIGITIZER_RAW_DEVICE(DIGITIZER_TOUCH) ? DIGITIZER_TOUCH
              : hDevice == DIGITIZER_RAW_DEVICE(DIGITIZER_PEN) ? DIGITIZER_PEN : -1;
    if (iface < 0 || uiCommand != RIDI_DEVICENAME) {
        errno = iface < 0 ? ERROR_INVALID_HANDLE : ERROR_INVALID_PARAMETER;
        return (uint32_t)-1;
    }
    uint32_t need = (uint32_t)strlen(digitizer_paths[iface]) + 1;
    if (!pData) {
        *pcbSize = need;
        return 0;
    }
    if (*pcbSize < need) {
        *pcbSize = need;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return (uint32_t)-1;
    }
    memcpy(pData, digitizer_paths[iface], need);
    return need;
}
