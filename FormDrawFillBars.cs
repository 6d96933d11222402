/*
 * Runs a full-screen test in which the user fills a sequence of bars by touch or pen, one stage at
 * a time, within a time limit. The bars are edge rectangles and/or diagonal bands. WndProc
 * receives raw input and parses it into touch or pen reports. It maps each report's normalized
 * position to form pixels, checks the point against the current stage's polygon, and paints filled
 * slices into an off-screen BufferedGraphics buffer that OnPaint copies to the screen whenever the
 * timer invalidates the form. Load must allocate the buffer, size Areas, register input, scale bar
 * thickness, compute edges and build areas, in that order, before ClearDrawing starts the clock.
 * RetMsg carries the outcome to the caller once the form closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Drawing.SelsaTia;
using Drawing.WindowsUsb;
using Drawing.Device;
using Drawing.Win32Api;


namespace Drawing
{
    /// <summary>
    /// Callers set the public fields (bar thickness, panel range, TimeLimit, PatternType,
    /// EventType, background settings) before showing the form, and read RetMsg after it closes.
    /// </summary>
    public class FormDrawFillBars : System.Windows.Forms.Form
    {
        /// <summary>
        /// Sizes the PntRaw1 and Pnt1 arrays allocated in ClearDrawing.
        /// </summary>
        const int MAX_FINGERS = 10;
        /// <summary>
        /// A touch report with more contacts than this resets the current bar, and one with fewer
        /// is ignored.
        /// </summary>
        const int TARGET_TEST_FINGERS = 1;

        /// <summary>
        /// EventType values; any other value makes Load register both touch and pen input.
        /// </summary>
        const int EVENT_TYPE_PEN = 1;
        const int EVENT_TYPE_TOUCH = 2;

        /// <summary>
        /// BackGroundType values; the field defaults to 2, which matches neither, so background
        /// redraws paint only the bar itself.
        /// </summary>
        const int BACKGROUND_COLOR = 0;
        const int BACKGROUND_IMAGE = 1;

        /// <summary>
        /// PatternType values, which give 4, 2 or 6 stages in Load and pick the builder in
        /// SetDrawArea.
        /// </summary>
        const int PATTERN_RECTANGLE = 0;
        const int PATTERN_SLASH = 1;
        const int PATTERN_RECTANGLE_SLASH = 2;

        /// <summary>
        /// WM_INPUT carries raw input reports, and WM_UPDATEUISTATE is swallowed by WndProc without
        /// reaching the base class.
        /// </summary>
        const int WM_INPUT = 0x00FF;
        const int WM_UPDATEUISTATE = 0x0128;

        /// <summary>
        /// Bar thickness, given in touch-panel units relative to TpWidth/TpHeight and converted to
        /// form pixels in Load.
        /// </summary>
        public int DwPathWid;
        public int DwPathHei;
        /// <summary>
        /// Logical panel range, used as divisors in Load, so it must be nonzero before Load runs.
        /// </summary>
        public int TpWidth;
        public int TpHeight;
        /// <summary>
        /// Countdown length in whole seconds, read by DisplayDrawStatus.
        /// </summary>
        public int TimeLimit;
        public int FailLimit;
        public float PointSize;

 
        /// <summary>
        /// Every drawing method paints into _BGfx.Graphics, and OnPaint only copies that buffer to
        /// the window.
        /// </summary>
        private BufferedGraphicsContext _BGfxContext = null;
        private BufferedGraphics _BGfx = null;

        /// <summary>
        /// Vertical edges of the layout: 0, bar width, Width minus bar width, and Width, with the
        /// _y fields the same for height; SetCoordinate sets them.
        /// </summary>
        private int _x0 = 0;
        private int _x1 = 0;
        private int _x2 = 0;
        private int _x3 = 0;
        private int _y0 = 0;
        private int _y1 = 0;
        private int _y2 = 0;
        private int _y3 = 0;

        /// <summary>
        /// One entry per stage; _stage selects the bar currently accepting input.
        /// </summary>
        private BaseAreaWithSlices[] Areas;


        public int EventType = EVENT_TYPE_TOUCH;
        public int Fingers = TARGET_TEST_FINGERS;

        /// <summary>
        /// Result text; an empty string means undecided, and ReturnMsg turns it into a user-cancel
        /// failure.
        /// </summary>
        public string RetMsg = "";
        /// <summary>
        /// When true the current bar is drawn as a green outline, otherwise as a filled gray
        /// polygon.
        /// </summary>
        public bool TransparentPath = false;

        /// <summary>
        /// Restarted in ClearDrawing; its elapsed whole seconds drive the countdown.
        /// </summary>
        private System.Diagnostics.Stopwatch TimeStart = new System.Diagnostics.Stopwatch();
        private System.Diagnostics.Stopwatch _reportComingTime = new System.Diagnostics.Stopwatch();

        private System.Drawing.Point[] PntRaw1 = null;
        private System.Drawing.Point[] Pnt1 = null;

        public int BackGroundType = 2;
        public int BackgroundColorR = 0;
        public int BackgroundColorG = 0;
        public int BackgroundColorB = 0;
        public string BmpImage = null;

        /// <summary>
        /// Set on completion or timeout; the next timer tick then calls ReturnMsg.
        /// </summary>
        private bool _closeForm;

        /// <summary>
        /// Keeps a tick from re-entering DisplayDrawStatus while a previous tick is still running.
        /// </summary>
        private bool _timerBusy;
        private bool _testTimeout;

        /// <summary>
        /// Index into Areas of the bar being filled; it returns to 0 when the last bar completes.
        /// </summary>
        private int _stage;

        private bool _testComplete;

        /// <summary>
        /// Passed to the area constructors as is for horizontal bars and scaled by height/width for
        /// vertical ones.
        /// </summary>
        public int SliceSizeOfBar;
        public int PatternType;
        /// <summary>
        /// When true, a touch or pen point outside the current bar clears that bar's filled slices.
        /// </summary>
        public bool EraseIfOutOfBar;

        private System.Windows.Forms.Timer timerCheck;
        private System.Windows.Forms.Label lblFillStatus;

        /// <summary>
        /// Load fills its DeviceInfoList, which WndProc uses to open the touch and pen devices on
        /// their first report.
        /// </summary>
        private Drawing.WindowsUsb.DeviceManager device_manager = new Drawing.WindowsUsb.DeviceManager();
        /// <summary>
        /// Opened lazily from the first touch message; NullDevice is treated the same as not
        /// opened, so opening is retried.
        /// </summary>
        private Drawing.Device.SolroviaDevice _device = null;
        private Drawing.Device.SolroviaPenDevice _devicePen = null;

        private System.ComponentModel.IContainer components = null;

 
        /// <summary>
        /// Builds a borderless maximized window whose context menu Exit and ESC key both end the
        /// test through ReturnMsg.
        /// </summary>
        public FormDrawFillBars()
        {
            InitializeComponent();

            // The timer stays off until Load has built the areas and restarted the clock.
            timerCheck.Enabled = false;
            _stage = 0;
            _closeForm = false;
            _testComplete = false;
            _testTimeout = false;

            Location = new System.Drawing.Point(0, 0);
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            ContextMenu = new System.Windows.Forms.ContextMenu();
            ContextMenu.MenuItems.Add("Exit", (s, e) => ReturnMsg());

            lblFillStatus.Visible = false;
            lblFillStatus.Text = "";
            lblFillStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            TopMost = false;
        }

        private void FormDrawFillBars_Load(object sender, EventArgs e)
        {
            // DoubleBuffered and the styles below stop the background erase from flickering over
            // the buffer that OnPaint copies.
            DoubleBuffered = true;

            _BGfxContext = BufferedGraphicsManager.Current;
            using (Graphics g = this.CreateGraphics())
            {
                // The buffer covers the form size at Load time, and anything drawn beyond it is
                // lost.
                _BGfx = _BGfxContext.Allocate(g, new Rectangle(0, 0, this.Width, this.Height));
            }

            SetStyle(System.Windows.Forms.ControlStyles.UserPaint, true);
            SetStyle(System.Windows.Forms.ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(System.Windows.Forms.ControlStyles.DoubleBuffer, true);
            UpdateStyles();

            // Any other PatternType leaves Areas null.
            switch (PatternType)
            {
                case PATTERN_RECTANGLE:
                    Areas = new BaseAreaWithSlices[4];
                    break;
                case PATTERN_SLASH:
                    Areas = new BaseAreaWithSlices[2];
                    break;
                case PATTERN_RECTANGLE_SLASH:
                    Areas = new BaseAreaWithSlices[6];
                    break;
            }
            
            // Registering the window handle is what makes WM_INPUT messages arrive in WndProc.
            if(EventType==EVENT_TYPE_PEN)
                PenInput.RegisterPenInput(Handle);
            else if(EventType==EVENT_TYPE_TOUCH)
                TouchInput.RegisterTouchInput(Handle);
            else
            {
                TouchInput.RegisterTouchInput(Handle);
                PenInput.RegisterPenInput(Handle);
            }
            
            // Converts panel units to pixels; e.g. 100 units with TpHeight 1000 on a 1080-pixel
            // form gives ceil(100*1080/1000) = 108 pixels.
            DwPathHei = (int)Math.Ceiling((float)DwPathHei * this.Height / TpHeight);
            DwPathWid = (int)Math.Ceiling((float)DwPathWid * this.Width / TpWidth);
            // SetCoordinate needs the scaled thickness, and SetDrawArea reads the edges it
            // computes, so the order matters.
            SetCoordinate();
            SetDrawArea();
            

            // Centres the status label horizontally, just below the top bar's lower edge.
            int messageLabelX = (this.Width - lblFillStatus.Width) / 2;
            int messageLabelY = _y1 + 2;
            lblFillStatus.Location = new System.Drawing.Point(messageLabelX, messageLabelY);
            lblFillStatus.Visible = true;

            // Paints the first bar, clears RetMsg and starts the countdown.
            ClearDrawing();

            timerCheck.Enabled = true;
            // The device list must be filled before the first WM_INPUT tries to open a device from
            // it.
            device_manager.ScanDeviceControlList();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The null check covers paints that arrive before Load allocates the buffer.
            _BGfx?.Render(e.Graphics);
        }

        private void FormDrawFillBars_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
             // Character code 27 is ESC.
             if (e.KeyChar == 27) ReturnMsg();
        }

        private void timerCheck_Tick(object sender, System.EventArgs e)
        {
            // Invalidating on every tick is what makes fills painted into the buffer from WndProc
            // appear on screen.
            this.Invalidate();

            if (_testComplete)
            {
                // Blocks the UI thread for half a second, then marks the form to close within this
                // same tick.
                System.Threading.Thread.Sleep(500);
                _closeForm = true;
            }

            // The close path skips the busy guard so that closing is never blocked.
            if (_closeForm == false && _timerBusy) return;
            _timerBusy = true;

            if (_closeForm)
                ReturnMsg();
            else
                DisplayDrawStatus();

            _timerBusy = false;
        }

        /// <summary>
        /// Stops the timer first so that no further tick runs during Close; a PASS or timeout
        /// message already in RetMsg is kept.
        /// </summary>
        private void ReturnMsg()
        {
            timerCheck.Enabled = false;

            if (RetMsg == "")
                RetMsg = "FAIL (User Canceled)";

            this.Close();
        }

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            // Returning here keeps the message from the base form.
            if (m.Msg == WM_UPDATEUISTATE) return;

            if(m.Msg == WM_INPUT)
            {
                RawInputInfo RMessage = RawInputInfo.FromMessage(ref m);

                if (RMessage != null)
                {
                    // The first byte of the raw report is its report ID, which selects touch or
                    // stylus handling.
                    if(RMessage.RawInputReport[0] == (byte)CommonReportId.Touch)
                    {
                        if (_device == null || _device == Drawing.Device.SolroviaDevice.NullDevice)
                        {
                            Drawing.Device.SolroviaDevice.TryOpenSolroviaDevice(device_manager.DeviceInfoList, 
                                                             RMessage.DevicePathName, 
                                                             ref _device);
                        }
                        if (_device == null) return;
                        // Called on every touch message before its reports are parsed.
                        _device.ParseHidLinkCollectionNodes();

                        Drawing.SelsaTia.TouchReport[] Reports = Drawing.SelsaTia.TouchInput.GetTouchReports(RMessage, _device);

                        if (Reports == null) return;
                        foreach (Drawing.SelsaTia.TouchReport r in Reports)
                        {
                            if (r == null) continue;

                            // A multi-finger contact resets the current bar's slices and repaints
                            // it.
                            if (r.NumTouches > TARGET_TEST_FINGERS)
                            {
                                ClearAreas();
                                continue;
                            }

                            // Zero-contact reports, for example a lift, are skipped.
                            if (r.NumTouches < TARGET_TEST_FINGERS)
                            {
                                continue;
                            }
                            else
                            {
                                bool pass = false;
                                // Only the last contact's result lands in pass; see
                                // CheckPointsInArea.
                                CheckPointsInArea(r, ref pass);
                                //if point is not in area.
                                if(!pass && EraseIfOutOfBar)
                                {
                                    ClearAreas();
                                    continue;
                                }

                                DrawArea(r);
                            }
                        }
                        // Checked once per message, after all of its reports are drawn.
                        FillBarAdvancedCondition();
                    }
                    else if (RMessage.RawInputReport[0] == (byte)CommonReportId.Stylus)
                    {
                        if (_devicePen == null || _devicePen == Drawing.Device.SolroviaPenDevice.NullDevice)
                        {
                            Drawing.Device.SolroviaPenDevice.TryOpenSolroviaPenDevice(device_manager.DeviceInfoList, 
                                                                RMessage.DevicePathName, 
                                                                ref _devicePen);
                        }
                        if (_devicePen == null) return;
                        _devicePen.ParseHidLinkCollectionNodes();

                        Drawing.SelsaTia.PenReport[] Reports = Drawing.SelsaTia.PenInput.GetPenReports(RMessage, _devicePen);
                        if (Reports == null) return;
                        foreach (Drawing.SelsaTia.PenReport r in Reports)
                        {
                            // Only reports with the tip down count, so hovering draws nothing.
                            if (r == null || !r.Tip)
                            {
                                continue;
                            }
                            bool pass = false;
                            CheckPenPointsInArea(r, ref pass);
                            //if point is not in area.
                            if(!pass && EraseIfOutOfBar)
                            {
                               ClearAreas();
                               continue;
                            }

                            // Pen fills are painted dark orange and touch fills cyan.
                            DrawPenArea(r);
                        }
                        FillBarAdvancedCondition();
                    }
                } 
            }

            // WM_INPUT is also passed on to the base form after processing.
            base.WndProc(ref m);
        }
        /// <summary>
        /// Appends one line to a file relative to the current directory, and any I/O error is
        /// swallowed.
        /// </summary>
        private static void LogFunction(string contents, string filename = "LogWndProc.txt")
        {
            try
            {
                using (StreamWriter w = File.AppendText(filename))
                {
                    w.WriteLine(contents);
                }
            }
            catch  { }
        }



        /// <summary>
        /// When the current bar is complete, advances _stage, or on the last bar sets PASS and
        /// _testComplete and resets _stage to 0. With 4 areas, completing stage 3 ends the test.
        /// DrawBkgnd then repaints the whole buffer with the next bar, which wipes earlier fills;
        /// after completion it draws nothing because of its own guard. The _testComplete check
        /// keeps PASS from being set twice.
        /// </summary>
        private void FillBarAdvancedCondition()
        {
            if(Areas[_stage].AreaComplete())
            {
                if (_stage == Areas.Length - 1)
                {
                    if ((_stage + 1) >= Areas.Length && _testComplete == false)
                    {
                        Invalidate();
                        _stage = 0;
                        RetMsg = "PASS";
                        _testComplete = true;
                    }
                }
                else
                    _stage++;

                DrawBkgnd();
            }
        }

        private void FormDrawFillBars_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
        {
        }

        /// <summary>
        /// Unregisters the same input kinds Load registered, chosen by the same EventType test;
        /// failures are shown in a message box.
        /// </summary>
        private void FormDrawFillBars_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            try
            {
                if(EventType==EVENT_TYPE_PEN)
                    PenInput.UnregisterPenInput(Handle);
                else if(EventType==EVENT_TYPE_TOUCH)
                    TouchInput.UnregisterTouchInput(Handle);
                else
                {
                    TouchInput.UnregisterTouchInput(Handle);
                    PenInput.UnregisterPenInput(Handle);
                }
                device_manager.DeviceInfoList.Clear();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
        }
        

        /// <summary>
        /// Clamps to 1..Width-2 and 1..Height-2 so edge taps land inside bars whose polygons start
        /// at 0; e.g. on a 1920-wide form x=1920 becomes 1918 and x=0 becomes 1.
        /// </summary>
        private void FineTunePoint(ref int x, ref int y)
        {
            if (x < 1) x = 1;
            if (x >= this.Width - 1) x = this.Width - 2;
            if (y < 1) y = 1;
            if (y >= this.Height - 1) y = this.Height - 2;
        }
        /// <summary>
        /// Each contact is converted to pixels (Normalized.X 0.5 on a 1920-wide form gives 960) and
        /// tested against the current bar, and each test overwrites inArea, so only the last
        /// contact decides.
        /// </summary>
        private void CheckPointsInArea(Drawing.SelsaTia.TouchReport r,ref bool inArea)
        {
            for (int i = 0; i < r.NumTouches ; i++)
            {
                int X = (int)Math.Ceiling((float)r.Points[i].Normalized.X * this.Width);
                int Y = (int)Math.Ceiling((float)r.Points[i].Normalized.Y * this.Height);
                FineTunePoint(ref X, ref Y);

                // Passing 4 vertices relies on every area being a quadrilateral, which holds for
                // the rectangles and diagonal bands built here.
                inArea = PositionAlgorithmHelper.PositionPnpoly(Areas[_stage].AreaByPoints,
                                                                new Point(X, Y), 4);
            }
        }

        private void CheckPenPointsInArea(Drawing.SelsaTia.PenReport r,ref bool inArea)
        {
            int X = (int)Math.Ceiling((float)r.NormalizedPosition.X * this.Width);
            int Y = (int)Math.Ceiling((float)r.NormalizedPosition.Y * this.Height);
            FineTunePoint(ref X, ref Y);

            inArea = PositionAlgorithmHelper.PositionPnpoly(Areas[_stage].AreaByPoints, 
                                                            new Point(X, Y), 4);
        }

        /// <summary>
        /// A non-null result from GetNeedDrawArea is taken as a sign that slices changed, and every
        /// slice flagged Filled is then repainted cyan. A null buffer makes g null, and the
        /// resulting exception is swallowed.
        /// </summary>
        private void DrawArea(Drawing.SelsaTia.TouchReport r)
        {
            for (int i = 0; i < r.NumTouches; i++)
            {
                int X = (int)Math.Ceiling((float)r.Points[i].Normalized.X * this.Width);
                int Y = (int)Math.Ceiling((float)r.Points[i].Normalized.Y * this.Height);
                FineTunePoint(ref X, ref Y);

                PointF[] area = Areas[_stage].GetNeedDrawArea(new Point(X, Y));
                if (area != null)
                {
                    foreach (var d in Areas[_stage].Slices)
                    {
                        if (d.Filled == true)
                        {
                            try
                            {
                                Graphics g = _BGfx?.Graphics;
                                g.FillPolygon(Brushes.Cyan, d.AreaByPoints);
                            }
                            catch { }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same as DrawArea for the single pen position, painting in dark orange.
        /// </summary>
        private void DrawPenArea(Drawing.SelsaTia.PenReport r)
        {
            int X = (int)Math.Ceiling((float)r.NormalizedPosition.X * this.Width);
            int Y = (int)Math.Ceiling((float)r.NormalizedPosition.Y * this.Height);
            FineTunePoint(ref X,ref Y);

            PointF[] area = Areas[_stage].GetNeedDrawArea(new Point(X, Y));
            if(area != null)
            {
                foreach (var d in Areas[_stage].Slices)
                {
                    if (d.Filled == true)
                    {
                        try
                        {
                            Graphics g = _BGfx?.Graphics;
                            g.FillPolygon(Brushes.DarkOrange, d.AreaByPoints);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Resets the current bar's slices and repaints the background and bar, erasing its fills
        /// from the buffer.
        /// </summary>
        private void ClearAreas()
        {
            Areas[_stage].ClearSliceAreas();
            DrawBkgnd();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The drawing buffer is disposed with the form.
            if (disposing) _BGfx?.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// No Interval is set, so the timer uses the WinForms default of 100 ms.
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
            // FormDrawFillBars
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(782, 496);
            this.Controls.Add(this.lblFillStatus);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "FormDrawFillBars";
            this.Text = "FormDrawFillBars";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormDrawFillBars_FormClosed);
            this.Load += new System.EventHandler(this.FormDrawFillBars_Load);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.FormDrawFillBars_Paint);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.FormDrawFillBars_KeyPress);
            this.ResumeLayout(false);

        }
        #endregion




        /// <summary>
        /// Remaining time uses whole elapsed seconds, e.g. TimeLimit 30 after 12,500 ms gives 30 -
        /// 12 = 18. At zero, before completion, it records the timeout in RetMsg and sets
        /// _closeForm, so the next tick calls ReturnMsg, which keeps that message. The else branch
        /// restores the normal label colours and clears RetMsg whenever the red timeout style is
        /// showing.
        /// </summary>
        private void DisplayDrawStatus()
        {
            long remainingTime = TimeLimit - TimeStart.ElapsedMilliseconds / 1000;
            if (remainingTime < 0) remainingTime = 0;
            string ErrorString = "";

            if (remainingTime <= 0)
            {
                if (_testComplete == false)
                {
                    RetMsg = "FAIL (Time is up.)";
                    ErrorString = "Time is up !! Press [ESC] key to exit.\r\n";
                    _closeForm = true;
                    _testTimeout = true;

                    lblFillStatus.ForeColor = System.Drawing.Color.White;
                    lblFillStatus.BackColor = System.Drawing.Color.DarkRed;
                }
            }
            else
            {
                if (lblFillStatus.BackColor == System.Drawing.Color.DarkRed)
                {
                    lblFillStatus.ForeColor = System.Drawing.Color.Yellow;
                    lblFillStatus.BackColor = System.Drawing.Color.Black;
                    RetMsg = "";
                }
            }

            // The label shows the timeout prefix, if any, and then the countdown for the active
            // input kind.
            if (EventType == EVENT_TYPE_PEN)
                lblFillStatus.Text = ErrorString + "Pen Drawing Test:  "
                                     + "Time Left : " + remainingTime + " sec";
            else
                lblFillStatus.Text = ErrorString + "Touch Drawing Test:  "
                                     + "Time Left : " + remainingTime + " sec";
        }

        /// <summary>
        /// Skipped once a timeout message is set; otherwise it resets the label and RetMsg,
        /// repaints, draws the first bar and restarts the clock.
        /// </summary>
        private void ClearDrawing()
        {
            if (!RetMsg.Contains("Time is up"))
            {
                lblFillStatus.Text = "";
                lblFillStatus.ForeColor = System.Drawing.Color.Yellow;
                lblFillStatus.BackColor = System.Drawing.Color.Black;

                PntRaw1 = new Point[MAX_FINGERS];
                Pnt1 = new Point[MAX_FINGERS];
                RetMsg = "";
                this.Refresh();

                DrawBkgnd();

                TimeStart.Restart();
            }
        }


        /// <summary>
        /// Repaints the whole buffer with the background colour or image, then fills the bar
        /// polygon. The image is reloaded from file on every call, and its top-left pixel becomes
        /// the form BackColor. If loading fails, BackColor turns black but the buffer is not
        /// cleared.
        /// </summary>
        private void DrawPathAndBkgnd(PointF[] area, Color color)
        {
            Graphics g = _BGfx?.Graphics;

            if (BackGroundType == BACKGROUND_COLOR)
            {
                using(SolidBrush brush = new SolidBrush(Color.FromArgb(BackgroundColorR, BackgroundColorG, BackgroundColorB)))
                {
                    g.FillRectangle(brush, 0, 0, this.Width, this.Height);
                }
            }

            if (BackGroundType == BACKGROUND_IMAGE)
            {
                try
                {
                    using (Image image = Image.FromFile(BmpImage))
                    using (Bitmap a = new Bitmap(image))
                    {
                        this.BackColor = a.GetPixel(0, 0);
                        g.DrawImage(image, 0, 0);
                    }
                }
                catch
                {
                    this.BackColor = Color.FromArgb(0, 0, 0);
                }
            }

            using (SolidBrush brush = new SolidBrush(color))
                g.FillPolygon(brush, area);
        }

        /// <summary>
        /// Draws nothing once the test is complete, so the final screen keeps its fills.
        /// </summary>
        private void DrawBkgnd()
        {
            if(_stage < Areas.Length && !_testComplete)
            {
                if (TransparentPath)
                    DrawFrameAndBkgnd(Areas[_stage].AreaByPoints);
                else
                    DrawPathAndBkgnd(Areas[_stage].AreaByPoints, Color.Gray);
            }
        }

        /// <summary>
        /// Same background handling as DrawPathAndBkgnd, but outlines the bar with a 1-pixel green
        /// pen, and in colour mode it also sets BackColor.
        /// </summary>
        private void DrawFrameAndBkgnd(PointF[] area)
        {
            Graphics g = _BGfx?.Graphics;

            if (BackGroundType == BACKGROUND_COLOR)
            {
                BackColor = Color.FromArgb(BackgroundColorR, BackgroundColorG, BackgroundColorB);

                using(SolidBrush brush = new SolidBrush(Color.FromArgb(BackgroundColorR, BackgroundColorG, BackgroundColorB)))
                {
                    g.FillRectangle(brush, 0, 0, this.Width, this.Height);
                }
            }

            if (BackGroundType == BACKGROUND_IMAGE)
            {
                try
                {
                    using (Image image = Image.FromFile(BmpImage))
                    using (Bitmap a = new Bitmap(image))
                    {
                        BackColor = a.GetPixel(0, 0);
                        g.DrawImage(image, 0, 0);
                    }
                }
                catch
                {
                    BackColor = Color.FromArgb(0, 0, 0);
                }
            }

            using(Pen pen = new Pen(Color.ForestGreen, 1))
            {
                g.DrawPolygon(pen, area);
            }
        }

        /// <summary>
        /// Returns black for bright colours and white for dark ones; e.g. pure red gives 0.299,
        /// which is not above 0.5, so the result is white.
        /// </summary>
        private Color ContrastColor(Color color)
        {
            int d = 0;

            // Counting the perceptive luminance - human eye favors green color... 
            double a = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255;

            if (a > 0.5)
                d = 0; // bright colors - black font
            else
                d = 255; // dark colors - white font

            return Color.FromArgb(d, d, d);
        }

        /// <summary>
        /// E.g. a 1920-pixel width with a 108-pixel bar gives x edges 0, 108, 1812 and 1920.
        /// </summary>
        private void SetCoordinate()
        {
            _x0 = 0; _x1 = DwPathWid;
            _x2 = this.Width - DwPathWid; _x3 = this.Width;

            _y0 = 0; _y1 = DwPathHei;
            _y2 = this.Height - DwPathHei; _y3 = this.Height;
        }

        /// <summary>
        /// Builds six stages: the top, right, bottom and left edge bars, then two diagonal bands.
        /// For vertical bars the slice value is scaled with integer arithmetic, e.g. 40*1080/1920 =
        /// 22. The diagonal value is the hypotenuse, sqrt(40²+22²) = sqrt(2084), truncated to 45.
        /// </summary>
        private void SetRectangleAndCrossArea()
        {
            int width = _x3;
            int height = _y3;

            float x = _x0;
            float y = _y0;
            float w = _x3 - _x0;
            float h = _y1 - _y0;

            RectangleF rect = new RectangleF(x, y, w, h);

            Areas[0] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Horizontal, SliceSizeOfBar);

            x = _x2;
            y = _y0;
            w = _x3 - _x2;
            h = _y3 - _y0;

            rect = new RectangleF(x, y, w, h);

            Areas[1] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Vertical, SliceSizeOfBar * height / width);

            x = _x0;
            y = _y2;
            w = _x3 - _x0;
            h = _y3 - _y2;

            rect = new RectangleF(x, y, w, h);

            Areas[2] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Horizontal, SliceSizeOfBar);

            x = _x0;
            y = _y0;
            w = _x1 - _x0;
            h = _y3 - _y0;

            rect = new RectangleF(x, y, w, h);

            Areas[3] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Vertical, SliceSizeOfBar * height / width);

            // Quad from near the top-left corner to the bottom-right corner, one bar thick: top
            // edge after the left bar, right edge above the bottom bar, bottom edge before the
            // right bar, left edge below the top bar.
            PointF aPoint = new PointF(_x1, _y0);
            PointF bPoint = new PointF(_x3, _y2);
            PointF cPoint = new PointF(_x2, _y3);
            PointF dPoint = new PointF(_x0, _y1);

            PointF[] slashPoints = { aPoint, bPoint, cPoint, dPoint };
            int slashSlices = (int)Math.Sqrt(Math.Pow(SliceSizeOfBar, 2) + Math.Pow(SliceSizeOfBar * height / width, 2));
            Areas[4] = new SlashWithSlices(slashPoints, SlashWithSlices.SlashType.BackSlash, slashSlices);


            // The mirrored quad, running from the top-right corner to the bottom-left corner.
            aPoint = new PointF(_x2, _y0);
            bPoint = new PointF(_x0, _y2);
            cPoint = new PointF(_x1, _y3);
            dPoint = new PointF(_x3, _y1);

            PointF[] backSlashPoints = { aPoint, bPoint, cPoint, dPoint };

            Areas[5] = new SlashWithSlices(backSlashPoints, SlashWithSlices.SlashType.Slash, slashSlices);

        }
        /// <summary>
        /// Builds the two diagonal bands as stages 0 and 1, with the same points and slice value as
        /// stages 4 and 5 of SetRectangleAndCrossArea.
        /// </summary>
        private void SetCrossArea()
        {
            int width = _x3;
            int height = _y3;

            PointF aPoint = new PointF(_x1, _y0);
            PointF bPoint = new PointF(_x3, _y2);
            PointF cPoint = new PointF(_x2, _y3);
            PointF dPoint = new PointF(_x0, _y1);

            PointF[] slashPoints = { aPoint, bPoint, cPoint, dPoint };

            int slashSlices = (int)Math.Sqrt(Math.Pow(SliceSizeOfBar, 2) + Math.Pow(SliceSizeOfBar * height / width, 2));
            Areas[0] = new SlashWithSlices(slashPoints, SlashWithSlices.SlashType.BackSlash, slashSlices);

            aPoint = new PointF(_x2, _y0);
            bPoint = new PointF(_x0, _y2);
            cPoint = new PointF(_x1, _y3);
            dPoint = new PointF(_x3, _y1);

            PointF[] backSlashPoints = { aPoint, bPoint, cPoint, dPoint };

            Areas[1] = new SlashWithSlices(backSlashPoints, SlashWithSlices.SlashType.Slash, slashSlices);
        }
        /// <summary>
        /// Builds the four edge bars as stages 0 to 3 in the order top, right, bottom, left.
        /// </summary>
        private void SetRectangleArea()
        {
            int width = _x3;
            int height = _y3;

            float x = _x0;
            float y = _y0;
            float w = _x3 - _x0;
            float h = _y1 - _y0;

            RectangleF rect = new RectangleF(x, y, w, h);
            Areas[0] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Horizontal, SliceSizeOfBar);

            x = _x2;
            y = _y0;
            w = _x3 - _x2;
            h = _y3 - _y0;

            rect = new RectangleF(x, y, w, h);
            Areas[1] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Vertical, SliceSizeOfBar * height / width);

            x = _x0;
            y = _y2;
            w = _x3 - _x0;
            h = _y3 - _y2;

            rect = new RectangleF(x, y, w, h);
            Areas[2] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Horizontal, SliceSizeOfBar);

            x = _x0;
            y = _y0;
            w = _x1 - _x0;
            h = _y3 - _y0;

            rect = new RectangleF(x, y, w, h);
            Areas[3] = new RectangleWithSlices(rect, RectangleWithSlices.BarDirection.Vertical, SliceSizeOfBar * height / width);
        }

        /// <summary>
        /// Areas must already be sized to match PatternType, since each builder writes fixed
        /// indexes.
        /// </summary>
        private void SetDrawArea()
        {
            switch (PatternType)
            {
                case PATTERN_RECTANGLE:
                    SetRectangleArea();
                    break;
                case PATTERN_SLASH:
                    SetCrossArea();
                    break;
                case PATTERN_RECTANGLE_SLASH:
                    SetRectangleAndCrossArea();
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Holds the point-in-polygon test used to check input against a bar.
    /// </summary>
    public class PositionAlgorithmHelper
    {
        /// <summary>
        /// Even-odd ray casting tests only the first nvert vertices. For each edge that straddles
        /// the point's y and whose crossing lies right of the point, c is incremented, and an odd
        /// total means inside. E.g. square (0,0),(10,0),(10,10),(0,10) with point (5,5): only the
        /// right edge crosses at x=10 &gt; 5, so c=1 and the result is true. Points exactly on an
        /// edge may fall either way.
        /// </summary>
        public static bool PositionPnpoly(PointF[] area, Point point, int nvert = 4)
        {
            int i, j;
            int c = 0;
            for (i = 0,j = nvert - 1;i < (nvert);j = i++)
            {
                if( ((area[i].Y > point.Y) != (area[j].Y > point.Y)) &&
                    (point.X < (area[j].X - area[i].X) * (point.Y - area[i].Y) / (area[j].Y - area[i].Y) + area[i].X) )
                {
                    c = 1 + c;
                }
            }
            if(c % 2 == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
    }
}
