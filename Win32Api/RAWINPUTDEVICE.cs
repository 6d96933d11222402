using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Drawing.Win32Api
{
    /// <summary>
    /// Defines the raw input device.
    /// Maps to native RAWINPUTDEVICE.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RAWINPUTDEVICE
    {
        /// <summary>
        /// Top level collection Usage page for the raw input device.
        /// </summary>
        public ushort usUsagePage;

        /// <summary>
        /// Top level collection Usage for the raw input device.
        /// </summary>
        public ushort usUsage;
        /// <summary>
        /// Mode flag that specifies how to interpret the information provided by usUsagePage and usUsage.
        /// </summary>
        public uint dwFlags;

        /// <summary>
        /// Handle to the target window. If NULL it follows the keyboard focus.
        /// </summary>
        public IntPtr hwndTarget;
    }
}
