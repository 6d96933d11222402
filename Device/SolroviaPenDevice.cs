/*
 * Wraps an HidDevice as a pen digitizer. OpenPenDevice and the TryOpen helpers accept a path only
 * when it opens with a Pen interface type, and return the shared NullDevice sentinel otherwise.
 * After opening, ParseHidLinkCollectionNodes scans the wrapped device's link collection nodes and
 * value caps. It records the pen and stylus collection indices, the pressure range, whether both
 * tilt usages are present, and the overall X and Y ranges. Those ranges feed the Normalized
 * methods, which fall back to built-in defaults until parsing runs.
 */
using System;
using System.Collections.Generic;
using Drawing;
using Drawing.WindowsUsb;

namespace Drawing.Device
{
    /// <summary>
    /// Adds the two collection indices that SolroviaPenDevice.ParseHidLinkCollectionNodes locates.
    /// </summary>
    public interface IPenReportInformation : IReportInformation
    {
        UInt16 PenColNode { get; }
        UInt16 StylusColNode { get; }
    }

    /// <summary>
    /// Mirrors SolroviaDevice's open and forwarding logic, but filters on the Pen interface type
    /// and keeps a single X/Y range instead of per-slot ranges.
    /// </summary>
    class SolroviaPenDevice : IPenReportInformation
    {
        protected HidDevice Device;

        #region IPenReportInformation members
        public IntPtr PreparsedData { get { return Device.PreparsedData; } }
        public UInt16 TopLevelColUsagePage { get { return Device.TopLevelColUsagePage; } }
        public UInt16 TopLevelColUsage { get { return Device.TopLevelColUsage; } }
        public Hid.HIDP_LINK_COLLECTION_NODE[] LinkCollectionNodes { get { return Device.LinkCollectionNodes; } }
        public Hid.HIDP_BUTTON_CAPS[] ButtonCaps { get { return Device.ButtonCaps; } }
        public Hid.HIDP_VALUE_CAPS[] ValueCaps { get { return Device.ValueCaps; } }
        private Hid.HIDP_CAPS _caps;
        private UInt16 _penColNode;
        private UInt16 _stylusColNode;
        private UInt16[] _x_LogicalMin;
        private UInt16[] _x_LogicalMax;
        private UInt16[] _y_LogicalMin;
        private UInt16[] _y_LogicalMax;

        public Hid.HIDP_CAPS Caps { get { return _caps; } }

        public UInt16 PenColNode { get { return _penColNode; } }
        public UInt16 StylusColNode { get { return _stylusColNode; } }
        public UInt16 Pressure_LogicalMin { get; private set; }
        public UInt16 Pressure_LogicalMax { get; private set; }
        #endregion

        /// <summary>
        /// Shared failure sentinel, returned by OpenPenDevice and checked by reference in the
        /// TryOpen helpers.
        /// </summary>
        public static SolroviaPenDevice NullDevice { get; private set; }

        public bool IsOpened { get { return Device.IsOpened; } }

        public bool SupportTiltAngle { get; private set; }

        public UInt16[] X_LogicalMin { get { return _x_LogicalMin; } private set { _x_LogicalMin = value; } }
        public UInt16[] X_LogicalMax { get { return _x_LogicalMax; } private set { _x_LogicalMax = value; } }
        public UInt16[] Y_LogicalMin { get { return _y_LogicalMin; } private set { _y_LogicalMin = value; } }
        public UInt16[] Y_LogicalMax { get { return _y_LogicalMax; } private set { _y_LogicalMax = value; } }

        static SolroviaPenDevice()
        {
            NullDevice = new SolroviaPenDevice();
        }

        /// <summary>
        /// Defaults used by the Normalized methods before ParseHidLinkCollectionNodes runs. Parsing
        /// always replaces the X/Y pairs, but replaces the pressure pair only if a pressure cap
        /// exists.
        /// </summary>
        int LogicalMinPressure = 0;
        int LogicalMaxPressure = 4095;
        int LogicalMaxX = 32767;
        int LogicalMinX = 0;
        int LogicalMaxY = 32767;
        int LogicalMinY = 0;

        public SolroviaPenDevice()
        {
            Device = new HidDevice();
        }

        protected bool Open(HidDeviceInfo dev_path, UInt32 access = Hid.GENERIC_READ | Hid.GENERIC_WRITE)
        {
            return Device.Open(dev_path, access);
        }

        public DeviceInterfaceType InterfaceType
        {
            get
            {
                return Device.InterfaceType;
            }
        }

        public bool IsFeatureReportIdSupported(byte id)
        {
            return Device.IsFeatureReportIdSupported(id);
        }
        
        public void Close()
        {
            Device.Close();
        }

        /// <summary>
        /// Stops at the first path whose result reports IsOpened. A failed path leaves device as
        /// NullDevice and the result false. An empty list leaves device as the caller passed it.
        /// </summary>
        public static bool TryOpenSolroviaPenDevice(List<HidDeviceInfo> device_path_list, ref SolroviaPenDevice device)
        {
            foreach (var path in device_path_list)
            {
                device = SolroviaPenDevice.OpenPenDevice(path);

                if (device != null && device.IsOpened)
                {
                    break;
                }
            }

            return (!(device == null || device == SolroviaPenDevice.NullDevice ));
        }

        /// <summary>
        /// Only paths matching targetPath through IsSamePath are attempted; with no match, device
        /// is left unchanged.
        /// </summary>
        public static bool TryOpenSolroviaPenDevice(List<HidDeviceInfo> device_path_list, string targetPath ,ref SolroviaPenDevice device)
        {
            foreach (var path in device_path_list)
            {
                if (path.IsSamePath(targetPath))
                {
                    device = SolroviaPenDevice.OpenPenDevice(path);

                    if (device != null && device.IsOpened)
                    {
                        break;
                    }
                }
            }

            return (!(device == null || device == SolroviaPenDevice.NullDevice ));
        }

        /// <summary>
        /// The default access differs from Open's default. A device that opens with a non-Pen
        /// interface type is closed before NullDevice is returned.
        /// </summary>
        public static SolroviaPenDevice OpenPenDevice(HidDeviceInfo dev_path, UInt32 access = 0x02000000)
        {
            SolroviaPenDevice device = new SolroviaPenDevice();
            if (device.Open(dev_path, access))
            {
                if (device.Device.InterfaceType == DeviceInterfaceType.Pen)
                    return device;

                device.Close();
            }

            return NullDevice;
        }

        /// <summary>
        /// Maps p linearly so the logical minimum gives 0 and the maximum gives 1, without
        /// clamping. With the defaults 0..4095, p = 4095 gives 1.0 and p = 2048 about 0.5. Values
        /// outside the range give results below 0 or above 1.
        /// </summary>
        public float NormalizedPressure(int p)
        {
            return (float)(((float)(p - LogicalMinPressure)) / ((float)(LogicalMaxPressure - LogicalMinPressure)));
        }

        /// <summary>
        /// Applies the same mapping to X; with the default range 0..32767, x = 16384 gives about
        /// 0.50002.
        /// </summary>
        public float NormalizedX(int x)
        {
            return (float)(((float)(x - LogicalMinX)) / ((float)(LogicalMaxX - LogicalMinX)));
        }

        public float NormalizedY(int y)
        {
            return (float)(((float)(y - LogicalMinY)) / ((float)(LogicalMaxY - LogicalMinY)));
        }

        /// <summary>
        /// Requires an opened device and always returns true. Each recorded index or pressure range
        /// comes from the last matching node or cap, while X and Y take the widest span.
        /// </summary>
        public bool ParseHidLinkCollectionNodes()
        {
            // The last page-13 node with usage 0x02 becomes the pen node and the last with usage
            // 0x20 the stylus node; other nodes are only logged.
            for (UInt16 i = 0; i < Device.Caps.NumberLinkCollectionNodes; i++)
            {
                if (LinkCollectionNodes[i].LinkUsagePage == 13 && LinkCollectionNodes[i].LinkUsage == 0x02)
                {
                    _penColNode = i;
                }
                else if (LinkCollectionNodes[i].LinkUsagePage == 13 && LinkCollectionNodes[i].LinkUsage == 0x20)
                {
                    _stylusColNode = i;
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("unused link usage page = " + LinkCollectionNodes[i].LinkUsagePage.ToString("X2"));
                    System.Diagnostics.Debug.WriteLine("unused link usage = " + LinkCollectionNodes[i].LinkUsage.ToString("X2"));
                }
            }

            bool hasTiltX = false;
            bool hasTiltY = false;

            foreach (var a in ValueCaps)
            {
                var value = a;
                // Pressure comes from page-13 caps with usage 0x30; if none exists, the defaults
                // 0..4095 remain.
                if (value.UsagePage == 13 && value.NotRange.Usage == 0x30)
                {
                    LogicalMinPressure = value.LogicalMin;
                    LogicalMaxPressure = value.LogicalMax;
                }

                if(value.UsagePage == 13 && value.NotRange.Usage == 0x3D)
                {
                    hasTiltX = true;
                }

                if (value.UsagePage == 13 && value.NotRange.Usage == 0x3E)
                {
                    hasTiltY = true;
                }
            }

            // Both tilt usages, 0x3D and 0x3E, must be present; either one alone leaves
            // SupportTiltAngle false.
            SupportTiltAngle = hasTiltX & hasTiltY;
            // Starts from an inverted range, so the first page-1 cap with usage 0x30 or 0x31 sets
            // both bounds and later caps only widen them.
            LogicalMaxX = int.MinValue;
            LogicalMinX = int.MaxValue;
            LogicalMaxY = int.MinValue;
            LogicalMinY = int.MaxValue;

            for (int i = 0; i < ValueCaps.Length; i++)
            {

                // Caps from every collection count, so the result is the union of their spans; for
                // example, X caps of 0..4095 and 100..32767 give 0..32767.
                if (ValueCaps[i].UsagePage == 1)
                {
                    if (ValueCaps[i].NotRange.Usage == 0x30)
                    {
                        if(LogicalMaxX < ValueCaps[i].LogicalMax)
                            LogicalMaxX = ValueCaps[i].LogicalMax;
                        if (LogicalMinX > ValueCaps[i].LogicalMin)
                            LogicalMinX = ValueCaps[i].LogicalMin;
                    }
                    else if (ValueCaps[i].NotRange.Usage == 0x31)
                    {
                        if (LogicalMaxY < ValueCaps[i].LogicalMax)
                            LogicalMaxY = ValueCaps[i].LogicalMax;
                        if (LogicalMinY > ValueCaps[i].LogicalMin)
                            LogicalMinY = ValueCaps[i].LogicalMin;
                    }
                }
            }

            return true;
        }
    }
}
