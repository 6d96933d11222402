/*
 * Stand-in for the touch panel (see README): the one digitizer that the stand-ins for
 * setupapi.dll, kernel32.dll, hid.dll and user32.dll describe and replay. It is not a device
 * driver; it has two HID interfaces, a touch screen and a pen, with these input reports:
 *
 * touch screen (page 0x0D, usage 0x04), report ID 1, 64 bytes:
 *   [0] report ID; 10 finger slots of 6 bytes from byte 1: tip switch (bit 0), confidence
 *   (bit 1), contact identifier (8 bits), X (16 bits), Y (16 bits); scan time (16 bits) at 61;
 *   contact count at 63.
 * pen (page 0x0D, usage 0x02), report ID 2, 8 bytes:
 *   [0] report ID; [1] tip, barrel, eraser, invert, in range (bits 0..4); X, Y and tip pressure
 *   (16 bits each) from byte 2.
 * All values are little-endian; X and Y run 0..32767, the pressure 0..4095.
 */
#ifndef DIGITIZER_H
#define DIGITIZER_H

#include <stdint.h>
#include <string.h>
#include <strings.h>

#define DIGITIZER_TOUCH 0
#define DIGITIZER_PEN 1
#define DIGITIZER_INTERFACES 2

#define DIGITIZER_VID 0x1209
#define DIGITIZER_PID 0x0D16
#define DIGITIZER_VERSION 0x0100

#define TOUCH_REPORT_ID 1
#define TOUCH_REPORT_LEN 64
#define TOUCH_FINGERS 10
#define TOUCH_SLOT(f) (1 + 6 * (f))
#define TOUCH_SCAN_TIME 61
#define TOUCH_CONTACT_COUNT 63

#define PEN_REPORT_ID 2
#define PEN_REPORT_LEN 8

#define LOGICAL_XY_MAX 32767
#define LOGICAL_PRESSURE_MAX 4095

/* kernel32's CreateFile hands out this handle for interface i; hid.dll reads it back. */
#define DIGITIZER_FILE_HANDLE(i) ((intptr_t)0x4D00 + (i))
/* user32's raw input device handle of interface i. */
#define DIGITIZER_RAW_DEVICE(i) ((intptr_t)0x5D00 + (i))

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784

static const char *const digitizer_paths[DIGITIZER_INTERFACES] = {
    "\\\\?\\hid#vid_1209&pid_0d16&col01#7&1f2e3d4c&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}",
    "\\\\?\\hid#vid_1209&pid_0d16&col02#7&1f2e3d4c&0&0001#{4d1e55b2-f16f-11cf-88cb-001111000030}",
};

static const char *const digitizer_hardware_ids[DIGITIZER_INTERFACES] = {
    "HID\\VID_1209&PID_0D16&Col01",
    "HID\\VID_1209&PID_0D16&Col02",
};

/* The interface whose path this is (letter case aside), or -1. */
static inline int digitizer_find_path(const char *path)
{
    for (int i = 0; path && i < DIGITIZER_INTERFACES; i++)
        if (strcasecmp(path, digitizer_paths[i]) == 0)
            return i;
    return -1;
}

static inline void put16(uint8_t *p, unsigned v)
{
    p[0] = (uint8_t)v;
    p[1] = (uint8_t)(v >> 8);
}

#endif
