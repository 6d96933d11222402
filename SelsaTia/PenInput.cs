/*
 * Turns raw HID input from a pen device into PenReport objects. GetPenReports takes one raw-input
 * packet and pins its buffer. It opens the pen device from the packet's path when no device is
 * given. It then hands each fixed-size report slice to GetPenReport. GetPenReport reads button
 * usages from the stylus collection, and X, Y, pressure and optional tilt from the pen collection,
 * through the device's preparsed data. It fills a PenReport with raw values, device-normalized
 * values and a tick from a Stopwatch shared by all PenReport instances.
 */
using System;
using System.Diagnostics;
using System.Drawing;

using Drawing.WindowsUsb;
using Drawing.Win32Api;
using Drawing.Device;
using static Drawing.WindowsUsb.Hid;

namespace Drawing.SelsaTia
{
    /// <summary>
    /// Holds one parsed pen sample, with raw device values beside the values the device's normalize
    /// methods derive from them.
    /// </summary>
    public class PenReport
    {
        public Point Position;
        public PointF NormalizedPosition;
        public double NormalizedPressure;
        public int Pressure;
        public bool Tip;
        public bool InRange;
        public bool Eraser;
        public bool Invert;
        public bool Barrel;

        public int X { get { return Position.X; } }
        public int Y { get { return Position.Y; } }

        //
        // system counter timer tick
        // 
        private static Stopwatch Timer;
        /// <summary>
        /// Stopwatch ticks since the static constructor started Timer; divide by TimerFrequency for
        /// seconds. TouchReport keeps its own Stopwatch, so its ticks count from a different
        /// starting moment.
        /// </summary>
        public long SystemCounterTicks;
        public static long TimerFrequency { get { return Stopwatch.Frequency; } }

        //
        // tilt angle support
        //
        public bool SupportTilt;
        /// <summary>
        /// Degrees rounded to two decimals, computed in GetPenReport; they are filled even when
        /// SupportTilt is false, in which case the raw value 0 gives -90.
        /// </summary>
        public float TiltX;
        public float TiltY;

        static PenReport()
        {
            // create a kernel timer and start
            Timer = new Stopwatch();
            Timer.Start();
        }

        public void MarkSystemTimerTick()
        {
            SystemCounterTicks = Timer.ElapsedTicks;
        }
    }

    static class PenInput
    {
        public static void RegisterPenInput(IntPtr h)
        {
            RawInputDevice.RegisterPenInput(h);
        }

        public static void UnregisterPenInput(IntPtr h)
        {
            RawInputDevice.UnregisterPenInput(h);
        }


        //
        // pen report parser
        //
        private static PenReport GetPenReport(IntPtr input_raw_data, int report_size, SolroviaPenDevice target_device)
        {
            // The tick is taken before any parsing, so it marks when work on this report slice
            // began.
            PenReport report = new PenReport();

            // create kernel timer tick
            report.MarkSystemTimerTick();

            // build-in touch report parser
            bool tip = false;
            bool barrel = false;
            bool invert = false;
            bool eraser = false;
            bool in_range = false;

            // The usage buffer has one entry per button capability, and num_usages passes that
            // capacity to HidP_GetUsagesEx, which replaces it with the number of usages written on
            // success.
            USAGE_AND_PAGE[] usages = new USAGE_AND_PAGE[target_device.ButtonCaps.Length];
            uint num_usages = (uint)target_device.ButtonCaps.Length;
            long ret = 0;
            try
            {
                ret = HidP_GetUsagesEx(HIDP_REPORT_TYPE.Input,
                    target_device.StylusColNode,
                    usages, ref num_usages,
                    target_device.PreparsedData,
                    input_raw_data, (uint)report_size);

                if (ret == HIDP_STATUS.SUCCESS)
                {
                    // A usage listed in the report means its button is set, so each matching
                    // digitizer usage turns its flag on; usages on any other page are ignored.
                    for (int i = 0; i < usages.Length; i++)
                    {
                        if (usages[i].UsagePage == UsagePage.Digitizer)
                        {
                            switch ((DigitizerUsage)usages[i].Usage)
                            {
                                case DigitizerUsage.Tip:
                                    tip = true;
                                    break;
                                case DigitizerUsage.Barrel:
                                    barrel = true;
                                    break;
                                case DigitizerUsage.Eraser:
                                    eraser = true;
                                    break;
                                case DigitizerUsage.InRange:
                                    in_range = true;
                                    break;
                                case DigitizerUsage.Invert:
                                    invert = true;
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged; every button flag stays false and parsing
                // continues with the position values.
                Debug.WriteLine(ex.Message);
            }
            // get pen position and pressure data
            uint x = 0;
            uint y = 0;
            uint pressure = 0;

            // X and Y come from the generic desktop page and pressure from the digitizer page, all
            // in the pen collection rather than the stylus collection used for buttons; return
            // statuses are not checked, and each value starts at 0.
            HidP_GetUsageValue(HIDP_REPORT_TYPE.Input, (UInt16)UsagePage.GenericDesktopPage,
                target_device.PenColNode, (ushort)GenericDesktopUsage.X, ref x, target_device.PreparsedData,
                input_raw_data, (uint)report_size);

            HidP_GetUsageValue(HIDP_REPORT_TYPE.Input, (UInt16)UsagePage.GenericDesktopPage,
                target_device.PenColNode, (ushort)GenericDesktopUsage.Y, ref y, target_device.PreparsedData,
                input_raw_data, (uint)report_size);

            HidP_GetUsageValue(HIDP_REPORT_TYPE.Input, (UInt16)UsagePage.Digitizer,
                target_device.PenColNode, (ushort)DigitizerUsage.TipPressure, ref pressure, target_device.PreparsedData,
                input_raw_data, (uint)report_size);

            // get tilt angle
            uint tx = 0;
            uint ty = 0;
            // Tilt is read only when the device reports support; otherwise tx and ty stay 0.
            if (target_device.SupportTiltAngle)
            {
                HidP_GetUsageValue(HIDP_REPORT_TYPE.Input, UsagePage.Digitizer, target_device.PenColNode, (ushort)DigitizerUsage.XTilt, ref tx, target_device.PreparsedData, input_raw_data, (uint)report_size);
                HidP_GetUsageValue(HIDP_REPORT_TYPE.Input, UsagePage.Digitizer, target_device.PenColNode, (ushort)DigitizerUsage.YTilt, ref ty, target_device.PreparsedData, input_raw_data, (uint)report_size);
            }

            report.Position = new Point((int)x, (int)y);
            report.Tip = tip;
            report.Invert = invert;
            report.Eraser = eraser;
            report.Barrel = barrel;
            report.InRange = in_range;
            report.Pressure = (int)pressure;
            report.NormalizedPosition = new PointF(target_device.NormalizedX(report.X), target_device.NormalizedY(report.Y));
            report.NormalizedPressure = target_device.NormalizedPressure(report.Pressure);
            report.SupportTilt = target_device.SupportTiltAngle;
            // Maps the raw tilt linearly around its midpoint: tx = 9000 gives (0.5 - 0.5) * 180 =
            // 0, tx = 18000 gives 90, and tx = 0 gives -90.
            report.TiltX = (float)Math.Round(((float)tx / 18000 - 0.5f) * 180, 2);
            report.TiltY = (float)Math.Round(((float)ty / 18000 - 0.5f) * 180, 2);

            return report;
        }

        /// <summary>
        /// Returns null when the device cannot be opened or the packet holds no reports; otherwise
        /// one PenReport per report slice, in packet order. A device opened here is not kept, so
        /// each call without a device opens it again.
        /// </summary>
        public static PenReport[] GetPenReports(RawInputInfo info, SolroviaPenDevice target_device)
        {
            // report by device handle
            if (target_device == null)
            {
                var state = DeviceManager.DEVICE_INSTALL_STATE.Installed;
                var hInfo = new HidDeviceInfo(info.DevicePathName, state);
                var t = SolroviaPenDevice.OpenPenDevice(hInfo);
                if (t == null) return null;

                target_device = t;
            }

            // number of HID reports
            int num_reports = info.RawInputData.Data.Hid.Count;

            // HID report size
            int report_size = info.RawInputData.Data.Hid.Size;

            // number of available reports
            int n = 0;

            // create reports array
            PenReport[] res = new PenReport[num_reports];

            //
            // parse input report
            //
            using (var p_raw_all = new InteropHelper.AutoPinnedPtr(info.RawInputReport))
            {
                for (int i = 0; i < num_reports; i++)
                {
                    // Report i starts report_size * i bytes into the pinned buffer; with
                    // report_size 10, the third report is read from offset 20.
                    PenReport report = GetPenReport(p_raw_all + report_size * i, report_size, target_device);
                    // n counts the stored reports so the array can be trimmed to them afterwards;
                    // with none stored, the method returns null rather than an empty array.
                    if (report != null) res[n++] = report;
                }
            }
            //
            // copy to array
            //
            if (n == 0) res = null;
            else Array.Resize(ref res, n);

            return res;
        }
    }

}
