/*
 * Runs a timed pen drawing test on a borderless, maximized, topmost form. WndProc turns raw pen
 * input into PenReport batches and queues them in PenReportToDrawList under GraphicLock.
 * RefreshTimer drains that queue every 30 ms, painting one dot per tip-down report straight onto
 * the form. A separate WinForms timer counts down TimeLimit seconds from the last ClearDrawing and
 * closes the form when time runs out; ESC or the Exit menu item also close it. On close, RetMsg
 * says PASS if at least one tip-down report was drawn and Fail otherwise.
 */
#define DEBUG

using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Threading;
using System.Timers;
using System.Drawing;
using System.Diagnostics;
using Timer = System.Timers.Timer;

using Drawing.Device;
using Drawing.WindowsUsb;
using Drawing.Win32Api;
using Drawing.SelsaTia;

namespace Drawing
{
    public partial class FormFreePenDrawing : Form
    {
        public bool GridBkgnd;

        /// <summary>
        /// Only the value 1 makes Load register pen input through PenInput; WndProc handles
        /// WM_INPUT whatever the value.
        /// </summary>
        public int EventType; //1=Windows Ink  2=RawInput
        public int DwPattern; 
        public  int DwPathWid ;
        public  int DwPathHei ;
        public int TpWidth;
        public int TpHeight;
        public int Fingers = 1;
        /// <summary>
        /// Seconds allowed, counted from the last ClearDrawing; DisplayDrawStatus compares it with
        /// whole elapsed seconds.
        /// </summary>
        public int TimeLimit;
        public int FailLimit;
        /// <summary>
        /// Read once in Load; a value other than 0, 1 or 2 matches no case, so the designer's black
        /// background stays and no grid is drawn.
        /// </summary>
        public int BackGroundType = 2;//0 = Color  1=Bitmap  2=Grid
        /// <summary>
        /// Used only when BackGroundType is 0; the resulting BackColor also decides the ink color
        /// through ContrastColor.
        /// </summary>
        public int BackgroundColorR = 0;
        public int BackgroundColorG = 0;
        public int BackgroundColorB = 0;
        /// <summary>
        /// File path passed to Image.FromFile when BackGroundType is 1.
        /// </summary>
        public string BmpImage = null;
        /// <summary>
        /// Result text for the caller to read after the form closes; only ReturnMsg sets it.
        /// </summary>
        public string RetMsg ="";
        
        /// <summary>
        /// Set by DrawPenReport as soon as one tip-down report is drawn; ClearDrawing does not
        /// reset it, so one dot anywhere in the session gives PASS.
        /// </summary>
        bool FreeDrawPass =false;

        /// <summary>
        /// Restarted by ClearDrawing, so the countdown starts over after each clear.
        /// </summary>
        Stopwatch TimeStart = new Stopwatch();//Time Count
        /// <summary>
        /// _closeForm is set by DisplayDrawStatus when time runs out, and the next tick then closes
        /// the form; _timerBusy lets a tick skip while another is marked running.
        /// </summary>
        private bool _closeForm;
        private bool _timerBusy;

        /// <summary>
        /// Opened by WndProc on the first pen raw-input message; stays null or NullDevice until an
        /// open succeeds.
        /// </summary>
        SolroviaPenDevice _devicePen = null;

        DeviceManager device_manager = new DeviceManager();

        Timer RefreshTimer;        
        /// <summary>
        /// Filled by WndProc and emptied by RefreshTimer_Elapsed, both under GraphicLock; 100 is
        /// only the initial capacity.
        /// </summary>
        List<PenReport> PenReportToDrawList;
        readonly object GraphicLock = new object();
        /// <summary>
        /// Created once in Load by CreateGraphics, so the form does not keep dots drawn through it
        /// and the next repaint wipes them.
        /// </summary>
        Graphics _ThisGraphics;
        /// <summary>
        /// Sized to the form in Load; DrawGrid paints into it and makes it the BackgroundImage.
        /// </summary>
        Bitmap _BackgroundImg;

        public FormFreePenDrawing()
        {
            InitializeComponent();
            PenReportToDrawList = new List<PenReport>(100);

            // A System.Timers.Timer, through the alias above, and separate from the designer's
            // WinForms timerCheck.
            RefreshTimer = new Timer();
            RefreshTimer.Interval = 30;// refresh 30 ms = 33.3 hz
            RefreshTimer.Elapsed += this.RefreshTimer_Elapsed;
            RefreshTimer.SynchronizingObject = this;
            RefreshTimer.AutoReset = true;
            RefreshTimer.Enabled = true;

            this.Location = new Point( 0, 0);
            WindowState = FormWindowState.Maximized;
            // set borderless
            FormBorderStyle = FormBorderStyle.None;

            this.ContextMenu = new ContextMenu();
            // Exit goes through ReturnMsg so RetMsg is set before closing; Clear erases the dots
            // and restarts the countdown.
            this.ContextMenu.MenuItems.Add("Exit", delegate { ReturnMsg(); });
            this.ContextMenu.MenuItems.Add("Clear", delegate { ClearDrawing(); });
            
            TopMost = true;

            this.SetStyle(ControlStyles.UserPaint, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.DoubleBuffer, true);
            this.UpdateStyles();
        }

        private void FormFreeDrawing_Load(object sender, EventArgs e)
        {
            // Kept for the whole session: RefreshTimer_Elapsed draws every dot through it, and
            // FormClosed disposes it.
            _ThisGraphics = this.CreateGraphics();
            _ThisGraphics.SmoothingMode =System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            this.DoubleBuffered= true;

            _BackgroundImg = new Bitmap(this.Width, this.Height);

            switch(BackGroundType) 
            {
                 case 2:
                    // The grid appears only when GridBkgnd is set, even with the default type 2.
                    if (this.GridBkgnd) DrawGrid();
                    break;                  
                 case 1:  
                    this.BackgroundImage = Image.FromFile(BmpImage);                 
                    break;
                 case 0:               
                    this.BackColor = Color.FromArgb(BackgroundColorR, BackgroundColorG, BackgroundColorB);                                                       
                    break;               
            }
            
            if (EventType == 1)
            {
                PenInput.RegisterPenInput(this.Handle);
            }

            // Centers the status label horizontally and places it 2 pixels below DwPathHei.
            int x = (this.Width - lblFillStatus.Width) / 2;
            int y = this.DwPathHei+2;
            lblFillStatus.Location = new Point(x, y);

            //start draw test, and record start time
            timerCheck.Enabled = true;
            lblFillStatus.Visible = true;
            // Scans devices first so WndProc can find a raw-input device path in DeviceInfoList
            // when it opens the pen.
            device_manager.ScanDeviceControlList();
            // Starts the countdown; the first timer tick then shows the time left.
            ClearDrawing();
        }

        private void timerCheck_Tick(object sender, EventArgs e)
        {
            // A tick is skipped while the previous one is marked busy, unless a close is pending.
            if (!_closeForm && _timerBusy)
                return;
            _timerBusy = true;
            // The close runs one tick after DisplayDrawStatus flags it, through ReturnMsg.
            if (_closeForm)
                ReturnMsg();
            else
                DisplayDrawStatus();
            _timerBusy = false;
        }

        private void DisplayDrawStatus()
        {
            // Whole seconds left. With TimeLimit 30 and 12,500 ms elapsed, 12,500 / 1000 is 12, so
            // 18 is shown; at 30,000 ms the value reaches 0 and the close is flagged.
            long ss = this.TimeLimit - TimeStart.ElapsedMilliseconds / 1000;
            if (ss <= 0)
            {
                _closeForm = true;
            }

            string nM = "Pen Free Drawing Test:  " + "\r\n"
                + "Time Left : " + ss + " sec";                

            lblFillStatus.Text = nM;       
        }

        private void FormFreePenDrawing_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                // If unregistering fails, the message is shown and the disposal below still runs.
                PenInput.UnregisterPenInput(this.Handle);                
            }catch(Exception ex)
            {
                 MessageBox.Show(ex.Message);
            }

            if (_ThisGraphics != null)
                _ThisGraphics.Dispose();
            if (_BackgroundImg != null)
                _BackgroundImg.Dispose();
        }

        private void FormFreePenDrawing_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Space clears the drawing and restarts the countdown; ESC ends the test with its
            // current result.
            if (e.KeyChar == ' ')
                ClearDrawing();
            if (e.KeyChar == (char)27) // ESC key 
                ReturnMsg();
        }

        private void ReturnMsg() 
        {
            // Both timers are stopped first, so no status tick or redraw runs while the form
            // closes.
            timerCheck.Enabled = false;  
            RefreshTimer.Enabled = false;
            if (FreeDrawPass == false)
                RetMsg = "Fail (Pen Free Drawing)";
            else
                RetMsg = "PASS (Pen Free Drawing)";
            Close();           
        }

        Color ContrastColor(Color color)
        {
            int d = 0;
            // Counting the perceptive luminance - human eye favors green color... 
            double luminance = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255;
            // The default black BackColor gives luminance 0 and so white dots; pure white
            // (255,255,255) gives 0.299 + 0.587 + 0.114 = 1.0 and black dots.
            if (luminance > 0.5)
                d = 0; // bright colors - black font
            else
                d = 255; // dark colors - white font
            return Color.FromArgb(d, d, d);
        }       

        void DrawGrid()
        {	
            // A touch size of 0 or 1 in either direction leaves the background without a grid.
            if ((TpHeight <= 1) || (TpWidth <= 1))
                return;
            int columnCount = TpWidth;
            int rowCount = TpHeight;
            // Both counts are scaled down by ten when either is too large: TpWidth 80 and TpHeight
            // 50 give 8 columns and 5 rows.
            if (rowCount > 45 || columnCount > 64)
            {
                columnCount = (int)Math.Round(TpWidth / 10.0F);
                rowCount = (int)Math.Round(TpHeight / 10.0F);
            }

            // The extra 2 pixels make neighboring cells overlap, so integer division leaves no
            // gaps. For example, a 1000-pixel width over 8 columns gives 127-pixel cells placed
            // every 125 pixels.
            int rectWidth = this.Width / columnCount + 2;
            int rectHeight = this.Height / rowCount + 2;

            Graphics g = Graphics.FromImage(_BackgroundImg);
            for (int c = 0; c < columnCount; c++)
            {
                for (int r = 0; r < rowCount; r++)
                {
                    int recX = c * this.Width / columnCount;
                    int recY = r * this.Height / rowCount;

                    // Cells alternate between two dark grays in a checkerboard, chosen by the
                    // parity of row plus column.
                    using (SolidBrush br = new SolidBrush(((r + c) % 2 == 0) ? Color.FromArgb(30, 30, 30) : Color.FromArgb(75, 75, 75)))
                        g.FillRectangle(br, recX, recY, rectWidth, rectHeight);
                }
            }
            g.Dispose();

            // Assigning the bitmap as BackgroundImage makes the grid visible, and Invalidate later
            // repaints it.
            this.BackgroundImage = _BackgroundImg;
        }
        void DrawPenReport( Graphics g, PenReport report)
        {
            // Reports with the tip up draw nothing and do not count toward a pass.
            if (report.Tip)
            {
                // Radius grows with pressure from 1 to 5 pixels: NormalizedPressure 0.5 gives 0.5
                // * 4 + 1 = 3.
                int pressurerange = (int)Math.Round(report.NormalizedPressure * 4.0 + 1.0);
                int radius = pressurerange;
               
                // Normalized coordinates are mapped onto the form's full width and height.
                int x = (int)Math.Round(report.NormalizedPosition.X * this.Width);
                int y = (int)Math.Round(report.NormalizedPosition.Y * this.Height);

                // The ink contrasts with BackColor, not with the grid or bitmap drawn over it.
                using (Brush brsh = new SolidBrush(ContrastColor(this.BackColor)))
                    g.FillEllipse(brsh, x - radius, y - radius, radius * 2, radius * 2);
                FreeDrawPass = true;
            }
        }
              
        // clear drawing
        public void ClearDrawing()
        {
            lock (GraphicLock)
            {     
                // Invalidating repaints the background, which erases the dots drawn through
                // _ThisGraphics because the form does not keep them.
                this.Invalidate(); 
            }
            TimeStart.Restart();          
        }

        /// <summary>
        /// Runs every 30 ms on the form's thread (SynchronizingObject). GraphicLock keeps WndProc
        /// from adding reports while the list is drawn and cleared.
        /// </summary>
        void RefreshTimer_Elapsed(object sender, ElapsedEventArgs e)
        {            
            lock (GraphicLock)
            {
                foreach (PenReport report in PenReportToDrawList)
                {                    
                    DrawPenReport(_ThisGraphics, report);
                }

                // Update makes the form handle any pending repaint at once; it is called only when
                // this batch had reports.
                if (PenReportToDrawList.Count > 0) 
                    this.Update();                

                PenReportToDrawList.Clear();   // drawn points are cleared so they are not redrawn
            }

        }

    #region WndProc
        protected override void WndProc(ref Message m)
        {
            const int WM_UPDATEUISTATE = 0x0128;
            // WM_UPDATEUISTATE is swallowed and never reaches the base form.
            if (m.Msg == WM_UPDATEUISTATE)
            {         
                return;
            }
            const int WM_INPUT = 0x00FF;
            switch (m.Msg)
            {                
                case WM_INPUT:
                {
                        RawInputInfo info = RawInputInfo.FromMessage(ref m);
                        if (info != null)
                        {
                            //2 = pen
                            if (info.RawInputReport[0] == 2)
                            {
                                // The pen device is opened from info.DevicePathName and the
                                // scanned DeviceInfoList on the first pen report, and retried on
                                // later reports while it is still NullDevice.
                                if ((_devicePen == null) || (_devicePen == SolroviaPenDevice.NullDevice))
                                {

                                     SolroviaPenDevice.TryOpenSolroviaPenDevice(device_manager.DeviceInfoList, info.DevicePathName, ref _devicePen);
                                }
                                // If no device could be opened, the method returns without calling
                                // base.WndProc.
                                if (_devicePen == null)
                                {
                                     return;
                                }
                                // Link collections are parsed on every pen message, before
                                // GetPenReports decodes the report with the device.
                                _devicePen.ParseHidLinkCollectionNodes();
                                PenReport[] reports = PenInput.GetPenReports(info, _devicePen);
                                if (reports != null)
                                {
                                    lock (GraphicLock)
                                    {
                                        // Only queued here; the next RefreshTimer tick draws them.
                                        PenReportToDrawList.AddRange(reports);
                                    }
                                }
                            }
                        }
                }
                break;                
            }
            base.WndProc(ref m);
        }
        #endregion
    }
}
