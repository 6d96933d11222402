/*
 * Stand-in for Windows' kernel32.dll (see README), built as libkernel32.so: CreateFile and
 * CloseHandle for the device paths of the stand-in digitizer (digitizer.h). The program imports
 * them as "kernel32", since Mono maps "kernel32.dll" to its own internals. Not part of Windows.
 */
#include <errno.h>
#include <stdint.h>
#include "digitizer.h"

/* The path is UTF-8, as Mono passes CharSet.Auto strings. */
intptr_t CreateFile(const char *lpFileName, uint32_t dwDesiredAccess, uint32_t dwShareMode, void *lpSecurityAttributes,
                    uint32_t dwCreationDisposition, uint32_t dwFlagsAndAttributes, void *hTemplateFile)
{
    int i = digitizer_find_path(lpFileName);
    if (i < 0) {
        errno = ERROR_FILE_NOT_FOUND;
        return -1;
    }
    return DIGITIZER_FILE_HANDLE(i);
}

int CloseHandle(intptr_t hObject)
{
    for (int i = 0; i < DIGITIZER_INTERFACES; i++)
        if (hObject == DIGITIZER_FILE_HANDLE(i))
            return 1;
    errno = ERROR_INVALID_HANDLE;
    return 0;
}
