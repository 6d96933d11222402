using System;

namespace Drawing.WindowsUsb
{
    /// <summary>
    /// One listed HID interface: its device path and install state.
    /// </summary>
    public class HidDeviceInfo
    {
        public string Path { get; private set; }
        public DeviceManager.DEVICE_INSTALL_STATE InstallState { get; private set; }

        /// <summary>
        /// nodeName is the device node's name where the lister has one; it is not kept.
        /// </summary>
        public HidDeviceInfo(string path, DeviceManager.DEVICE_INSTALL_STATE installState, string nodeName = null)
        {
            Path = path;
            InstallState = installState;
        }

        /// <summary>
        /// Device interface paths differ in letter case between sources, so they compare without it.
        /// </summary>
        public bool IsSamePath(string path)
        {
            return String.Compare(Path, path, true) == 0;
        }
    }
}
