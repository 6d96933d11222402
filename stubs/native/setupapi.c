/*
 * Stand-in for Windows' setupapi.dll (see README), built as libsetupapi.so: lists the two HID
 * interfaces of the stand-in digitizer (digitizer.h) through the SetupDi and CM functions the
 * program calls, with their Windows signatures and structure layouts. Errors are left in errno,
 * where Mono reads the last Win32 error. Not part of Windows.
 */
#include <errno.h>
#include <stdint.h>
#include "digitizer.h"

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

typedef struct {
    uint32_t cbSize;
    GUID InterfaceClassGuid;
    uint32_t Flags;
    uintptr_t Reserved;
} SP_DEVICE_INTERFACE_DATA;

typedef struct {
    uint32_t cbSize;
    GUID ClassGuid;
    uint32_t DevInst;
    uintptr_t Reserved;
} SP_DEVINFO_DATA;

static const GUID hid_interface = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
static const GUID hid_class = { 0x745A17A0, 0x74D3, 0x11D0, { 0xB6, 0xFE, 0x00, 0xA0, 0xC9, 0x0F, 0x57, 0xDA } };

#define DIGCF_DEVICEINTERFACE 0x10
#define SPINT_ACTIVE 1
#define SPDRP_HARDWAREID 1
#define SPDRP_INSTALL_STATE 34
#define REG_DWORD 4
#define REG_MULTI_SZ 7
#define CR_SUCCESS 0
#define DEVINST(i) (0x100u + (i))
#define PARENT_DEVINST 0x10u

/* A set holding the digitizer's interfaces, and one holding nothing. */
#define SET_HID ((intptr_t)0x5E71)
#define SET_EMPTY ((intptr_t)0x5E70)

intptr_t SetupDiGetClassDevs(const GUID *ClassGuid, void *Enumerator, void *hwndParent, int32_t Flags)
{
    if (ClassGuid && (Flags & DIGCF_DEVICEINTERFACE) && memcmp(ClassGuid, &hid_interface, sizeof(GUID)) == 0)
        return SET_HID;
    return SET_EMPTY;
}

int SetupDiDestroyDeviceInfoList(intptr_t DeviceInfoSet)
{
    return DeviceInfoSet == SET_HID || DeviceInfoSet == SET_EMPTY;
}

static int member(intptr_t set, int32_t index)
{
    if (set != SET_HID || index < 0 || index >= DIGITIZER_INTERFACES) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    return 1;
}

int SetupDiEnumDeviceInterfaces(intptr_t DeviceInfoSet, void *DeviceInfoData, const GUID *InterfaceClassGuid, int32_t MemberIndex,
                                SP_DEVICE_INTERFACE_DATA *DeviceInterfaceData)
{
    if (DeviceInterfaceData->cbSize != sizeof *DeviceInterfaceData) {
        errno = ERROR_INVALID_USER_BUFFER;
        return 0;
    }
    if (memcmp(InterfaceClassGuid, &hid_interface, sizeof(GUID)) != 0 || !member(DeviceInfoSet, MemberIndex)) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    DeviceInterfaceData->InterfaceClassGuid = hid_interface;
    DeviceInterfaceData->Flags = SPINT_ACTIVE;
    DeviceInterfaceData->Reserved = (uintptr_t)MemberIndex + 1;
    return 1;
}

/*
 * The detail record is cbSize (4 bytes) followed by the UTF-8 path. Its cbSize must be the fixed
 * part's size, 8 on 64-bit and 5 on 32-bit.
 */
int SetupDiGetDeviceInterfaceDetail(intptr_t DeviceInfoSet, SP_DEVICE_INTERFACE_DATA *DeviceInterfaceData, uint8_t *DeviceInterfaceDetailData,
                                    int32_t DeviceInterfaceDetailDataSize, int32_t *RequiredSize, void *DeviceInfoData)
{
    int index = (int)DeviceInterfaceData->Reserved - 1;
    if (!member(DeviceInfoSet, index)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    const char *path = digitizer_paths[index];
    int32_t need = 4 + (int32_t)strlen(path) + 1;
    if (RequiredSize) *RequiredSize = need;
    if (!DeviceInterfaceDetailData || DeviceInterfaceDetailDataSize < need) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    int32_t cbSize;
    memcpy(&cbSize, DeviceInterfaceDetailData, 4);
    if (cbSize != (sizeof(void *) == 8 ? 8 : 5)) {
        errno = ERROR_INVALID_USER_BUFFER;
        return 0;
    }
    memcpy(DeviceInterfaceDetailData + 4, path, strlen(path) + 1);
    return 1;
}

int SetupDiEnumDeviceInfo(intptr_t DeviceInfoSet, int32_t MemberIndex, SP_DEVINFO_DATA *DeviceInfoData)
{
    if (DeviceInfoData->cbSize != sizeof *DeviceInfoData) {
        errno = ERROR_INVALID_USER_BUFFER;
        return 0;
    }
    if (!member(DeviceInfoSet, MemberIndex)) return 0;
    DeviceInfoData->ClassGuid = hid_class;
    DeviceInfoData->DevInst = DEVINST(MemberIndex);
    return 1;
}

/* HARDWAREID is a UTF-16 multi-string; INSTALL_STATE a DWORD, 0 for installed. */
int SetupDiGetDeviceRegistryProperty(intptr_t DeviceInfoSet, SP_DEVINFO_DATA *DeviceInfoData, uint32_t Property,
                                     uint32_t *PropertyRegDataType, uint8_t *PropertyBuffer, uint32_t PropertyBufferSize,
                                     uint32_t *RequiredSize)
{
    int index = (int)(DeviceInfoData->DevInst - DEVINST(0));
    if (!member(DeviceInfoSet, index)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    uint8_t value[128] = { 0 };
    uint32_t size;
    if (Property == SPDRP_HARDWAREID) {
        const char *id = digitizer_hardware_ids[index];
        size = (uint32_t)(strlen(id) + 2) * 2;
        for (size_t i = 0; id[i]; i++) value[2 * i] = (uint8_t)id[i];
        *PropertyRegDataType = REG_MULTI_SZ;
    } else if (Property == SPDRP_INSTALL_STATE) {
        size = 4;
        *PropertyRegDataType = REG_DWORD;
    } else {
        errno = ERROR_INVALID_DATA;
        return 0;
    }
    if (RequiredSize) *RequiredSize = size;
    if (!PropertyBuffer || PropertyBufferSize < size) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(PropertyBuffer, value, size);
    return 1;
}

int32_t CM_Get_Parent(uint32_t *pdnDevInst, uint32_t dnDevInst, int32_t ulFlags)
{
    *pdnDevInst = PARENT_DEVINST;
    return CR_SUCCESS;
}
