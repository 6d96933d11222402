/*
 * Parses raw HID touchscreen input into TouchReport objects that hold the position of each
 * contact. GetTouchReports checks that the packet belongs to the given device, or opens one from
 * the packet path. It then passes each fixed-size report to GetTouchReport. GetTouchReport reads
 * the scan time and contact count, then the tip state, X, Y and contact id from each contact link
 * collection. When a frame's contacts are spread over several reports, the static UnfinishedReport
 * carries the first part between calls until a zero-count report is merged into it. ResetParser
 * drops any pending part, and this state is shared across all calls and devices.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using Drawing.WindowsUsb;
using Drawing.Win32Api;
using Drawing.Device;
using static Drawing.WindowsUsb.Hid;


namespace Drawing.SelsaTia
{
    /// <summary>
    /// One contact, holding raw logical coordinates, tip status in flags (1 when the tip usage was
    /// set, else 0) and the logical range used to normalize them.
    /// </summary>
    public struct TouchPoint
    {
        public int id;
        public int x;
        public int y;
        public uint flags;
        public uint x_scale;
        public uint y_scale;
        public System.Drawing.Point Logical;
        public System.Drawing.PointF Normalized;
        public int X { get { return Logical.X; } }
        public int Y { get { return Logical.Y; } }
        public TouchPoint(int _id, int _x, int _y, uint _flags, uint _x_scale, uint _y_scale)
        {
            this.id = _id;
            this.x = _x;
            this.y = _y;
            this.flags = _flags;
            this.x_scale = _x_scale;
            this.y_scale = _y_scale;
            Logical = new System.Drawing.Point(_x, _y);
            // Divides by the range in floating point, so x 2048 with x_scale 4096 gives 0.5; a
            // scale of 0 yields infinity or NaN rather than an exception.
            Normalized = new System.Drawing.PointF((float)_x / _x_scale, (float)_y / _y_scale);
        }
    };

    /// <summary>
    /// One touch frame. NumTouches is the contact count the device announced, which can exceed the
    /// number of filled slots in Points; slots never written keep id 0, which Merge treats as
    /// empty.
    /// </summary>
    public class TouchReport
    {
        public int NumTouches { get; private set; }
        public TouchPoint[] Points;
        public ushort ScanTime;

        public int MaxPoints { get { return Points.Length; } }

        //
        // system counter timer tick
        // 
        private static Stopwatch Timer;
        /// <summary>
        /// Stopwatch ticks since this class's static constructor ran, counted separately from
        /// PenReport's; divide by TimerFrequency for seconds.
        /// </summary>
        public long SystemCounterTicks;
        public static long TimerFrequency { get { return Stopwatch.Frequency; } }

        static TouchReport()
        {
            // create a kernel timer and start
            Timer = new Stopwatch();
            Timer.Start();
        }

        /// <summary>
        /// Points is sized to max_touches up front, and every slot starts as a default TouchPoint
        /// with id 0.
        /// </summary>
        public TouchReport(int num_touches, int max_touches = 10)
        {
            this.NumTouches = num_touches;
            this.Points = new TouchPoint[max_touches];
        }

        public void MarkSystemTimerTick()
        {
            SystemCounterTicks = Timer.ElapsedTicks;
        }

        /// <summary>
        /// Returns the first slot whose id matches; since unused slots have id 0, looking up 0
        /// returns an empty slot whenever one exists.
        /// </summary>
        public TouchPoint? FindPointById(int id)
        {
            for (int i = 0; i < Points.Length; i++)
            {
                if (Points[i].id == id) return Points[i];
            }
            return null;
        }

        /// <summary>
        /// Appends the other report's points with non-zero ids after this report's first slot with
        /// id 0, and drops any that do not fit. With 10 slots holding ids 3 and 5 in slots 0 and 1,
        /// merging ids 7, 0, 9 writes 7 to slot 2 and 9 to slot 3. NumTouches is not changed.
        /// </summary>
        public void Merge(TouchReport report)
        {
            int i;
            for (i = 0; i < Points.Length; i++)
            {
                if (Points[i].id == 0) break;        // unused slot found
            }
            for (int j = 0; j < report.Points.Length && i < Points.Length; j++)
            {
                if (report.Points[j].id != 0)
                {
                    Points[i++] = report.Points[j];
                }
            }
        }
    }


    internal static class TouchInput
    {
        /// <summary>
        /// Holds the first part of a frame whose contact count exceeded one report; only
        /// GetTouchReport and ResetParser set or clear it.
        /// </summary>
        static TouchReport UnfinishedReport = null;

        public static void RegisterTouchInput(IntPtr h)
        {
            RawInputDevice.RegisterTouchInput(h);
        }

        public static void UnregisterTouchInput(IntPtr h)
        {
            RawInputDevice.UnregisterTouchInput(h);
        }

        public static void ResetParser()
        {
            UnfinishedReport = null;
        }

        //
        // main touch report parser
        //
        public static TouchReport GetTouchReport(byte[] input_raw_data, int report_size, SolroviaDevice target_device)
        {
            // Scan time and contact count are read once per report from the touchscreen
            // collection; statuses are not checked, and both values start at 0.
            uint scantime = 0;
            uint num_touches = 0;

            HidP_GetUsageValue(HIDP_REPORT_TYPE.Input,
                    UsagePage.Digitizer, target_device.TouchScreenColNode, (ushort)DigitizerUsage.ScanTime,
                    ref scantime,
                    target_device.PreparsedData, input_raw_data, (uint)report_size);

            HidP_GetUsageValue(HIDP_REPORT_TYPE.Input,
                    UsagePage.Digitizer, target_device.TouchScreenColNode, (ushort)DigitizerUsage.ContactCount,
                    ref num_touches,
                    target_device.PreparsedData, input_raw_data, (uint)report_size);

            TouchReport report = new TouchReport((int)num_touches, target_device.NumMaxTouches);

            // create kernel timer tick
            report.MarkSystemTimerTick();

            report.ScanTime = (ushort)scantime;
            // Each contact link collection fills the slot with the same index, so in a single
            // report the slots from NumTouchesPerReport upward stay empty.
            for (int i = 0; i < target_device.NumTouchesPerReport; i++)
            {
                // Room for the contact's other set buttons (in range, confidence) beside the tip.
                ushort[] usages = new ushort[8];
                UInt32 num_usages = (UInt32)usages.Length;
                // Status = Tip Switch (0x42)
                uint status = 0;
                // On success num_usages is cut down to the number of set buttons, so IndexOf
                // searches only those entries; a failed call leaves status at 0.
                if (HidP_GetUsages(HIDP_REPORT_TYPE.Input,
                    UsagePage.Digitizer, target_device.TouchLinkColNode[i],
                    usages, ref num_usages,
                    target_device.PreparsedData,
                    input_raw_data, (uint)report_size) == HIDP_STATUS.SUCCESS)
                {
                    if (Array.IndexOf(usages, (ushort)DigitizerUsage.Tip, 0, (int)num_usages) >= 0)
                    {
                        status = 1;
                    }
                }

                uint x = 0;
                uint y = 0;
                uint id = 0;
                HidP_GetUsageValue(HIDP_REPORT_TYPE.Input,
                    UsagePage.GenericDesktopPage, target_device.TouchLinkColNode[i], (ushort)GenericDesktopUsage.X,
                    ref x,
                    target_device.PreparsedData, input_raw_data, (uint)report_size);

                HidP_GetUsageValue(HIDP_REPORT_TYPE.Input,
                    UsagePage.GenericDesktopPage, target_device.TouchLinkColNode[i], (ushort)GenericDesktopUsage.Y,
                    ref y,
                    target_device.PreparsedData, input_raw_data, (uint)report_size);

                HidP_GetUsageValue(HIDP_REPORT_TYPE.Input,
                    (UInt16)UsagePage.Digitizer, target_device.TouchLinkColNode[i], (UInt16)DigitizerUsage.ContactIdentifier,
                    ref id,
                    target_device.PreparsedData, input_raw_data, (uint)report_size);

                // The normalizing range is taken per link collection; Convert.ToUInt16 throws
                // OverflowException if max minus min falls outside 0 to 65535.
                uint x_scale = Convert.ToUInt16(target_device.X_LogicalMax[i]-target_device.X_LogicalMin[i]);
                uint y_scale = Convert.ToUInt16(target_device.Y_LogicalMax[i]-target_device.Y_LogicalMin[i]);
                report.Points[i] = new TouchPoint((int)id, (int)x, (int)y, status, x_scale, y_scale);
            }

            // all touches are parsed already
            if (target_device.NumTouchesPerReport >= target_device.NumMaxTouches)
            {
                // When one report can carry every contact the device supports, no frame spans
                // several reports, so any pending part is discarded and this report is complete.
                UnfinishedReport = null;
                return report;   // done
            }

            // if num_touches > max touches, unexpected event
            if (report.NumTouches > target_device.NumTouchesPerReport)
            {
                // The report announces more contacts than it can carry, so it is kept as the
                // frame's first part and null is returned until the rest arrives. With 5 links per
                // report and a count of 7, this report is stored.
                UnfinishedReport = report;
                return null;
            }
            // finished because this is expected the last touch report
            // this is the case device sends a touch event with zero
            // (if NumTouches == 0 && UnfinishedReport == null)
            if (report.NumTouches == 0 && UnfinishedReport != null)
            {
                // The follow-up report announces 0 contacts; its non-empty slots are appended
                // after the stored ones, and the stored report, with its original count, becomes
                // the result.
                UnfinishedReport.Merge(report);     // merge last report
                report = UnfinishedReport;
            }

            // Any other case is a complete frame by itself, so a pending part is dropped; a
            // zero-count report with nothing pending is returned as is.
            UnfinishedReport = null;
            return report;
        }
        /// <summary>
        /// Returns null for a packet from another device path (compared ignoring case), for a
        /// device that cannot be opened, or for an empty packet. Otherwise the array has one entry
        /// per report, and an entry is null where GetTouchReport is still waiting for the rest of a
        /// frame.
        /// </summary>
        public static TouchReport[] GetTouchReports(RawInputInfo info, SolroviaDevice target_device)
        {
            int max_num_reports = 10;

            // if no device type specified, open the device
            if (target_device != null)
            {
                max_num_reports = target_device.NumMaxTouches;
                if (string.Compare(target_device.PathName, info.DevicePathName, true) != 0)
                    return null;     // not for me?
            }
            else
            {
                var state = DeviceManager.DEVICE_INSTALL_STATE.Installed;
                var hInfo = new HidDeviceInfo(info.DevicePathName, state);
                // A device opened here is not kept, so each call without a device opens it again.
                var t = SolroviaDevice.OpenDevice(hInfo);
                if (t == null) return null;

                target_device = t;
            }
            // number of HID reports
            int num_reports = info.RawInputData.Data.Hid.Count;

            // HID report size
            int report_size = info.RawInputData.Data.Hid.Size;
            if (num_reports == 0 || report_size == 0) return null;

            // parse input report
            TouchReport[] res = new TouchReport[num_reports];
            // The first report is parsed in place, since the HID calls read report_size bytes from
            // the start of the buffer; later reports are first copied one at a time into a reused
            // buffer.
            res[0] = GetTouchReport(info.RawInputReport, report_size, target_device);

            if (num_reports > 1)
            {
                byte[] p_raw_single = new byte[report_size];
                for (int i = 1; i < num_reports; i++)
                {
                    // Report i starts at report_size * i, so with report_size 64 report 2 is
                    // copied from offset 128. Reusing the buffer works because GetTouchReport
                    // copies every value out before it returns.
                    Buffer.BlockCopy(info.RawInputReport, (int)report_size * i, p_raw_single, 0, (int)report_size);
                    res[i] = GetTouchReport(p_raw_single, report_size, target_device);
                }
            }

            // return parsed report
            return res;

        }
    }


}
