using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Drawing.WindowsUsb;

namespace Drawing.Win32Api
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RAWINPUTHEADER
    {
        public uint Type;
        public uint Size;
        public IntPtr Device;
        public IntPtr wParam;
    }

    /// <summary>
    /// Size is the byte length of one HID report and Count the number of reports that follow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RAWHID
    {
        public int Size;
        public int Count;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RAWINPUTDATA
    {
        public RAWHID Hid;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RAWINPUT
    {
        public RAWINPUTHEADER Header;
        public RAWINPUTDATA Data;
    }

    /// <summary>
    /// The HID input carried by one WM_INPUT message: the sending interface's path, the header and
    /// HID sizes, and all report bytes back to back.
    /// </summary>
    public class RawInputInfo
    {
        private const uint RID_INPUT = 0x10000003;
        private const uint RIDI_DEVICENAME = 0x20000007;
        private const uint RIM_TYPEHID = 2;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetRawInputData(IntPtr hRawInput, uint uiCommand, IntPtr pData, ref uint pcbSize, uint cbSizeHeader);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint GetRawInputDeviceInfo(IntPtr hDevice, uint uiCommand, StringBuilder pData, ref uint pcbSize);

        public string DevicePathName { get; private set; }
        public RAWINPUT RawInputData { get; private set; }
        public byte[] RawInputReport { get; private set; }

        /// <summary>
        /// Null for a message that carries no HID input or whose data cannot be read.
        /// </summary>
        public static RawInputInfo FromMessage(ref Message m)
        {
            uint headerSize = (uint)Marshal.SizeOf(typeof(RAWINPUTHEADER));
            uint size = 0;
            if (GetRawInputData(m.LParam, RID_INPUT, IntPtr.Zero, ref size, headerSize) != 0 || size == 0)
                return null;

            RawInputInfo info = new RawInputInfo();
            using (InteropHelper.AutoIntPtr buffer = new InteropHelper.AutoIntPtr((int)size))
            {
                if (GetRawInputData(m.LParam, RID_INPUT, (IntPtr)buffer, ref size, headerSize) != size)
                    return null;
                info.RawInputData = (RAWINPUT)Marshal.PtrToStructure((IntPtr)buffer, typeof(RAWINPUT));
                if (info.RawInputData.Header.Type != RIM_TYPEHID)
                    return null;
                info.RawInputReport = new byte[info.RawInputData.Data.Hid.Size * info.RawInputData.Data.Hid.Count];
                Marshal.Copy((IntPtr)buffer + Marshal.SizeOf(typeof(RAWINPUT)), info.RawInputReport, 0, info.RawInputReport.Length);
            }

            uint nameLength = 0;
            GetRawInputDeviceInfo(info.RawInputData.Header.Device, RIDI_DEVICENAME, null, ref nameLength);
            StringBuilder name = new StringBuilder((int)nameLength + 1);
            if ((int)GetRawInputDeviceInfo(info.RawInputData.Header.Device, RIDI_DEVICENAME, name, ref nameLength) < 0)
                return null;
            info.DevicePathName = name.ToString();
            return info;
        }
    }
}
