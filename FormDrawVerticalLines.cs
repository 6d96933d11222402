/*
 * Runs a timed test in which fingers trace six vertical paths on a borderless, maximized form.
 * Load scales the sizes from touch-panel units to pixels, builds the layout and starts the
 * countdown. WndProc parses raw WM_INPUT messages into touch reports. DrawLine draws each contact
 * from its position in the previous report, and a report with every slot lifted triggers
 * JudgeResult. A failed judgement uses up a chance and starts a new attempt. The test ends on all
 * bars completed, on chances or time running out, or on exit, leaving the outcome in RetMsg.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Drawing.WindowsUsb;
using Drawing.Device;
using Drawing.SelsaTia;
using Microsoft.Ink;

namespace Drawing
{
    public partial class FormDrawVerticalLines : Form
    {
        private const int TARGET_TEST_FINGERS = 6;
        /// <summary>
        /// WndProc swallows this message before it reaches the base form.
        /// </summary>
        private const int WM_UPDATEUISTATE = 0x0128;
        public int Fingers = 6;
        /// <summary>
        /// Outcome read after the form closes; if it is still empty at close, it becomes "FAIL
        /// (User Canceled)".
        /// </summary>
        public string RetMsg = "";

        /// <summary>
        /// Sizes are in touch-panel units and are scaled in Load by Width/TpWidth or
        /// Height/TpHeight. TimeLimit is in seconds, and FailLimit is the number of failed attempts
        /// allowed.
        /// </summary>
        public int FingerIntervalW;
        public int MiddleSpaceW;
        public int PathW;
        public int PathH;
        public int StartEndAreaH;
        public int TpWidth;
        public int TpHeight;
        public int TimeLimit;
        public int FailLimit;
        public float PointSize;

        private readonly Stopwatch TimeStart = new Stopwatch();
        private readonly Color[] ColorId = { Color.Blue, Color.Lime, Color.Cyan, Color.Black, Color.White };

        private readonly DeviceManager device_manager = new DeviceManager();
        /// <summary>
        /// Stays null when no device opens, and WndProc passes it on to GetTouchReports as it is.
        /// </summary>
        private SolroviaDevice _device = null;

        private Graphics _ThisGraphics = null;
        private int _x0;
        private int _x1;
        private int _x2;
        private int _x3;
        private int _x4;
        private int _x5;
        private int _x6;
        private int _x7;
        private int _x8;
        private int _x9;
        private int _x10;
        private int _x11;
        private int _y0;
        private int _y1;
        private int _y2;
        private int _y3;
        private Rectangle Area0;
        private Rectangle Area1;
        private Rectangle Area2;
        private Rectangle Area3;
        private Rectangle Area4;
        private Rectangle Area5;
        private Rectangle Area6;
        private Rectangle Area7;
        private Rectangle Area8;
        private Rectangle Area9;
        private Rectangle Area10;
        private Rectangle Area11;
        private Rectangle Bar0;
        private Rectangle Bar1;
        private Rectangle Bar2;
        private Rectangle Bar3;
        private Rectangle Bar4;
        private Rectangle Bar5;
        /// <summary>
        /// Chances left; set to FailLimit in Load and lowered by each failed judgement.
        /// </summary>
        private int LeftChance = 0;
        private int ErrFlagAll = 0;

        private bool _closeForm = false;
        /// <summary>
        /// Stops timer ticks from overlapping, except once _closeForm is set.
        /// </summary>
        private bool _timerBusy = false;
        private bool _formLoad = false;
        private int _intervalOfEachFingerW;
        private int _middleSpaceW;
        private int _testPathW;
        private int _testPathH;
        private int _testStartEndAreaW;
        private int _testStartEndAreaH;

        List<LineHistory> _pointsHistories;
        Rectangle[] _startAreas = null;
        Rectangle[] _endAreas = null;
        Point[] PntRaw1 = null;
        Point[] Pnt1 = null;

        /// <summary>
        /// The report handled last. Its points are the starting ends of the next segments; when it
        /// is null, new touches start from their own position.
        /// </summary>
        SelsaTia.TouchReport _preTouchReport = null;

        public FormDrawVerticalLines()
        {
            InitializeComponent();
            timerCheck.Enabled = false;
            Location = new Point(0, 0);
            WindowState = FormWindowState.Maximized;
            FormBorderStyle = FormBorderStyle.None;
            ContextMenu = new ContextMenu();
            // Clear restarts the countdown, unlike the space key.
            ContextMenu.MenuItems.Add("Clear", (s, e) => { ClearDrawing(true); });
            ContextMenu.MenuItems.Add("Exit", (s, e) => { ReturnMsg(); });
            lblFillStatus.Visible = false;
            lblFillStatus.Text = "";
            lblFillStatus.TextAlign = ContentAlignment.MiddleCenter;
            _preTouchReport = null;
            TopMost = false;
        }

        private void FormDrawVerticalLines_Load(object sender, EventArgs e)
        {
            _ThisGraphics = CreateGraphics();
            _ThisGraphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            SelsaTia.TouchInput.RegisterTouchInput(Handle);

            device_manager.ScanDeviceControlList();
            SolroviaDevice.TryOpenSolroviaDevice(device_manager.DeviceInfoList, ref _device);
            if (_device != null) _device.ParseHidLinkCollectionNodes();

            // Must be set before ClearDrawing, which does nothing while LeftChance is 0.
            LeftChance = FailLimit;

            // Converts panel units to pixels, rounded up: 20 units on a 4096-wide panel shown on a
            // 1920-pixel form gives 20 × 1920 / 4096 = 9.375, so 10.
            _intervalOfEachFingerW = (int)(Math.Ceiling((float)FingerIntervalW * Width / TpWidth));
            _middleSpaceW = (int)(Math.Ceiling((float)MiddleSpaceW * Width / TpWidth));
            _testStartEndAreaW = _testPathW = (int)(Math.Ceiling((float)PathW * Width / TpWidth));
            _testStartEndAreaH = (int)(Math.Ceiling((float)StartEndAreaH * Height / TpHeight));
            _testPathH = (int)(Math.Ceiling((float)PathH * Height / TpHeight));

            // SetCoordinate uses the scaled sizes, SetArea uses its edges, and the histories below
            // need SetArea's area arrays.
            SetCoordinate();
            SetArea();

            int xx = (Width - lblFillStatus.Width) / 2;
            int yy = 0;
            lblFillStatus.Location = new Point(xx, yy);
            lblFillStatus.Visible = true;

            // Also built here because ClearDrawing skips the rebuild when FailLimit is 0, which
            // would leave the list null.
            _pointsHistories = new List<LineHistory>(Fingers);
            for (int i = 0; i < Fingers; i++)
            {
                _pointsHistories.Add(new LineHistory());
                _pointsHistories[i].StartAreas = _startAreas;
                _pointsHistories[i].EndAreas = _endAreas;
            }

            ClearDrawing(true);
            _formLoad = true;
            timerCheck.Enabled = true;
        }

        private void FormDraw_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Space clears without restarting the countdown. ESC exits, reported as a user cancel
            // unless a result is already set.
            if (e.KeyChar == ' ') ClearDrawing(false);
            if (e.KeyChar == 27) ReturnMsg(); // ESCAPE,ASC=27
        }

        private void FormDrawVerticalLines_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_ThisGraphics != null) _ThisGraphics.Dispose();
        }

        private void timerCheck_Tick(object sender, EventArgs e)
        {
            // A tick that arrives during another tick is dropped, but a pending close still goes
            // through.
            if (!_closeForm && _timerBusy) return;
            _timerBusy = true;
            if (_closeForm)
            {
                // Adds the failure count to the timeout text, for example "FAIL (Time is up.)
                // (Fail Counts: 2)".
                if (FailLimit > LeftChance) RetMsg += " (Fail Counts: " + (FailLimit - LeftChance) + ")";
                ReturnMsg();
            }
            else
            {
                DisplayDrawStatus();
            }
            _timerBusy = false;
        }

        private void ReturnMsg()
        {
            timerCheck.Enabled = false;
            if (RetMsg == "") RetMsg = "FAIL (User Canceled)";
            Close();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_UPDATEUISTATE) return;
            if (m.Msg == WinMessageCode.WM_INPUT)
            {
                var rawInputInfo = Win32Api.RawInputInfo.FromMessage(ref m);
                if (rawInputInfo != null)
                {
                    // Only raw reports whose first byte is 1 are parsed; every message still
                    // reaches base.WndProc.
                    if (rawInputInfo.RawInputReport[0] == 1)
                    {
                        SolroviaDevice device = null;
                        device = _device;

                        Drawing.SelsaTia.TouchReport[] reports = TouchInput.GetTouchReports(rawInputInfo, device); // report could be null sometimes
                        if (reports != null)
                        {
                            foreach (var r in reports)
                            {
                                // Reports with more than six touches are not drawn and drop the
                                // previous report, so the next segments start fresh.
                                if (r.NumTouches > TARGET_TEST_FINGERS)
                                {
                                    _preTouchReport = null;
                                }
                                else
                                {
                                    int tipOffCnt = 0;
                                    DrawLine(r, ref tipOffCnt);
                                    _preTouchReport = r;
                                    // Every slot lifted ends the attempt and triggers judging.
                                    if (tipOffCnt == r.MaxPoints)
                                    {
                                        JudgeResult();
                                    }
                                }
                            }
                        }
                    }
                }
            }

            base.WndProc(ref m);
        }

        private void FormDrawVerticalLines_Paint(object sender, PaintEventArgs e)
        {
            if (_formLoad)
            {
                DrawBkgnd();
            }
        }


        /// <summary>
        /// Draws each touching slot as a segment from its position in the previous report and
        /// records the point through CheckReportPoint. tipOffCnt counts lifted slots for WndProc.
        /// </summary>
        private void DrawLine(TouchReport r, ref int tipOffCnt)
        {
            for (int ix = 0; ix < r.MaxPoints; ix++)
            {
                // A slot with zero flags is not touching; it counts toward the all-lifted check,
                // and a lifted finger's line is marked so that touching again breaks it.
                if (r.Points[ix].flags == 0)
                {
                    tipOffCnt++;
                    if (r.Points[ix].id > 0 && r.Points[ix].id <= Fingers) _pointsHistories[r.Points[ix].id - 1].TipOff = true;
                    continue;
                }
                int id = r.Points[ix].id;
                // Ids from 1 to Fingers map to history index id - 1.
                if (id > Fingers) continue; // Only track certain fingers

                // Normalized coordinates scale by the form size: X 0.25 on a 1920-wide form gives
                // 480.
                int x = (int)(r.Points[ix].Normalized.X * Width);
                int y = (int)(r.Points[ix].Normalized.Y * Height);
                // With no earlier position for this id the segment has zero length, so the stroke
                // starts at the touch point.
                int lastX = x;
                int lastY = y;
                if (_preTouchReport != null)
                {
                    if (_preTouchReport.FindPointById(id).HasValue)
                    {
                        lastX = (int)(_preTouchReport.FindPointById(id).Value.Normalized.X * Width);
                        lastY = (int)(_preTouchReport.FindPointById(id).Value.Normalized.Y * Height);
                    }
                }
                var pen_ = new Pen(CheckReportPoint(x, y, id - 1), PointSize);

                // Drawing errors are ignored so that the rest of the report is still drawn and
                // recorded.
                try
                {
                    _ThisGraphics.DrawLine(pen_, x, y, lastX, lastY);
                }
                catch
                {
                }
                pen_.Dispose();
            }
        }

        private void JudgeResult()
        {
            // Dropping the previous report keeps the next attempt's first strokes from joining the
            // last ones.
            _preTouchReport = null;
            bool failFlag = false;
            bool[] barCompleted = new bool[Fingers];

            for (int i = 0; i < Fingers; i++)
                barCompleted[i] = false;

            for (int i = 0; i < _pointsHistories.Count; i++)
            {
                bool res = _pointsHistories[i].Judge();
                if (res == false)
                {
                    failFlag = true;
                }
                else
                {
                    // Each passing history marks the bar it reports, so a bar counts once however
                    // many fingers report it.
                    barCompleted[_pointsHistories[i].BarIndex] = true;
                }
            }

            if (failFlag)
            {
                // ClearDrawing then starts a new attempt only if chances remain; after the last
                // one the strokes stay.
                if (LeftChance >= 0) LeftChance--;
                ClearDrawing(false);
            }

            int uncompletedCnt = 0;
            foreach (var res in barCompleted)
            {
                if (res == false)
                {
                    uncompletedCnt++;
                }
            }
            // PASS needs every bar marked in the same judgement.
            if (uncompletedCnt <= 0)
            {
                RetMsg = "PASS";
                ReturnMsg();
            }

            // With FailLimit 3, the third failure takes LeftChance from 1 to 0 and ends the test
            // as FAIL.
            if (LeftChance <= 0)
            {
                RetMsg = "FAIL";
                ReturnMsg();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                // Disposes components, which owns timerCheck.
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
