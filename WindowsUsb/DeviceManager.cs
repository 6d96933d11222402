using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Drawing.WindowsUsb
{
    #region DeviceManage
    public sealed class DeviceManager
    {
        /// <summary>
        /// Stored as long and cast to IntPtr at each use, so it gives -1 on both 32-bit and 64-bit.
        /// </summary>
        public const long INVALID_HANDLE_VALUE = -1;
        #region constant
        private const int ERROR_NO_MORE_ITEMS = 259;
        internal const Int32 DBT_DEVICEARRIVAL = 0x8000;
        internal const Int32 DBT_DEVICEREMOVECOMPLETE = 0x8004;
        internal const Int32 DBT_DEVTYP_DEVICEINTERFACE = 5;
        internal const Int32 DBT_DEVTYP_HANDLE = 6;
        internal const Int32 DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 4;
        internal const Int32 DEVICE_NOTIFY_SERVICE_HANDLE = 1;
        internal const Int32 DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        internal const Int32 WM_DEVICECHANGE = 0x0219;
        internal const int DIGCF_PRESENT = 0x00000002;
        internal const int DIGCF_ALLCLASSES = 0x00000004;
        internal const int DIGCF_DEVICEINTERFACE = (0x00000010);
        private const uint DIODI_NO_ADD = 0x00000001;
        #endregion
        #region DllImports
        /// <summary>
        /// Registers a specified window to receive notifications when devices arrive or are removed.
        /// Function prototype in Winuser.h
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr RegisterDeviceNotification(
            IntPtr hRecipient,
            IntPtr NotificationFilter,
            int Flags
            );
        /// <summary>
        /// Creates an empty device information set and optionally associates the set
        /// with a device setup class and parent window.
        /// Function prototype in SetupApi.h
        /// /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern IntPtr SetupDiCreateDeviceInfoList(
            ref Guid ClassGuid, // Ref to class's GUID
            IntPtr hwndParent); // Handle to a top-level window to use for any UI
        /// <summary>
        /// Deletes a device information set and frees all associated memory.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern int SetupDiDestroyDeviceInfoList(
            IntPtr DeviceInfoSet); // Handle to the device information set 
        /// <summary>
        /// Enumerates the device information elements in a device information set.
        /// Function prototype in SetupApi.h
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInterfaces(
            IntPtr DeviceInfoSet,   // Handle to a device info set
            IntPtr DeviceInfoData,  // To query the SP_DEVINFO_DATA structure
            [In,MarshalAs(UnmanagedType.LPStruct)]
            Guid InterfaceClassGuid,// Device interface GUID
            Int32 MemberIndex,      // Device member index to be retrieved from the device information set
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);
        /// <summary>
        /// Returns a device information set that contains all devices of a
        /// specified setup class
        /// Function prototype in SetupApi.h
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevs(
            [In, MarshalAs(UnmanagedType.LPStruct)]
            Guid ClassGuid,
            IntPtr Enumerator,
            IntPtr hwndParent,
            Int32 Flags);
        /// <summary>
        /// Returns a device information set that contains all devices of a
        /// specified setup class
        /// Function prototype in SetupApi.h
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true, BestFitMapping = false)]
        internal static extern IntPtr SetupDiGetClassDevs(
            IntPtr ClassGuid,
            string Enumerator,
            IntPtr hwndParent,
            Int32 Flags);
        /// <summary>
        /// Retrieves a SP_DEVICE_INTERFACE_DETAIL_DATA structure that 
        /// contains the device interface detail for a specified device interface
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(
            IntPtr DeviceInfoSet,                                           // Device info set
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,               // Device interface data
            IntPtr DeviceInterfaceDetailData,                               // Device interface detail data
            Int32 DeviceInterfaceDetailDataSize,                            // Device interface detail data size
            ref Int32 RequiredSize,                                         // Required size
            IntPtr DeviceInfoData
            );
        /// <summary>
        /// Returns information about a device
        /// Function prototype in SetupApi.h
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInfo(
            IntPtr DeviceInfoSet, // Handle to a device information set
            Int32 MemberIndex,    // A device information element to be retrieved
            ref SP_DEVINFO_DATA DeviceInfoData
            );
        /// <summary>
        /// Retrieves the specified device property
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceRegistryProperty(
            IntPtr DeviceInfoSet,                                           // Device info set
            ref SP_DEVINFO_DATA DeviceInfoData,                             // Device info data
            SPDRP Property,                                                 // Registry property
            out UInt32 PropertyRegDataType,                                 // Property data type
            Byte[] PropertyBuffer,                                          // Property buffer
            UInt32 PropertyBufferSize,                                      // Buffer size
            out UInt32 RequiredSize                                         // Required size
        );
        /// <summary>
        /// Returns the device instance ID for a device instance on the local computer
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        internal static extern bool SetupDiGetDeviceInstanceId(
            IntPtr DeviceInfoSet,                                           // Device info set
            ref SP_DEVINFO_DATA DeviceInfoData,                             // Device info data
            StringBuilder DeviceInstanceId,                                 // Device instance ID
            UInt32 DeviceInstanceIdSize,                                    // Instance ID size
            out UInt32 RequiredSize                                         // Required instance ID size
        );
        /// <summary>
        /// Creates a device information element for a specified device interface and 
        /// adds it to a device information set.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiOpenDeviceInterface(
            IntPtr DeviceInfoSet,                                           // Device info set
            [MarshalAs(UnmanagedType.LPTStr)] string DevicePath,            // Device path
            UInt32 OpenFlags,                                               // Control flags
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData                // Data returned
        );
        /// <summary>
        /// Deletes a device interface from a device information set.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiDeleteDeviceInterfaceData(
            IntPtr DeviceInfoSet,                                           // Device info set
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData                // Device interface
        );
        /// <summary>
        /// this function retrieves the device instance handle of the parent of a specified device instance
        /// </summary>
        [DllImport("setupapi.dll")]
        internal static extern Int32 CM_Get_Parent(
            out UInt32 pdnDevInst,
            UInt32 dnDevInst,
            Int32 ulFlags
            );
        /// <summary>
        /// this function retrieves the device identification string of the specified device
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
        internal static extern Int32 CM_Get_Device_ID(
            UInt32 dnDevInst,
            StringBuilder buffer,
            Int32 bufferLen,
            Int32 flags
            );
        /// <summary>
        /// Removes a window from the list of windows that receive notifications when devices arrive or are removed.
        /// Function prototype in Winuser.h
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool UnregisterDeviceNotification(
            IntPtr Handle
            );
        #endregion
        #region structure
        /// <summary>
        /// The notification header is followed by a variable-length name. dbcc_name holds only its
        /// first character, so the real path runs past the end of this class.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class DEV_BROADCAST_DEVICEINTERFACE
        {
            internal Int32 dbcc_size;
            internal Int32 dbcc_devicetype;
            internal Int32 dbcc_reserved;
            internal Guid dbcc_classguid;
            internal Int16 dbcc_name;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class DEV_BROADCAST_DEVICEINTERFACE_1
        {
            internal Int32 dbcc_size;
            internal Int32 dbcc_devicetype;
            internal Int32 dbcc_reserved;
            /// <summary>
            /// The 16 GUID bytes and a 255-character name give a fixed layout for marshalling the
            /// whole broadcast in one block.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.U1)]
            internal Byte[] dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
            internal Char[] dbcc_name;
        }
        [StructLayout(LayoutKind.Sequential)]
        public class DEV_BROADCAST_HDR
        {
            internal Int32 dbch_size;
            internal Int32 dbch_devicetype;
            internal Int32 dbch_reserved;
        } ;
        /// <summary>
        /// define of DEVICE_INSTALL_STATE
        /// </summary>
        public enum DEVICE_INSTALL_STATE : uint
        {
            /// <summary>
            /// The values follow in order from 0, so the DWORD read from INSTALL_STATE maps
            /// straight onto this enum.
            /// </summary>
            Installed = 0x00000000,
            NeedsReinstall,
            FailedInstall,
            FinishInstall,
        }
        /// <summary>
        /// define of SPDRP
        /// </summary>
        public enum SPDRP : uint
        {
            /// <summary>
            /// Each member takes the next value from 0. The order must match the SPDRP property
            /// codes, since the numeric value is passed to SetupAPI. Inserting or removing a member
            /// shifts every value after it.
            /// </summary>
            DEVICEDESC = 0x000000000,
            HARDWAREID,
            COMPATIBLEIDS,
            UNUSED0,
            SERVICE,
            UNUSED1,
            UNUSED2,
            CLASS,
            CLASSGUID,
            DRIVER,
            CONFIGFLAGS,
            MFG,
            FRIENDLYNAME,
            LOCATION_INFORMATION,
            PHYSICAL_DEVICE_OBJECT_NAME,
            CAPABILITIES,
            UI_NUMBER,
            UPPERFILTERS,
            LOWERFILTERS,
            BUSTYPEGUID,
            LEGACYBUSTYPE,
            BUSNUMBER,
            ENUMERATOR_NAME,
            SECURITY,
            SECURITY_SDS,
            DEVTYPE,
            EXCLUSIVE,
            CHARACTERISTICS,
            ADDRESS,
            UI_NUMBER_DESC_FORMAT,
            DEVICE_POWER_DATA,
            REMOVAL_POLICY,
            REMOVAL_POLICY_HW_DEFAULT,
            REMOVAL_POLICY_OVERRIDE,
            INSTALL_STATE,
            LOCATION_PATHS,
            BASE_CONTAINERID,
            MAXIMUM_PROPERTY,
        }
        /// <summary>
        /// Contains information about one device interface of a device information set. 
        /// Function prototype in SetupApi.h
        /// </summary>
        public struct SP_DEVICE_INTERFACE_DATA
        {
            internal Int32 cbSize;
            internal Guid InterfaceClassGuid;
            internal Int32 Flags;
            internal IntPtr Reserved;
        }
        /// <summary>
        /// Specifies the file system path of a device interface that can be
        /// retrieved by calling the SetupDiGetDeviceInterfaceDetail function
        /// Function prototype in SetupApi.h
        /// </summary>
        public struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            internal Int32 cbSize;
            internal String DevicePath;
        }
        /// <summary>
        /// Contains information about the SetupDiDeviceInterface function.
        /// Function prototype in SetupApi.h
        /// </summary>
        public struct SP_DEVINFO_DATA
        {
            internal Int32 cbSize;
            internal Guid ClassGuid;
            internal UInt32 DevInst;
            internal IntPtr Reserved;
        }
        #endregion
        /// <summary>
        /// This returns the live list and not a copy, so callers see every later scan, add and
        /// remove.
        /// </summary>
        public List<HidDeviceInfo> DeviceInfoList { get { return device_path_list; } }
        private List<HidDeviceInfo> device_path_list = new List<HidDeviceInfo>();
        /// <summary>
        /// Appends every present device exposing the guid interface to device_path_list without
        /// clearing it first. It returns false only when the set cannot be opened or enumeration
        /// fails with an error other than end of list. targetPath is not used.
        /// </summary>
        private static bool ListDevicesByGuid(Guid guid, ref List<HidDeviceInfo> device_path_list, string targetPath = null)
        {
            SP_DEVICE_INTERFACE_DATA device_interface_data = new SP_DEVICE_INTERFACE_DATA();
            SP_DEVINFO_DATA device_info_data = new SP_DEVINFO_DATA();
            UInt32 reqSize, propertyRegDataType;
            Int32 sizeiface_detail_data;
            String sid, devPath;
            IntPtr device_info_set;
            //Get device info set
            device_info_set = SetupDiGetClassDevs(guid, IntPtr.Zero, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            // SetupDiGetClassDevs signals failure with INVALID_HANDLE_VALUE (-1), not zero, so a
            // zero check would miss the failure.
            if (device_info_set == (IntPtr)INVALID_HANDLE_VALUE)
                return false;
            Int32 memberIndex = 0;
            while (true)
            {
                sid = String.Empty;
                devPath = String.Empty;
                // cbSize must be set before every enumeration call, or SetupAPI rejects the
                // structure. The same structure is reused on each pass.
                device_interface_data.cbSize = Marshal.SizeOf(device_interface_data);
                if (!SetupDiEnumDeviceInterfaces(device_info_set,
                    IntPtr.Zero,
                    guid,
                    memberIndex,
                    ref device_interface_data))
                {
                    // ERROR_NO_MORE_ITEMS is the normal end of the list. Any other failure
                    // destroys the info set before returning false, so the handle is not leaked.
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    else
                    {
                        SetupDiDestroyDeviceInfoList(device_info_set);
                        return false;
                    }
                }
                device_info_data.cbSize = Marshal.SizeOf(device_info_data);
                // The device info element is fetched by the same index as the interface. This
                // assumes one interface per device in this set. A failure here ends the scan early
                // and still returns true.
                if (!SetupDiEnumDeviceInfo(device_info_set, memberIndex, ref device_info_data))
                {
                    Int32 error = Marshal.GetLastWin32Error();
                    break;
                }
                // First call passes a null buffer so that reqSize receives the byte count needed
                // for the hardware ID list. Its return value is ignored because it reports failure
                // when the buffer is too small.
                SetupDiGetDeviceRegistryProperty(device_info_set, ref device_info_data, SPDRP.HARDWAREID, out propertyRegDataType, null, 0, out reqSize);
                Byte[] prop_buffer = new Byte[reqSize];
                if (SetupDiGetDeviceRegistryProperty(device_info_set, ref device_info_data, SPDRP.HARDWAREID, out propertyRegDataType, prop_buffer, reqSize, out reqSize))
                {
                    // HARDWAREID is a multi-string of UTF-16 text. Only the first ID, up to the
                    // first NUL, is kept. When the property read fails, sid stays empty.
                    sid = Encoding.Unicode.GetString(prop_buffer);
                    int pos = sid.IndexOf('\0');
                    if (pos >= 0) sid = sid.Remove(pos);
                }
                sizeiface_detail_data = 0;
                SetupDiGetDeviceInterfaceDetail(
                    device_info_set,
                    ref device_interface_data,
                    IntPtr.Zero, 0,
                    ref sizeiface_detail_data,
                    IntPtr.Zero);
                // The size comes from the probe call above, which fails on purpose with an empty
                // buffer and only reports how many bytes the detail record needs, path included.
                IntPtr ptrDev = Marshal.AllocHGlobal((int)sizeiface_detail_data);
                // cbSize must hold the size of the fixed part of SP_DEVICE_INTERFACE_DETAIL_DATA,
                // not of the buffer. On 32-bit this is 4 bytes for cbSize plus one character (5
                // ANSI, 6 Unicode), and on 64-bit the record is padded to 8. Any other value makes
                // the second call fail.
                Marshal.WriteInt32(
                    ptrDev, (IntPtr.Size == 4) ?
                    (4 + Marshal.SystemDefaultCharSize) : 8);
                if (SetupDiGetDeviceInterfaceDetail(
                    device_info_set,
                    ref device_interface_data,
                    ptrDev,
                    sizeiface_detail_data,
                    ref sizeiface_detail_data,
                    IntPtr.Zero))
                {
                    // The path text starts right after the 4-byte cbSize field, and it is read
                    // with the platform default character size to match the Auto charset of the
                    // import.
                    IntPtr pDevicePathName = ptrDev + 4;
                    devPath = Marshal.PtrToStringAuto(pDevicePathName);
                    StringBuilder sbNodeName = new StringBuilder(256);
                    String nodeName = String.Empty;
                    UInt32 childInst = device_info_data.DevInst;
                    UInt32 parentInst;
                    CM_Get_Parent(out parentInst, childInst, 0);
                    /* Retrieve install state of the device */
                    Byte[] deviceInstallState = new Byte[4];
                    UInt32 expectedReturnSize = (UInt32)deviceInstallState.Length;
                    SetupDiGetDeviceRegistryProperty(device_info_set, ref device_info_data, SPDRP.INSTALL_STATE, out propertyRegDataType, deviceInstallState, expectedReturnSize, out reqSize);
                    DEVICE_INSTALL_STATE devInstallState = DEVICE_INSTALL_STATE.FinishInstall;
                    // INSTALL_STATE is a 4-byte DWORD. If the read fails, the buffer stays all
                    // zero and the state decodes as Installed (0), so the FinishInstall default
                    // set just above never takes effect.
                    devInstallState = (DEVICE_INSTALL_STATE)BitConverter.ToUInt32(deviceInstallState, 0);
                    device_path_list.Add(new HidDeviceInfo(devPath, devInstallState, null));
                }
                // This is freed on every pass, whether or not the detail call succeeded, so each
                // device allocates and releases its own buffer.
                Marshal.FreeHGlobal(ptrDev);
                memberIndex++;
            }
            SetupDiDestroyDeviceInfoList(device_info_set);
            return true;

        }
        /// <summary>
        /// Rescans the present devices for the guid interface and returns the entry whose path
        /// matches device_interface_path, compared case-insensitively. It throws when the set
        /// cannot be opened, when enumeration fails, or when no device matches.
        /// </summary>
        private static HidDeviceInfo GetDeviceNodeHandleByDeviceInterfacePath(Guid guid, string device_interface_path, string targetPath = null)
        {
            UInt32 reqSize, regDataType, parentInst;
            Int32 verifyReqSize;
            IntPtr hdevnode;
            /* Get handle to device information set */
            IntPtr hDevInfo = SetupDiGetClassDevs(guid, IntPtr.Zero, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            if (hDevInfo == (IntPtr)INVALID_HANDLE_VALUE)
                throw new Exception("Cannot get device info set");
            SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();
            SP_DEVINFO_DATA devInfoData = new SP_DEVINFO_DATA();
            Int32 memberIndex = 0;
            for (; ; memberIndex++)
            {
                deviceInterfaceData.cbSize = Marshal.SizeOf(deviceInterfaceData);
                if (!SetupDiEnumDeviceInterfaces(hDevInfo, IntPtr.Zero, guid, memberIndex, ref deviceInterfaceData))
                {
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    else
                    {
                        SetupDiDestroyDeviceInfoList(hDevInfo);
                        throw new Exception("Cannot enum device interface " + memberIndex.ToString());
                    }
                }
                devInfoData.cbSize = Marshal.SizeOf(devInfoData);
                if (!SetupDiEnumDeviceInfo(hDevInfo, memberIndex, ref devInfoData))
                {
                    Int32 error = Marshal.GetLastWin32Error();
                    break;
                }
                verifyReqSize = 0;
                SetupDiGetDeviceInterfaceDetail(
                    hDevInfo, 
                    ref deviceInterfaceData, 
                    IntPtr.Zero, 0, 
                    ref verifyReqSize, 
                    IntPtr.Zero);
                using (InteropHelper.AutoIntPtr ptrDev = new InteropHelper.AutoIntPtr((int)verifyReqSize))
                {
                    Marshal.WriteInt32(
                        (IntPtr)ptrDev, (IntPtr.Size == 4) ?
                        (4 + Marshal.SystemDefaultCharSize) : 8);
                    if (SetupDiGetDeviceInterfaceDetail(
                        hDevInfo,
                        ref deviceInterfaceData,
                        (IntPtr)ptrDev,
                        verifyReqSize,
                        ref verifyReqSize,
                        IntPtr.Zero))
                    {
                        IntPtr pDevicePathName = (IntPtr)ptrDev + 4;
                        string path = Marshal.PtrToStringAuto(pDevicePathName);
                        // Device interface paths can differ in letter case between the change
                        // notification and the enumeration, so the comparison ignores case.
                        if (String.Compare(device_interface_path, path, true) != 0)
                        {
                            // continue still disposes ptrDev through the using block before moving
                            // to the next index.
                            continue;
                        }
                        StringBuilder sbNodeName = new StringBuilder(256);
                        String nodeName = String.Empty;
                        UInt32 childInst = devInfoData.DevInst;
                        CM_Get_Parent(out parentInst, childInst, 0);
                        /* Retrieve install state of the device */
                        Byte[] deviceInstallState = new Byte[4];
                        UInt32 expectedReturnSize = (UInt32)deviceInstallState.Length;
                        DEVICE_INSTALL_STATE devInstallState = DEVICE_INSTALL_STATE.FinishInstall;
                        SetupDiGetDeviceRegistryProperty(hDevInfo, ref devInfoData, SPDRP.INSTALL_STATE, out regDataType, deviceInstallState, expectedReturnSize, out reqSize);
                        devInstallState = (DEVICE_INSTALL_STATE)BitConverter.ToUInt32(deviceInstallState, 0);
                        /* Clean-up device info set */
                        SetupDiDestroyDeviceInfoList(hDevInfo);
                        return new HidDeviceInfo(path, devInstallState, null);
                    }
                }
            }
            SetupDiDestroyDeviceInfoList(hDevInfo);
            throw new Exception("Fails to enum device interface");
        }

        /// <summary>
        /// The list is cleared before each scan, so it reflects only devices present at this
        /// moment.
        /// </summary>
        public void ScanDeviceList(string targetPath = null)
        {
            device_path_list.Clear();
            ListDevicesByGuid(Hid.guid, ref device_path_list, targetPath);
        }
        /// <summary>
        /// Keeps only devices whose top-level collection is a digitizer touch screen or pen, a
        /// desktop mouse, a VendorFF00 bridge, or usage page 0xFF00 with usage 0x8801. Devices that
        /// cannot be opened are dropped as well.
        /// </summary>
        public void ScanDeviceControlList()
        {
            ScanDeviceList();
            // The loop walks backwards so that RemoveAt(i) does not shift entries that have not
            // been checked yet.
            for (int i = device_path_list.Count - 1; i >= 0; i--)
            {
                // 0x02000000 is passed as given to OpenDevice. The using block closes every device
                // after its check, whether it is kept or dropped.
                using (HidDevice dev = HidDevice.OpenDevice(device_path_list[i], 0x02000000u))
                {
                    if (dev.IsOpened)
                    {
                        if (!(dev.TopLevelColUsagePage == Convert.ToUInt16(Hid.UsagePage.Digitizer)
                         && (dev.TopLevelColUsage == Convert.ToUInt16(Hid.DigitizerUsage.TouchScreen)
                             || dev.TopLevelColUsage == Convert.ToUInt16(Hid.DigitizerUsage.Pen)
                         ))
                         && !(dev.TopLevelColUsagePage == 0xFF00
                                && dev.TopLevelColUsage == 0x8801
                            )
                         && !(dev.TopLevelColUsagePage == Convert.ToUInt16(Hid.UsagePage.Desktop)
                            && dev.TopLevelColUsage == Convert.ToUInt16(Hid.DesktopUsage.Mouse))
                         && !(dev.TopLevelColUsagePage == Convert.ToUInt16(Hid.UsagePage.VendorFF00)
                                && dev.TopLevelColUsage == Convert.ToUInt16(Hid.VendorFF00Usage.Bridge)
                            )
                        )
                            device_path_list.RemoveAt(i);
                    }
                    else
                    {
                        device_path_list.RemoveAt(i);
                    }
                }
            }
        }
        /// <summary>
        /// Returns the first entry whose path matches case-insensitively, or null. idx and the
        /// counter i play no part in the result.
        /// </summary>
        public HidDeviceInfo SearchDeviceByPathName(ref string path, int idx)
        {
            int i = 0;
            foreach (HidDeviceInfo hdi in device_path_list)
            {
                if (String.Compare(hdi.Path, path, true) == 0)
                    return hdi;
                i++;
            }
            return null;
        }
        /// <summary>
        /// Returns the index of the first entry whose path matches case-insensitively, or -1 when
        /// there is none. The ref on path is never written.
        /// </summary>
        public int SearchDeviceByPathName(ref string path)
        {
            int i = 0;
            foreach (HidDeviceInfo hdi in device_path_list)
            {
                if (String.Compare(hdi.Path, path, true) == 0)
                    return i;
                i++;
            }
            return -1;
        }
        /// <summary>
        /// Adds the device only when its path is not already listed, so repeated arrival events do
        /// not create duplicates. An existing entry is returned unchanged. Returns null when the
        /// device cannot be found or enumeration throws, and nothing is added in that case.
        /// </summary>
        public HidDeviceInfo AddDeviceInfo(ref string path, string targetPath)
        {
            HidDeviceInfo hdi = SearchDeviceByPathName(ref path, 0);
            if (hdi == null)
            {
                try
                {
                    hdi = GetDeviceNodeHandleByDeviceInterfacePath(Hid.guid, path, targetPath);
                }
                catch
                {
                    return null;
                }
                device_path_list.Add(hdi);
                return hdi;
            }
            return hdi;
        }
        /// <summary>
        /// Removes only the first case-insensitive match. Returns true when an entry was removed.
        /// </summary>
        public bool RemoveDeviceInfo(ref string path)
        {
            int pos = SearchDeviceByPathName(ref path);
            if (pos >= 0)
            {
                device_path_list.RemoveAt(pos);
            }
            return pos >= 0;
        }
    }
    #endregion
}
