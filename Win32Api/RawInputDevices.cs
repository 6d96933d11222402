using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Drawing.WindowsUsb;

namespace Drawing.Win32Api
{
    /// <summary>
    /// Registers a window for the digitizer's touch-screen or pen raw input, so that WM_INPUT
    /// reaches it even when it has no focus.
    /// </summary>
    public static class RawInputDevice
    {
        private const uint RIDEV_REMOVE = 0x00000001;
        private const uint RIDEV_INPUTSINK = 0x00000100;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterRawInputDevices([In] RAWINPUTDEVICE[] pRawInputDevices, uint uiNumDevices, uint cbSize);

        public static void RegisterTouchInput(IntPtr hwnd)
        {
            Register(Hid.DigitizerUsage.TouchScreen, RIDEV_INPUTSINK, hwnd);
        }

        public static void UnregisterTouchInput(IntPtr hwnd)
        {
            Register(Hid.DigitizerUsage.TouchScreen, RIDEV_REMOVE, IntPtr.Zero);
        }

        public static void RegisterPenInput(IntPtr hwnd)
        {
            Register(Hid.DigitizerUsage.Pen, RIDEV_INPUTSINK, hwnd);
        }

        public static void UnregisterPenInput(IntPtr hwnd)
        {
            Register(Hid.DigitizerUsage.Pen, RIDEV_REMOVE, IntPtr.Zero);
        }

        /// <summary>
        /// A removal must name no window.
        /// </summary>
        private static void Register(Hid.DigitizerUsage usage, uint flags, IntPtr hwnd)
        {
            RAWINPUTDEVICE[] devices = new RAWINPUTDEVICE[1];
            devices[0].usUsagePage = (ushort)Hid.UsagePage.Digitizer;
            devices[0].usUsage = (ushort)usage;
            devices[0].dwFlags = flags;
            devices[0].hwndTarget = hwnd;
            if (!RegisterRawInputDevices(devices, 1, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE))))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }
}
