/*
 * Exercises the device layer against two HID interfaces, one touch and one pen, whose paths differ
 * only in col01/col02 and the trailing index. DeviceManager.ScanDeviceControlList fills
 * DeviceInfoList, and the entries then open as SolroviaDevice or SolroviaPenDevice.
 * ParseHidLinkCollectionNodes must run before collection nodes, limits or touch reports are used.
 * Opening the wrong kind of interface gives the class's shared NullDevice rather than null.
 * TouchInput turns a raw report into a TouchReport, and RawInputInfo reads raw input from a window
 * message.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Drawing.Device;
using Drawing.SelsaTia;
using Drawing.Win32Api;
using Drawing.WindowsUsb;
using Xunit;

namespace Drawing.Tests
{
    /// <summary>
    /// The device layer (WindowsUsb, Device) on the stand-in digitizer's two HID interfaces.
    /// </summary>
    public class HidStandInTests
    {
        public const string TouchPath = @"\\?\hid#vid_1209&pid_0d16&col01#7&1f2e3d4c&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        public const string PenPath = @"\\?\hid#vid_1209&pid_0d16&col02#7&1f2e3d4c&0&0001#{4d1e55b2-f16f-11cf-88cb-001111000030}";

        /// <summary>
        /// A new manager is scanned from scratch each time, so tests do not share entries.
        /// </summary>
        private static DeviceManager Scanned()
        {
            DeviceManager manager = new DeviceManager();
            manager.ScanDeviceControlList();
            return manager;
        }

        [Fact]
        public void ScanListsTheTouchAndPenInterfaces()
        {
            // The scan lists touch first, then pen.
            Assert.Equal(new[] { TouchPath, PenPath }, Scanned().DeviceInfoList.Select(d => d.Path));
        }

        [Fact]
        public void AddAndRemoveKeepOneEntryPerPath()
        {
            DeviceManager manager = Scanned();
            string upper = PenPath.ToUpperInvariant();
            // Paths match ignoring case: adding the upper-cased pen path returns the existing
            // entry instead of adding a second one.
            Assert.Same(manager.DeviceInfoList[1], manager.AddDeviceInfo(ref upper, null));

            Assert.True(manager.RemoveDeviceInfo(ref upper));
            // The second remove finds nothing and returns false.
            Assert.False(manager.RemoveDeviceInfo(ref upper));
            Assert.Single(manager.DeviceInfoList);

            // Re-adding makes a new entry that still matches the original lower-case path.
            HidDeviceInfo added = manager.AddDeviceInfo(ref upper, null);
            Assert.True(added.IsSamePath(PenPath));
            Assert.Equal(2, manager.DeviceInfoList.Count);

            string unknown = @"\\?\hid#vid_0000&pid_0000#0#{4d1e55b2-f16f-11cf-88cb-001111000030}";
            // A path with no known device gets no entry, and the list is left unchanged.
            Assert.Null(manager.AddDeviceInfo(ref unknown, null));
            Assert.Equal(2, manager.DeviceInfoList.Count);
        }

        [Fact]
        public void TouchDeviceParsesItsFingerCollections()
        {
            SolroviaDevice device = null;
            Assert.True(SolroviaDevice.TryOpenSolroviaDevice(Scanned().DeviceInfoList, ref device));
            Assert.Equal(TouchPath, device.PathName);
            // 0x1209 has the same digits as the vid field of TouchPath.
            Assert.Equal(0x1209, device.vid);
            Assert.True(device.ParseHidLinkCollectionNodes());
            Assert.Equal(10, device.NumMaxTouches);
            Assert.Equal(10, device.NumTouchesPerReport);
            Assert.Equal(0, device.TouchScreenColNode);
            // Ten finger collections use nodes 1 to 10; the array has one more slot, which holds
            // 0.
            Assert.Equal(new ushort[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 0 }, device.TouchLinkColNode);
            Assert.All(device.X_LogicalMax, max => Assert.Equal(32767, max));
            Assert.False(device.IsFeatureReportIdSupported(1));
            device.Close();
        }

        [Fact]
        public void WrongInterfaceKindOpensAsNullDevice()
        {
            var state = DeviceManager.DEVICE_INSTALL_STATE.Installed;
            // Each class returns its own single NullDevice, so callers compare by reference
            // instead of testing for null.
            Assert.Same(SolroviaDevice.NullDevice, SolroviaDevice.OpenDevice(new HidDeviceInfo(PenPath, state)));
            Assert.Same(SolroviaPenDevice.NullDevice, SolroviaPenDevice.OpenPenDevice(new HidDeviceInfo(TouchPath, state)));
            Assert.Same(SolroviaDevice.NullDevice, SolroviaDevice.OpenDevice(new HidDeviceInfo(@"\\?\nothing", state)));
        }

        [Fact]
        public void PenDeviceParsesItsRanges()
        {
            SolroviaPenDevice pen = null;
            // The upper-cased path still selects the pen interface.
            Assert.True(SolroviaPenDevice.TryOpenSolroviaPenDevice(Scanned().DeviceInfoList, PenPath.ToUpperInvariant(), ref pen));
            Assert.Equal(DeviceInterfaceType.Pen, pen.InterfaceType);
            Assert.True(pen.ParseHidLinkCollectionNodes());
            Assert.Equal(0, pen.PenColNode);
            Assert.Equal(1, pen.StylusColNode);
            Assert.Equal(5, pen.ButtonCaps.Length);
            Assert.False(pen.SupportTiltAngle);
            // 4095 maps to pressure 1 and 32767 maps to X 1, so both are the tops of the parsed
            // ranges.
            Assert.Equal(1f, pen.NormalizedPressure(4095));
            Assert.Equal(0.5f, pen.NormalizedX(32767) / 2);
            pen.Close();
        }

        [Fact]
        public void TouchReportCarriesTouchingAndLiftedContacts()
        {
            SolroviaDevice device = null;
            SolroviaDevice.TryOpenSolroviaDevice(Scanned().DeviceInfoList, TouchPath, ref device);
            device.ParseHidLinkCollectionNodes();
            byte[] report = new byte[64];
            // Byte 0 is the report ID. Each contact then takes six bytes: flags, ID, and X and Y
            // as little-endian 16-bit values. Byte 63 holds the contact count.
            report[0] = 1;
            // Contact 3 touching at (32767, 100), contact 5 lifted at (0, 16384).
            report[1] = 1; report[2] = 3; report[3] = 0xFF; report[4] = 0x7F; report[5] = 100;
            report[7] = 0; report[8] = 5; report[11] = 0x00; report[12] = 0x40;
            report[63] = 2;

            TouchInput.ResetParser();
            // 0xFF, 0x7F is 32767, the X logical maximum, so contact 3 normalizes to X 1. 0x00,
            // 0x40 is 16384.
            TouchReport frame = TouchInput.GetTouchReport(report, report.Length, device);

            Assert.Equal(2, frame.NumTouches);
            Assert.Equal(1u, frame.Points[0].flags);
            Assert.Equal(1f, frame.Points[0].Normalized.X);
            Assert.Equal(100, frame.FindPointById(3).Value.Y);
            // Flags 0 marks contact 5 as lifted, yet it stays in the frame with its position.
            Assert.Equal(0u, frame.FindPointById(5).Value.flags);
            Assert.Equal(16384, frame.FindPointById(5).Value.Y);
            device.Close();
        }

        [Fact]
        public void MessageWithoutRawInputGivesNoInfo()
        {
            // The lParam points to no raw input data, so FromMessage gives null.
            Message m = Message.Create(IntPtr.Zero, WinMessageCode.WM_INPUT, IntPtr.Zero, (IntPtr)424242);
            Assert.Null(RawInputInfo.FromMessage(ref m));
        }
    }
}
