using System;
using System.Runtime.InteropServices;

namespace Drawing.WindowsUsb
{
    /// <summary>
    /// One opened HID interface with its preparsed data, capabilities, link collections and input
    /// button and value caps.
    /// </summary>
    public class HidDevice : IDisposable
    {
        private const UInt32 FILE_SHARE_READ = 0x00000001;
        private const UInt32 FILE_SHARE_WRITE = 0x00000002;
        private const UInt32 OPEN_EXISTING = 3;

        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr CreateFile(string lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode,
            IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        private IntPtr _handle = (IntPtr)DeviceManager.INVALID_HANDLE_VALUE;
        private Hid.HIDP_VALUE_CAPS[] _featureValueCaps;
        private Hid.HIDP_BUTTON_CAPS[] _featureButtonCaps;

        public bool IsOpened { get { return _handle != (IntPtr)DeviceManager.INVALID_HANDLE_VALUE; } }
        public string PathName { get; private set; }
        public IntPtr PreparsedData { get; private set; }
        public Hid.HIDP_CAPS Caps { get; private set; }
        public UInt16 TopLevelColUsagePage { get { return Caps.UsagePage; } }
        public UInt16 TopLevelColUsage { get { return Caps.Usage; } }
        public Hid.HIDP_LINK_COLLECTION_NODE[] LinkCollectionNodes { get; private set; }
        public Hid.HIDP_BUTTON_CAPS[] ButtonCaps { get; private set; }
        public Hid.HIDP_VALUE_CAPS[] ValueCaps { get; private set; }
        public int vid { get; private set; }
        public int pid { get; private set; }

        public DeviceInterfaceType InterfaceType
        {
            get
            {
                if (TopLevelColUsagePage == (UInt16)Hid.UsagePage.Digitizer && TopLevelColUsage == (UInt16)Hid.DigitizerUsage.TouchScreen)
                    return DeviceInterfaceType.Touch;
                if (TopLevelColUsagePage == (UInt16)Hid.UsagePage.Digitizer && TopLevelColUsage == (UInt16)Hid.DigitizerUsage.Pen)
                    return DeviceInterfaceType.Pen;
                if (TopLevelColUsagePage == (UInt16)Hid.UsagePage.Desktop && TopLevelColUsage == (UInt16)Hid.DesktopUsage.Mouse)
                    return DeviceInterfaceType.Mouse;
                if (TopLevelColUsagePage >= (UInt16)Hid.UsagePage.VendorFF00)
                    return DeviceInterfaceType.VendorDefined;
                return DeviceInterfaceType.Others;
            }
        }

        public static HidDevice OpenDevice(HidDeviceInfo dev_path, UInt32 access)
        {
            HidDevice device = new HidDevice();
            device.Open(dev_path, access);
            return device;
        }

        /// <summary>
        /// Opens the path and reads everything the wrappers parse; on any failure the device is
        /// left closed and false is returned.
        /// </summary>
        public bool Open(HidDeviceInfo dev_path, UInt32 access)
        {
            Close();
            _handle = CreateFile(dev_path.Path, access, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (!IsOpened) return false;
            PathName = dev_path.Path;

            IntPtr preparsed;
            Hid.HIDP_CAPS caps;
            if (!Hid.HidD_GetPreparsedData(_handle, out preparsed) || Hid.HidP_GetCaps(preparsed, out caps) != Hid.HIDP_STATUS.SUCCESS)
            {
                Close();
                return false;
            }
            PreparsedData = preparsed;
            Caps = caps;

            UInt32 numNodes = caps.NumberLinkCollectionNodes;
            Hid.HIDP_LINK_COLLECTION_NODE[] nodes = new Hid.HIDP_LINK_COLLECTION_NODE[numNodes];
            UInt16 numButtons = caps.NumberInputButtonCaps;
            Hid.HIDP_BUTTON_CAPS[] buttons = new Hid.HIDP_BUTTON_CAPS[numButtons];
            UInt16 numValues = caps.NumberInputValueCaps;
            Hid.HIDP_VALUE_CAPS[] values = new Hid.HIDP_VALUE_CAPS[numValues];
            UInt16 numFeatureButtons = caps.NumberFeatureButtonCaps;
            _featureButtonCaps = new Hid.HIDP_BUTTON_CAPS[numFeatureButtons];
            UInt16 numFeatureValues = caps.NumberFeatureValueCaps;
            _featureValueCaps = new Hid.HIDP_VALUE_CAPS[numFeatureValues];
            if ((numNodes > 0 && Hid.HidP_GetLinkCollectionNodes(nodes, ref numNodes, preparsed) != Hid.HIDP_STATUS.SUCCESS)
                || (numButtons > 0 && Hid.HidP_GetButtonCaps(Hid.HIDP_REPORT_TYPE.Input, buttons, ref numButtons, preparsed) != Hid.HIDP_STATUS.SUCCESS)
                || (numValues > 0 && Hid.HidP_GetValueCaps(Hid.HIDP_REPORT_TYPE.Input, values, ref numValues, preparsed) != Hid.HIDP_STATUS.SUCCESS)
                || (numFeatureButtons > 0 && Hid.HidP_GetButtonCaps(Hid.HIDP_REPORT_TYPE.Feature, _featureButtonCaps, ref numFeatureButtons, preparsed) != Hid.HIDP_STATUS.SUCCESS)
                || (numFeatureValues > 0 && Hid.HidP_GetValueCaps(Hid.HIDP_REPORT_TYPE.Feature, _featureValueCaps, ref numFeatureValues, preparsed) != Hid.HIDP_STATUS.SUCCESS))
            {
                Close();
                return false;
            }
            LinkCollectionNodes = nodes;
            ButtonCaps = buttons;
            ValueCaps = values;

            Hid.HIDD_ATTRIBUTES attributes = new Hid.HIDD_ATTRIBUTES();
            attributes.Size = Marshal.SizeOf(attributes);
            if (Hid.HidD_GetAttributes(_handle, ref attributes))
            {
                vid = attributes.VendorID;
                pid = attributes.ProductID;
            }
            return true;
        }

        /// <summary>
        /// True when a feature button or value of the device is reported under this report ID.
        /// </summary>
        public bool IsFeatureReportIdSupported(byte id)
        {
            if (!IsOpened) return false;
            foreach (var cap in _featureButtonCaps)
                if (cap.ReportID == id) return true;
            foreach (var cap in _featureValueCaps)
                if (cap.ReportID == id) return true;
            return false;
        }

        public void Close()
        {
            if (PreparsedData != IntPtr.Zero) Hid.HidD_FreePreparsedData(PreparsedData);
            PreparsedData = IntPtr.Zero;
            if (IsOpened) CloseHandle(_handle);
            _handle = (IntPtr)DeviceManager.INVALID_HANDLE_VALUE;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
