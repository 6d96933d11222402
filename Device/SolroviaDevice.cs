/*
 * Wraps an HidDevice as a touch screen. The static open helpers try HID paths in turn and keep
 * only one that opens with a Touch interface type; otherwise they hand back the shared NullDevice
 * sentinel. Once a device is open, ParseHidLinkCollectionNodes reads the wrapped device's caps,
 * link collection nodes and value caps. From them it derives the touch count limits, the index of
 * the touch screen collection, the index of each page-13, usage-0x22 collection, and per-slot X
 * and Y logical ranges. The report-information properties forward to the wrapped device. The touch
 * fields keep their defaults, and the X/Y range arrays stay null, until parsing succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Drawing;
using Drawing.WindowsUsb;

namespace Drawing.Device
{
    /// <summary>
    /// Exposes the parsed HID descriptor data of an opened device; SolroviaDevice and
    /// SolroviaPenDevice satisfy it by forwarding each member to their wrapped HidDevice.
    /// </summary>
    public interface IReportInformation
    {
        IntPtr PreparsedData { get; }
        UInt16 TopLevelColUsagePage { get; }
        UInt16 TopLevelColUsage { get; }
        Hid.HIDP_LINK_COLLECTION_NODE[] LinkCollectionNodes { get; }
        Hid.HIDP_BUTTON_CAPS[] ButtonCaps { get; }
        Hid.HIDP_VALUE_CAPS[] ValueCaps { get; }
    }

    /// <summary>
    /// Adds the touch layout that SolroviaDevice.ParseHidLinkCollectionNodes computes: the touch
    /// limits and the link collection indices used to match value caps to touch slots.
    /// </summary>
    public interface ITouchReportInformation : IReportInformation
    {
        int NumMaxTouches { get; }
        int NumTouchesPerReport { get; }
        UInt16 TouchScreenColNode { get; }
        UInt16[] TouchLinkColNode { get; }      
    }

    /// <summary>
    /// Each instance owns its own HidDevice, and the static helpers build a fresh instance for
    /// every path they attempt.
    /// </summary>
    class SolroviaDevice : ITouchReportInformation
    {
        private int _numMaxTouches;
        private int _numTouchesPerReport;
        private UInt16 _touchScreenColNode;
        /// <summary>
        /// Has one entry per link collection node, but only the first _numTouchesPerReport entries
        /// hold real node indices; the rest stay 0.
        /// </summary>
        private UInt16[] _touchLinkColNode;
        private UInt16[] _x_LogicalMin;
        private UInt16[] _x_LogicalMax;
        private UInt16[] _y_LogicalMin;
        private UInt16[] _y_LogicalMax;

        protected HidDevice Device;

        #region ITouchReportInformation members
        public IntPtr PreparsedData { get { return Device.PreparsedData; } }
        public UInt16 TopLevelColUsagePage { get { return Device.TopLevelColUsagePage; } }
        public UInt16 TopLevelColUsage { get { return Device.TopLevelColUsage; } }
        public Hid.HIDP_LINK_COLLECTION_NODE[] LinkCollectionNodes { get { return Device.LinkCollectionNodes; } }
        public Hid.HIDP_BUTTON_CAPS[] ButtonCaps { get { return Device.ButtonCaps; } }
        public Hid.HIDP_VALUE_CAPS[] ValueCaps { get { return Device.ValueCaps; } }

        public int NumMaxTouches { get { return _numMaxTouches; } }
        public int NumTouchesPerReport { get { return _numTouchesPerReport; } }
        public UInt16 TouchScreenColNode { get { return _touchScreenColNode; } }
        public UInt16[] TouchLinkColNode { get { return _touchLinkColNode; } }
        public UInt16[] X_LogicalMin { get { return _x_LogicalMin; }  private set { _x_LogicalMin = value; } }
        public UInt16[] X_LogicalMax { get { return _x_LogicalMax; } private set { _x_LogicalMax = value; } }
        public UInt16[] Y_LogicalMin { get { return _y_LogicalMin; } private set { _y_LogicalMin = value; } }
        public UInt16[] Y_LogicalMax { get { return _y_LogicalMax; } private set { _y_LogicalMax = value; } }
        #endregion

        /// <summary>
        /// Failure sentinel created once by the static constructor and returned by OpenDevice on
        /// any failure; the TryOpen helpers detect failure by reference comparison with it.
        /// </summary>
        public static SolroviaDevice NullDevice {get; private set;}

        static SolroviaDevice()
        {
            NullDevice = new SolroviaDevice();
        }

        public string device_id = "";
        public bool device_id_for_file = false;
        public SolroviaDevice()
        {
            Device = new HidDevice();
        }

        public bool IsOpened { get { return Device.IsOpened; } }

        public virtual int vid { get { return Device.vid; } }
        public virtual int pid { get { return Device.pid; } }
        public virtual string PathName { get { return Device.PathName; } }

        public UInt16  BytesPerTouch{get;set;}

        /// <summary>
        /// Returns the wrapped device's open result without checking the interface type; OpenDevice
        /// adds that check.
        /// </summary>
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
        
        /// <summary>
        /// The default access differs from Open's default; a device that opens but is not a Touch
        /// interface is closed before NullDevice is returned.
        /// </summary>
        public static SolroviaDevice OpenDevice(HidDeviceInfo dev_path, UInt32 access = 0x02000000)
        {
            SolroviaDevice device = new SolroviaDevice();
            if (device.Open(dev_path, access))
            {
                // A device that opens but reports any other interface type is rejected, so a
                // caller scanning a list moves on to the next path.
                if (device.Device.InterfaceType == DeviceInterfaceType.Touch)
                    return device;
                device.Close();
            }

            return NullDevice;
        }

        public void Close()
        {
            Device.Close();
        }

        /// <summary>
        /// Tries paths in list order and stops at the first whose OpenDevice result reports
        /// IsOpened. A failed path leaves device set to NullDevice, so the result is true only
        /// after a success. With an empty list the loop never runs, and the result depends on the
        /// device value the caller passed in.
        /// </summary>
        public static bool TryOpenSolroviaDevice(List<HidDeviceInfo> device_path_list, ref SolroviaDevice device)
        {
            foreach (var path in device_path_list)
            {
                device = SolroviaDevice.OpenDevice(path);

                if (device != null && device.IsOpened)
                {
                    break;
                }
            }

            return (!(device == null || device == SolroviaDevice.NullDevice));
        }

        /// <summary>
        /// Works like the overload above, but only paths for which IsSamePath(targetPath) holds are
        /// attempted. If none match, device keeps the caller's value, as with an empty list.
        /// </summary>
        public static bool TryOpenSolroviaDevice(List<HidDeviceInfo> device_path_list, string targetPath, ref SolroviaDevice device)
        {
            foreach (var path in device_path_list)
            {
                if (path.IsSamePath(targetPath))
                {
                    device = SolroviaDevice.OpenDevice(path);

                    if (device != null && device.IsOpened)
                    {
                        break;
                    }
                }               
            }

            return (!( device == null || device == SolroviaDevice.NullDevice) );
        }

        /// <summary>
        /// Needs an opened device, because it reads Device.Caps, LinkCollectionNodes and ValueCaps.
        /// Returns false only when no touch count can be derived, and in that case the X/Y arrays
        /// are not reallocated.
        /// </summary>
        public virtual bool ParseHidLinkCollectionNodes()
        {
            // The last value cap with usage 0x54 inside a page-13, usage-0x04 link collection
            // wins. Range caps are skipped because the usage is read from NotRange.
            _numMaxTouches = 0;
            for (int i = 0; i < ValueCaps.Length; i++)
            {
                if (ValueCaps[i].LinkUsagePage == 13 && ValueCaps[i].LinkUsage == 0x04)
                {
                    if (ValueCaps[i].IsRange == 0 && ValueCaps[i].NotRange.Usage == 0x54)
                    {
                        _numMaxTouches = ValueCaps[i].LogicalMax;
                    }
                }
            }

            // Later value caps are matched by LinkCollection against these node indices, so the
            // loop index i itself is stored. Each page-13, usage-0x22 node counts once, the last
            // page-13, usage-0x04 node becomes the touch screen node, and other nodes are only
            // logged.
            _numTouchesPerReport = 0;
            for (UInt16 i = 0; i < Device.Caps.NumberLinkCollectionNodes; i++)
            {
                if (LinkCollectionNodes[i].LinkUsagePage == 13 && LinkCollectionNodes[i].LinkUsage == 0x22)
                {
                    _numTouchesPerReport++;
                }
                else if (LinkCollectionNodes[i].LinkUsagePage == 13 && LinkCollectionNodes[i].LinkUsage == 0x04)
                {
                    _touchScreenColNode = i;
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("unused link usage page = " + LinkCollectionNodes[i].LinkUsagePage.ToString("X2"));
                    System.Diagnostics.Debug.WriteLine("unused link usage = " + LinkCollectionNodes[i].LinkUsage.ToString("X2"));
                }
            }

            // Fallback example: a descriptor with no usage-0x54 cap but five usage-0x22
            // collections gives _numMaxTouches = 5. With neither, parsing fails.
            if (_numMaxTouches <= 0) _numMaxTouches = NumTouchesPerReport;

            if (_numMaxTouches <= 0)
                return false;

            // Sized to the total node count rather than the touch count, so every usage-0x22 node
            // fits. Nodes [0x04, 0x22, 0x22] yield {1, 2, 0}, with the trailing entry left 0.
            _touchLinkColNode = new UInt16[Device.Caps.NumberLinkCollectionNodes];
            int telemetry_index = 0;
            for (UInt16 j = 0; j < Device.Caps.NumberLinkCollectionNodes; j++)
            {
                if (LinkCollectionNodes[j].LinkUsagePage == 13 && LinkCollectionNodes[j].LinkUsage == 0x22)
                {
                    _touchLinkColNode[telemetry_index] = j;
                    telemetry_index++;
                }
            }

            // The larger of the two counts is used. With 2 touches per report and a maximum of 10,
            // the arrays get 10 entries. The slot index found below is always below
            // _numTouchesPerReport, so writes stay in bounds.
            int c_size_XY = _numTouchesPerReport > _numMaxTouches ? NumTouchesPerReport : NumMaxTouches;


            X_LogicalMin = new UInt16[c_size_XY];
            X_LogicalMax = new UInt16[c_size_XY];
            Y_LogicalMin = new UInt16[c_size_XY];
            Y_LogicalMax = new UInt16[c_size_XY];

            for (int i = 0; i < ValueCaps.Length; i++)
            {
                if (ValueCaps[i].LinkUsagePage == 13 && ValueCaps[i].LinkUsage == 0x22)
                {
                    // Stays 0 when the cap's LinkCollection is not found in TouchLinkColNode, so
                    // such a range is written to slot 0.
                    int index = 0;
                    if (ValueCaps[i].UsagePage == 0x01 && ValueCaps[i].NotRange.Usage == 0x30)
                    {
                        // Slot j is the cap's position among the usage-0x22 collections in node
                        // order; for example, a cap on node 2 with {1, 2, 0} lands in slot 1.
                        for (int j = 0; j < TouchLinkColNode.Length; j++)
                        {
                            if (ValueCaps[i].LinkCollection == TouchLinkColNode[j])
                            {
                                index = j;
                                break;
                            }
                        }

                        // Convert.ToUInt16 throws OverflowException if a logical bound is negative
                        // or above 65535, which ends parsing with an exception instead of a false
                        // result.
                        X_LogicalMin[index] = Convert.ToUInt16(ValueCaps[i].LogicalMin);
                        X_LogicalMax[index] = Convert.ToUInt16(ValueCaps[i].LogicalMax);
                    }
                    else if (ValueCaps[i].UsagePage == 0x01 && ValueCaps[i].NotRange.Usage == 0x31)
                    {
                        // Same slot lookup as for X, applied to page-1 caps with usage 0x31.
                        for (int j = 0; j < TouchLinkColNode.Length; j++)
                        {
                            if (ValueCaps[i].LinkCollection == TouchLinkColNode[j])
                            {
                                index = j;
                                break;
                            }
                        }

                        Y_LogicalMin[index] = Convert.ToUInt16(ValueCaps[i].LogicalMin);
                        Y_LogicalMax[index] = Convert.ToUInt16(ValueCaps[i].LogicalMax);
                    }
                }
            }
            return true;
        }
    }
}
