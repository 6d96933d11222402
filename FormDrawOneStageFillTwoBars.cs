/*
 * Runs a full-screen two-finger touch drawing test: the caller sets the public geometry, time and
 * pattern fields, shows the form, and reads RetMsg after it closes. On load, touch-unit sizes are
 * scaled to screen pixels, four edge coordinates are derived from each side of each axis, and
 * PatternType picks a layout of sliced bars in Areas, which are worked through in pairs, one pair
 * per stage. WndProc takes raw input messages, opens the touch device on demand, and feeds each
 * two-touch report that has a touch in each bar of the current pair to those bars, painting filled
 * slices cyan into a bitmap shown as the form background. When both bars of a pair are complete
 * the stage advances and the next pair is drawn gray; after the last pair RetMsg becomes "PASS". A
 * UI timer shows the remaining seconds, fails the test when time runs out, and closes the form.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Drawing.SelsaTia;
using Drawing.Device;
using Drawing.Win32Api;
using Drawing.WindowsUsb;

namespace Drawing
{
    /// <summary>
    /// Borderless, maximized, topmost test window; the public fields must be set before it is
    /// shown, because Load reads them to build the layout.
    /// </summary>
    public class FormDrawOneStageFillTwoBars : Form
    {
        /// <summary>
        /// Length of the point arrays that ClearDrawing allocates.
        /// </summary>
        private const int MAX_FINGERS = 10;
        /// <summary>
        /// Touch reports are used only when their touch count equals this value exactly; reports
        /// with more or fewer touches are skipped.
        /// </summary>
        private const int TARGET_TEST_FINGERS = 2;

        /// <summary>
        /// Messages with this value are returned from WndProc without reaching base.WndProc.
        /// </summary>
        private const int WM_UPDATEUISTATE = 0x0128;
        /// <summary>
        /// Raw input message that carries the touch reports.
        /// </summary>
        private const int WM_INPUT = 0x00FF;

        public int DwPathWid;   // in display pixel
        public int DwPathHei;   // in display pixel
        public int DwFrameWid;  // in display pixel
        public int DwFrameHei;  // in display pixel

        /// <summary>
        /// Gap between the two bars of a pair, scaled from FingersInt separately for each axis.
        /// </summary>
        public int DwFingersIntW;  // in display pixel
        public int DwFingersIntH;  // in display pixel

        /// <summary>
        /// Touch-space extent that Normalized touch coordinates and the stage sizes are measured
        /// against; both must be nonzero because Load divides by them.
        /// </summary>
        public int TpWidth;              // in point pixel (Can see number on cursor.)
        public int TpHeight;             // in point pixel
        /// <summary>
        /// Allowed test time in seconds, counted from the TimeStart restart in ClearDrawing.
        /// </summary>
        public int TimeLimit;

        //Stage Information
        public int FrameWid;            // in point pixel
        public int PathWid;             // in point pixel
        /// <summary>
        /// Gap between the two bars of a pair, in the same touch units as PathWid.
        /// </summary>
        public int FingersInt;          // Target fingers distance

        public int Fingers = TARGET_TEST_FINGERS;
        /// <summary>
        /// Result text read by the caller after the form closes: "PASS", "FAIL (Time is up.)" or
        /// "FAIL (User Canceled)"; the empty string stands for no result yet.
        /// </summary>
        public string RetMsg = "";

        /// <summary>
        /// Layout selector: 0 gives eight straight bars, 1 gives four diagonal bands, 2 gives both
        /// (twelve areas). Other values leave Areas null.
        /// </summary>
        public int PatternType;

        // This test must complete within TimeLimit seconds.
        private Stopwatch TimeStart = new Stopwatch();
        private Stopwatch _reportComingTime = new Stopwatch();

        /// <summary>
        /// Its device list is filled at the end of Load and used by WndProc to open the touch
        /// device.
        /// </summary>
        private DeviceManager device_manager = new DeviceManager();
        /// <summary>
        /// Opened on the first raw input report and reused afterwards; NullDevice counts as not
        /// opened.
        /// </summary>
        private SolroviaDevice _device =  null;

        private Graphics _ThisGraphics;
        /// <summary>
        /// Off-screen picture of the test; every drawing method paints into it and then makes it
        /// the BackgroundImage.
        /// </summary>
        private Bitmap _drawArea;

        // All the distance - position
        private int _x0, _x1, _x2, _x3, _x4, _x5, _x6, _x7;
        /// <summary>
        /// Edges along each axis: index 0 to 3 step in from the low side (frame, bar, gap, bar) and
        /// 7 down to 4 mirror them from the high side.
        /// </summary>
        private int _y0, _y1, _y2, _y3, _y4, _y5, _y6, _y7;

        /// <summary>
        /// Areas are consumed in pairs: stage s uses indices 2s and 2s+1, so the array length must
        /// be even.
        /// </summary>
        private BaseAreaWithSlices[] Areas; 
        private Point[] PntRaw1 = null;
        private Point[] Pnt1 = null;

        /// <summary>
        /// Set on timeout or after completion; the next timer tick then calls ReturnMsg.
        /// </summary>
        private bool _closeForm = false;
        /// <summary>
        /// Stops a timer tick from running the status update while another one is still inside it.
        /// </summary>
        private bool _timerBusy = false;
        private bool _testTimeout = false;

        /// <summary>
        /// Index of the current pair in Areas; it returns to 0 when the last pair is done.
        /// </summary>
        private int _stage = 0;
        /// <summary>
        /// Set once the last pair is complete; it stops DrawBkgnd and makes the timer close the
        /// form.
        /// </summary>
        private bool _testComplete = false;

        /// <summary>
        /// Slice length for horizontal bars; vertical bars and diagonal bands derive their slice
        /// length from it.
        /// </summary>
        public int SliceSizeOfBar;

        private System.Windows.Forms.Timer timerCheck;
        private System.Windows.Forms.Label lblFillStatus;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The timer stays off until Load has built the layout, so no tick runs against an empty
        /// Areas array.
        /// </summary>
        public FormDrawOneStageFillTwoBars()
        {
            InitializeComponent();

            timerCheck.Enabled = false;
            _stage = 0;
            _closeForm = false;
            _testComplete = false;

            _testTimeout = false;
            this.Location = new Point(0, 0);
            this.WindowState = FormWindowState.Maximized;
            this.FormBorderStyle = FormBorderStyle.None;

            this.ContextMenu = new ContextMenu();
            // The Exit item and the Escape key both end the test through ReturnMsg, which records
            // a user cancel if no result was set.
            this.ContextMenu.MenuItems.Add("Exit", new EventHandler((s, e) => { this.ReturnMsg(); }));

            lblFillStatus.Visible = false;
            lblFillStatus.Text = "";
            lblFillStatus.TextAlign = ContentAlignment.MiddleCenter;

            this.TopMost = true;
        }

        /// <summary>
        /// The order matters: Areas is allocated before SetDrawArea fills it, the pixel sizes come
        /// before SetCoordinate uses them, the areas exist before ClearDrawing paints them, and
        /// only then is the timer started.
        /// </summary>
        private void FormDrawOneStageFillTwoBars_Load(object sender, EventArgs e)
        {
            this.DoubleBuffered = true;

            // The bitmap is sized to the form at this point; later drawing assumes that size
            // matches the coordinates computed below.
            _drawArea = new Bitmap(this.Width, this.Height);
            _ThisGraphics = this.CreateGraphics();

            _ThisGraphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Only the array length is set here; SetDrawArea, using the same PatternType, fills
            // every slot.
            switch (PatternType)
            {
                case 0:
                    Areas = new BaseAreaWithSlices[8];
                    break;
                case 1:
                    Areas = new BaseAreaWithSlices[4];
                    break;
                case 2:
                    Areas = new BaseAreaWithSlices[12];
                    break;
            }

            // Registers this window handle through TouchInput; FormClosed undoes it.
            TouchInput.RegisterTouchInput(this.Handle);

            // Touch units become pixels by scaling against the screen extent, rounded up. Example:
            // PathWid 50, Height 1080, TpHeight 2000 gives 27.0, so 27; FrameWid 10, Width 1920,
            // TpWidth 3000 gives 6.4, so 7.
            DwPathHei = (int)Math.Ceiling((float)PathWid * this.Height / TpHeight);
            DwPathWid = (int)Math.Ceiling((float)PathWid * this.Width / TpWidth);
            DwFrameHei = (int)Math.Ceiling((float)FrameWid * this.Height / TpHeight);
            DwFrameWid = (int)Math.Ceiling((float)FrameWid * this.Width / TpWidth);
            DwFingersIntW = (int)Math.Ceiling((float)FingersInt * this.Width / TpWidth);
            DwFingersIntH = (int)Math.Ceiling((float)FingersInt * this.Height / TpHeight);

            SetCoordinate();

            SetDrawArea();

            // Centers the status label on the screen.
            int x = (this.Width - this.lblFillStatus.Width) / 2;
            int y = (this.Height - this.lblFillStatus.Height) / 2;
            this.lblFillStatus.Location = new Point(x, y);
            this.lblFillStatus.Visible = true;

            // Paints the first pair gray and starts the stopwatch that DisplayDrawStatus counts
            // down from.
            ClearDrawing();

            timerCheck.Enabled = true;
            // Fills device_manager.DeviceInfoList, which WndProc passes to TryOpenSolroviaDevice.
            device_manager.ScanDeviceControlList();
        }

        private void FormDrawOneStageFillTwoBars_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Character 27 is Escape.
            if (e.KeyChar == (char)27)
            {
                ReturnMsg();
            }
        }

        /// <summary>
        /// Each tick either closes the form (after completion or timeout) or refreshes the
        /// countdown text.
        /// </summary>
        private void timerCheck_Tick(object sender, EventArgs e)
        {
            this.Invalidate();
            // Sleep blocks the UI thread, so the final drawing stays on screen for half a second
            // before the close.
            if (_testComplete)
            {
                // Delay 500 ms, wait for Path to display.
                System.Threading.Thread.Sleep(500);
                _closeForm = true;
            }

            // A closing tick is let through even when the busy flag is set.
            if (!_closeForm && _timerBusy) return;

            _timerBusy = true;

            if (_closeForm) ReturnMsg();
            else DisplayDrawStatus();

            _timerBusy = false;
        }

        /// <summary>
        /// Shared exit path for the timer, the Escape key and the Exit menu; stopping the timer
        /// first keeps ticks from running during the close.
        /// </summary>
        private void ReturnMsg()
        {
            this.timerCheck.Enabled = false;
            // An empty RetMsg means neither pass nor timeout was recorded, so the result becomes a
            // user cancel.
            if (RetMsg == "") RetMsg = "FAIL (User Canceled)";
            this.Close();
        }

        /// <summary>
        /// Touch input arrives here as raw input; each accepted report fills slices of the current
        /// pair, and after the reports are handled the pair is checked for completion.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Returning before base.WndProc drops these messages entirely.
            if (m.Msg == WM_UPDATEUISTATE)
            {
                return;
            }

            if (m.Msg == WM_INPUT)
            {
                RawInputInfo _inputInfo = RawInputInfo.FromMessage(ref m);

                if (_inputInfo != null)
                {
                    // Only raw reports whose first byte is 1 are parsed as touch reports.
                    if (_inputInfo.RawInputReport[0] == 1)
                    {
                        // The device is opened once, from the path in the first report, and kept
                        // for later messages.
                        if (_device == null || _device == SolroviaDevice.NullDevice)
                        {
                            SolroviaDevice.TryOpenSolroviaDevice(device_manager.DeviceInfoList, _inputInfo.DevicePathName, ref _device);
                        }

                        // When no device can be opened the method returns before base.WndProc.
                        if (_device == null) return;

                        _device.ParseHidLinkCollectionNodes();

                        var reports = TouchInput.GetTouchReports(_inputInfo, _device);

                        if (reports != null)
                        {
                            foreach (var report in reports)
                            {
                                if (report == null)
                                {
                                    continue;
                                }

                                // Together with the next check, this leaves only reports with
                                // exactly two touches.
                                if (report.NumTouches > TARGET_TEST_FINGERS)
                                {
                                    continue;
                                }

                                if (report.NumTouches < TARGET_TEST_FINGERS)
                                {
                                    continue;
                                }

                                bool inOuterArea = false;
                                bool inInnerArea = false;

                                // Both flags start false, so a report passes only if at least one
                                // touch tested true for each bar of the current pair.
                                CheckPointsInArea(report, ref inOuterArea, ref inInnerArea);

                                if (!inOuterArea || !inInnerArea)
                                {
                                    continue;
                                }

                                // Only reports that passed every filter reach the slices.
                                DrawArea(report);
                            }
                        }

                        // The completion check runs after every touch message, even one with no
                        // usable reports.
                        if (Areas[_stage * 2].AreaComplete() && Areas[_stage * 2 + 1].AreaComplete())
                        {
                            // The last stage is Areas.Length / 2 - 1, e.g. 3 for eight areas; the
                            // inner test (3 + 1) * 2 >= 8 then holds, and _testComplete keeps PASS
                            // from being set twice.
                            if (_stage == Areas.Length / 2 - 1)
                            {
                                if ((_stage + 1) * 2 >= Areas.Length && !_testComplete)
                                {
                                    this.Invalidate();
                                    // After the reset, _testComplete stops DrawBkgnd from painting
                                    // pair 0 again.
                                    _stage = 0;
                                    RetMsg = "PASS";
                                    _testComplete = true;
                                }
                            }
                            else
                                _stage += 1;

                            // Paints the new pair gray; after completion nothing is drawn.
                            DrawBkgnd();
                        }
                    }
                }
            }
            // Every message that did not return early above still gets the default handling.
            base.WndProc(ref m);
        }

        /// <summary>
        /// What is on screen comes from BackgroundImage, which the drawing methods keep pointing at
        /// _drawArea, so this handler draws nothing.
        /// </summary>
        private void FormDrawOneStageFillTwoBars_Paint(object sender, PaintEventArgs e)
        {
        }

        private void FormDrawOneStageFillTwoBars_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Errors during unregistering are ignored so that the graphics objects below are still
            // disposed.
            try
            {
                TouchInput.UnregisterTouchInput(this.Handle);
                device_manager.DeviceInfoList.Clear();
            }
            catch { }

            if (_ThisGraphics != null) _ThisGraphics.Dispose();
            if (_drawArea != null) _drawArea.Dispose();
        }

        /// <summary>
        /// Keeps a pixel point inside the frame margin. Example with Width 1920 and DwFrameWid 7: x
        /// = 3 becomes 7, x = 1913 meets 1913 &gt;= 1912 and becomes 1911, and x = 6 is left
        /// unchanged because it is not below 6.
        /// </summary>
        private void FineTunePoint(ref int x, ref int y)
        {
            int tmpX = x;
            int tmpY = y;

            if (tmpX < (DwFrameWid - 1)) tmpX = DwFrameWid;
            if (tmpX >= (this.Width - DwFrameWid - 1)) tmpX = this.Width - DwFrameWid - 2;

            if (tmpY < (DwFrameHei - 1)) tmpY = DwFrameHei;
            if (tmpY >= (this.Height - DwFrameHei - 1)) tmpY = this.Height - DwFrameHei - 2;

            x = tmpX;
            y = tmpY;
        }

        /// <summary>
        /// Each touch is mapped to pixels and tested against both bars of the current pair with
        /// PositionPnpoly; the results are OR-ed over all touches, so each flag ends true if any
        /// touch tested true for that bar.
        /// </summary>
        private void CheckPointsInArea(Drawing.SelsaTia.TouchReport r, ref bool inOuterArea, ref bool inInnerArea)
        {
            for (int i = 0; i < r.NumTouches; i++)
            {
                // Normalized coordinates are scaled by the form size and rounded up, the same
                // mapping DrawArea uses.
                int tempX = (int)Math.Ceiling(r.Points[i].Normalized.X * this.Width);
                int tempY = (int)Math.Ceiling(r.Points[i].Normalized.Y * this.Height);

                // Clamping comes before the area test, so a touch just outside the frame counts at
                // the frame edge.
                FineTunePoint(ref tempX, ref tempY);

                inOuterArea |= PositionAlgorithmHelper.PositionPnpoly(Areas[_stage * 2].AreaByPoints, new Point(tempX, tempY), 4);
                inInnerArea |= PositionAlgorithmHelper.PositionPnpoly(Areas[_stage * 2 + 1].AreaByPoints, new Point(tempX, tempY), 4);
            }
        }

        /// <summary>
        /// Each touch is offered to both bars of the current pair; when a bar returns a non-null
        /// draw area for it, all of that bar's filled slices are painted cyan again, not only the
        /// newly hit one.
        /// </summary>
        private void DrawArea(Drawing.SelsaTia.TouchReport r)
        {
            for (int k = 0; k < r.NumTouches; k++)
            {
                int Nr_tempPntX = (int)Math.Ceiling(r.Points[k].Normalized.X * this.Width);
                int Nr_tempPntY = (int)Math.Ceiling(r.Points[k].Normalized.Y * this.Height);

                FineTunePoint(ref Nr_tempPntX, ref Nr_tempPntY);

                // The bar itself decides, from the point, whether anything needs drawing; a null
                // result means nothing to draw for that bar.
                var st1 = Areas[_stage * 2].GetNeedDrawArea(new Point(Nr_tempPntX, Nr_tempPntY));
                var st2 = Areas[_stage * 2 + 1].GetNeedDrawArea(new Point(Nr_tempPntX, Nr_tempPntY));

                if (st1 != null || st2 != null)
                {
                    if (st1 != null)
                    {
                        foreach (var slice in Areas[_stage * 2].Slices)
                        {
                            if (slice.Filled)
                            {
                                try
                                {
                                    // Painting errors are ignored, so one failed slice does not
                                    // stop the rest of the touch handling.
                                    using (Graphics g = Graphics.FromImage(_drawArea))
                                        g.FillPolygon(Brushes.Cyan, slice.AreaByPoints);
                                    // Reassigning the background tells the form to show the
                                    // updated bitmap.
                                    this.BackgroundImage = _drawArea;
                                }
                                catch
                                {
                                }
                            }
                        }
                    }

                    if (st2 != null)
                    {
                        foreach (var slice in Areas[_stage * 2 + 1].Slices)
                        {
                            if (slice.Filled)
                            {
                                try
                                {
                                    using (Graphics g = Graphics.FromImage(_drawArea))
                                        g.FillPolygon(Brushes.Cyan, slice.AreaByPoints);
                                    this.BackgroundImage = _drawArea;
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resets the slices of both bars in the current pair and repaints them gray.
        /// </summary>
        private void ClearAreas()
        {
            Areas[_stage * 2].ClearSliceAreas();
            Areas[_stage * 2 + 1].ClearSliceAreas();
            DrawBkgnd();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the timer and the status label and wires the form's Load, Paint, KeyPress and
        /// FormClosed handlers.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timerCheck = new System.Windows.Forms.Timer(this.components);
            this.lblFillStatus = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // timerCheck
            // 
            this.timerCheck.Tick += new System.EventHandler(this.timerCheck_Tick);
            // 
            // lblFillStatus
            // 
            this.lblFillStatus.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Bold);
            this.lblFillStatus.ForeColor = System.Drawing.Color.Yellow;
            this.lblFillStatus.Location = new System.Drawing.Point(0, 0);
            this.lblFillStatus.Name = "lblFillStatus";
            this.lblFillStatus.Size = new System.Drawing.Size(400, 65);
            this.lblFillStatus.TabIndex = 1;
            this.lblFillStatus.Text = "Text";
            this.lblFillStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // FormDrawOneStageFillTwoBars
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(782, 496);
            this.Controls.Add(this.lblFillStatus);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "FormDrawOneStageFillTwoBars";
            this.Text = "FormDrawFillBars";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormDrawOneStageFillTwoBars_FormClosed);
            this.Load += new System.EventHandler(this.FormDrawOneStageFillTwoBars_Load);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.FormDrawOneStageFillTwoBars_Paint);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.FormDrawOneStageFillTwoBars_KeyPress);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Runs on each timer tick that is not closing the form; it computes whole seconds left
        /// and, at zero, records the timeout and asks the next tick to close the form.
        /// </summary>
        private void DisplayDrawStatus()
        {
            // Elapsed time is truncated to whole seconds. Example: TimeLimit 30 and 12,345 ms
            // elapsed give 30 - 12 = 18.
            long remainSec = TimeLimit - (long)(TimeStart.ElapsedMilliseconds / 1000);
            if (remainSec < 0) remainSec = 0;

            String timeMsg = "";

            // A test that has already completed is not turned into a failure when the time runs
            // out.
            if (remainSec <= 0)
            {
                if (!_testComplete)
                {
                    RetMsg = "FAIL (Time is up.)";
                    timeMsg = "Time is up !! Press [ESC] key to exit.\r\n";

                    _closeForm = true;
                    _testTimeout = true;
                    lblFillStatus.ForeColor = Color.White;
                    lblFillStatus.BackColor = Color.DarkRed;
                }
            }
            else
            {
                // A dark red label marks a recorded timeout; when time is left again the colours
                // go back and the result is cleared.
                if (lblFillStatus.BackColor == Color.DarkRed)
                {
                    lblFillStatus.ForeColor = Color.Yellow;
                    lblFillStatus.BackColor = Color.Black;
                    RetMsg = "";
                }
            }

            string message = timeMsg + "2 Fingers Drawing Test:  " +
                "Time Left : " + remainSec + " sec";

            lblFillStatus.Text = message;
        }

        /// <summary>
        /// Starts or restarts the test display and the countdown, except after a timeout, where the
        /// "Time is up" result is kept and nothing is reset.
        /// </summary>
        private void ClearDrawing()
        {
            if (!RetMsg.Contains("Time is up"))
            {
                lblFillStatus.Text = "";
                lblFillStatus.ForeColor = Color.Yellow;
                lblFillStatus.BackColor = Color.Black;

                PntRaw1 = new Point[MAX_FINGERS];
                Pnt1 = new Point[MAX_FINGERS];

                RetMsg = "";

                Refresh();
                DrawBkgnd();
                // The countdown starts here, so TimeLimit is measured from this call and not from
                // form creation.
                TimeStart.Restart();
            }
        }

        /// <summary>
        /// Fills the polygon (it does not stroke it) into the off-screen bitmap and then shows that
        /// bitmap.
        /// </summary>
        private void DrawPath(PointF[] area, Color color)
        {
            using (Graphics g = Graphics.FromImage(_drawArea))
            using (SolidBrush brush = new SolidBrush(color))
                g.FillPolygon(brush, area);

            this.BackgroundImage = _drawArea;
        }

        /// <summary>
        /// Paints both bars of the current pair gray as the target to fill.
        /// </summary>
        private void DrawBkgnd()
        {
            // The bounds check guards the index into Areas; _testComplete stops drawing once the
            // last pair is done.
            if (_stage * 2 < Areas.Length && !_testComplete)
            {
                DrawPath(Areas[_stage * 2].AreaByPoints, Color.Gray);
                DrawPath(Areas[_stage * 2 + 1].AreaByPoints, Color.Gray);
            }
        }

        /// <summary>
        /// Builds the edge coordinates from the frame edge inward, first from the low side and then
        /// from the high side. Example: Width 1920, frame 7, bar 64, gap 32 gives x0..x3 = 7, 71,
        /// 103, 167 and x7..x4 = 1913, 1849, 1817, 1753.
        /// </summary>
        private void SetCoordinate()
        {
            _x0 = DwFrameWid;
            _x1 = _x0 + DwPathWid;
            _x2 = _x1 + DwFingersIntW;
            _x3 = _x2 + DwPathWid;
            _x7 = this.Width - DwFrameWid;
            _x6 = _x7 - DwPathWid;
            _x5 = _x6 - DwFingersIntW;
            _x4 = _x5 - DwPathWid;

            // The vertical edges repeat the same steps with the height-based sizes.
            _y0 = DwFrameHei;
            _y1 = _y0 + DwPathHei;
            _y2 = _y1 + DwFingersIntH;
            _y3 = _y2 + DwPathHei;
            _y7 = this.Height - DwFrameHei;
            _y6 = _y7 - DwPathHei;
            _y5 = _y6 - DwFingersIntH;
            _y4 = _y5 - DwPathHei;
        }

        /// <summary>
        /// Builds the layout for PatternType 2: the eight straight bars in slots 0 to 7, as in
        /// SetRectangleArea, followed by the four diagonal bands in slots 8 to 11, as in
        /// SetCrossArea.
        /// </summary>
        private void SetRectangleAndCrossArea()
        {
            int horizonLength = _x7 - _x0;
            int verticalLength = _y7 - _y0;

            float a = _x0;
            float b = _y0;
            float c = horizonLength;
            float d = _y1 - _y0;
            RectangleF rect = new RectangleF(a, b, c, d);
            Areas[0] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Horizontal, SliceSizeOfBar); ;

            a = _x0;
            b = _y2;
            c = horizonLength;
            d = _y3 - _y2;
            rect = new RectangleF(a, b, c, d);
            Areas[1] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Horizontal, SliceSizeOfBar);

            a = _x6;
            b = _y0;
            c = _x7 - _x6;
            d = verticalLength;
            rect = new RectangleF(a, b, c, d);
            // Vertical bars scale the slice length by the vertical-to-horizontal ratio, with
            // integer division after the multiply. Example: slice 40, vertical 1066, horizontal
            // 1906 gives 42640 / 1906 = 22.
            Areas[2] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Vertical, SliceSizeOfBar * verticalLength / horizonLength);

            a = _x4;
            b = _y0;
            c = _x5 - _x4;
            d = verticalLength;
            rect = new RectangleF(a, b, c, d);
            Areas[3] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Vertical, SliceSizeOfBar * verticalLength / horizonLength);

            a = _x0;
            b = _y6;
            c = horizonLength;
            d = _y7 - _y6;
            rect = new RectangleF(a, b, c, d);
            Areas[4] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Horizontal, SliceSizeOfBar);

            a = _x0;
            b = _y4;
            c = horizonLength;
            d = _y5 - _y4;
            rect = new RectangleF(a, b, c, d);
            Areas[5] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Horizontal, SliceSizeOfBar);

            a = _x0;
            b = _y0;
            c = _x1 - _x0;
            d = verticalLength;
            rect = new RectangleF(a, b, c, d);
            Areas[6] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Vertical, SliceSizeOfBar * verticalLength / horizonLength);

            a = _x2;
            b = _y0;
            c = _x3 - _x2;
            d = verticalLength;
            rect = new RectangleF(a, b, c, d);
            Areas[7] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Vertical, SliceSizeOfBar * verticalLength / horizonLength);

            // Part 8
            PointF point0 = new PointF(_x1, _y2);
            PointF point1 = new PointF(_x5, _y6);
            PointF point2 = new PointF(_x4, _y7);
            PointF point3 = new PointF(_x0, _y3);
            // Parallelogram from the left edge near the top down to the bottom edge near the
            // right, running from top-left toward bottom-right; Part 9 below runs parallel to it
            // on its upper-right side.
            PointF[] points = new PointF[] { point0, point1, point2, point3 };
            // The band slice length is the diagonal of a horizontal slice and a vertical slice.
            // Example: 40 and 22 give sqrt(1600 + 484) = 45.65, truncated to 45.
            int slashSliceSize = (int)Math.Sqrt((Math.Pow(SliceSizeOfBar, 2)+ Math.Pow(SliceSizeOfBar * verticalLength / horizonLength,2)));
            Areas[8] = new SlashWithSlices(points, SlashWithSlices.SlashType.BackSlash, slashSliceSize);

            // Part 9
            point0 = new PointF(_x3, _y0);
            point1 = new PointF(_x7, _y4);
            point2 = new PointF(_x6, _y5);
            point3 = new PointF(_x2, _y1);
            points = new PointF[] { point0, point1, point2, point3 };
            Areas[9] = new SlashWithSlices(points, SlashWithSlices.SlashType.BackSlash, slashSliceSize);

            // Part 10
            point0 = new PointF(_x6, _y2);
            point1 = new PointF(_x2, _y6);
            point2 = new PointF(_x3, _y7);
            point3 = new PointF(_x7, _y3);
            // Parts 10 and 11 mirror parts 8 and 9 left to right and run from top-right toward
            // bottom-left.
            points = new PointF[] { point0, point1, point2, point3 };
            Areas[10] = new SlashWithSlices(points, SlashWithSlices.SlashType.Slash, slashSliceSize);

            // Part 11
            point0 = new PointF(_x4, _y0);
            point1 = new PointF(_x0, _y4);
            point2 = new PointF(_x1, _y5);
            point3 = new PointF(_x5, _y1);
            points = new PointF[] { point0, point1, point2, point3 };
            Areas[11] = new SlashWithSlices(points, SlashWithSlices.SlashType.Slash, slashSliceSize);
        }

        /// <summary>
        /// Builds the layout for PatternType 1: the four diagonal bands in two parallel pairs, one
        /// pair per diagonal, using the same vertices as slots 8 to 11 of SetRectangleAndCrossArea.
        /// </summary>
        private void SetCrossArea()
        {
            int horizonLength = _x7 - _x0;
            int verticalLength = _y7 - _y0;

            // Part 0
            PointF point0 = new PointF(_x1, _y2);
            PointF point1 = new PointF(_x5, _y6);
            PointF point2 = new PointF(_x4, _y7);
            PointF point3 = new PointF(_x0, _y3);
            PointF[] points = new PointF[] { point0, point1, point2, point3 };
            // Same derivation as the band slice length in SetRectangleAndCrossArea, e.g. 40 and 22
            // give 45.
            int slashSliceSize = (int)Math.Sqrt((Math.Pow(SliceSizeOfBar, 2) + Math.Pow(SliceSizeOfBar * verticalLength / horizonLength, 2)));
            Areas[0] = new SlashWithSlices(points, SlashWithSlices.SlashType.BackSlash, slashSliceSize);

            // Part 1
            point0 = new PointF(_x3, _y0);
            point1 = new PointF(_x7, _y4);
            point2 = new PointF(_x6, _y5);
            point3 = new PointF(_x2, _y1);
            points = new PointF[] { point0, point1, point2, point3 };
            Areas[1] = new SlashWithSlices(points, SlashWithSlices.SlashType.BackSlash, slashSliceSize);

            // Part 2
            point0 = new PointF(_x6, _y2);
            point1 = new PointF(_x2, _y6);
            point2 = new PointF(_x3, _y7);
            point3 = new PointF(_x7, _y3);
            points = new PointF[] { point0, point1, point2, point3 };
            Areas[2] = new SlashWithSlices(points, SlashWithSlices.SlashType.Slash, slashSliceSize);

            // Part 3
            point0 = new PointF(_x4, _y0);
            point1 = new PointF(_x0, _y4);
            point2 = new PointF(_x1, _y5);
            point3 = new PointF(_x5, _y1);
            points = new PointF[] { point0, point1, point2, point3 };
            Areas[3] = new SlashWithSlices(points, SlashWithSlices.SlashType.Slash, slashSliceSize);

        }

        /// <summary>
        /// Builds the layout for PatternType 0: four stages of two parallel bars along one edge
        /// each, in the order top, right, bottom, left, with the outer bar first in each pair.
        /// </summary>
        private void SetRectangleArea()
        {
            int horizonLength = _x7 - _x0;
            int verticalLength = _y7 - _y0;

            float a = _x0;
            float b = _y0;
            float c = horizonLength;
            float d = _y1 - _y0;
            RectangleF rect = new RectangleF(a, b, c, d);
            Areas[0] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Horizontal, SliceSizeOfBar); ;

            a = _x0;
            b = _y2;
            c = horizonLength;
            d = _y3 - _y2;
            rect = new RectangleF(a, b, c, d);
            Areas[1] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Horizontal, SliceSizeOfBar);

            a = _x6;
            b = _y0;
            c = _x7 - _x6;
            d = verticalLength;
            rect = new RectangleF(a, b, c, d);
            // Slice length is scaled by the vertical-to-horizontal ratio, as in
            // SetRectangleAndCrossArea.
            Areas[2] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Vertical, SliceSizeOfBar * verticalLength / horizonLength);

            a = _x4;
            b = _y0;
            c = _x5 - _x4;
            d = verticalLength;
            rect = new RectangleF(a, b, c, d);
            Areas[3] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Vertical, SliceSizeOfBar * verticalLength / horizonLength);

            a = _x0;
            b = _y6;
            c = horizonLength;
            d = _y7 - _y6;
            rect = new RectangleF(a, b, c, d);
            Areas[4] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Horizontal, SliceSizeOfBar);

            a = _x0;
            b = _y4;
            c = horizonLength;
            d = _y5 - _y4;
            rect = new RectangleF(a, b, c, d);
            Areas[5] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Horizontal, SliceSizeOfBar);

            a = _x0;
            b = _y0;
            c = _x1 - _x0;
            d = verticalLength;
            rect = new RectangleF(a, b, c, d);
            Areas[6] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Vertical, SliceSizeOfBar * verticalLength / horizonLength);

            a = _x2;
            b = _y0;
            c = _x3 - _x2;
            d = verticalLength;
            rect = new RectangleF(a, b, c, d);
            Areas[7] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Vertical, SliceSizeOfBar * verticalLength / horizonLength);
        }

        /// <summary>
        /// The case values here must match the array sizes chosen in Load for each PatternType.
        /// </summary>
        private void SetDrawArea()
        {
            switch (PatternType)
            {
                case 0:
                    SetRectangleArea();
                    break;
                case 1:
                    SetCrossArea();
                    break;
                case 2:
                    SetRectangleAndCrossArea();
                    break;
            }
        }
    }
}
