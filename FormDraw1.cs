/*
 * Runs a full-screen pen or touch drawing test on a RealTimeStylus and leaves the outcome as text
 * in RetMsg. In the path tests, each packet is mapped from ink units to pixels and checked against
 * corner squares, edge strips and diagonal bands, and the result is added as a letter to a status
 * string for that finger. A path counts as done when that string holds a corner-letter-corner run.
 * The summed percentage, the error flags and the remaining chances then drive the status label,
 * the repainting of finished paths and the moment the form closes. In touch free draw, strokes go
 * into a back buffer that a fast timer pushes to the screen, and any touch packet marks the test
 * as passed. Load must run first, because it sizes the paths, builds the geometry and allocates
 * the per-finger arrays through ClearDrawing before any timer or stylus data uses them.
 */
using Microsoft.StylusInput;
using Microsoft.StylusInput.PluginData;
using Microsoft.Ink;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;


namespace Drawing
{
    /// <summary>
    /// Acts as its own asynchronous RealTimeStylus plug-in, so the stylus callbacks at the end of
    /// the class receive the packets and contact events that feed the path checks.
    /// </summary>
    public class FormDraw1 : Form, IStylusAsyncPlugin
    {

        #region Public Variables
        /// <summary>
        /// Number of contacts the path test tracks. It sizes every per-finger array in ClearDrawing
        /// and divides each finger's share of the percentage; touch free draw overrides it to 10.
        /// </summary>
        public int Fingers = 1;
        public bool GridBkgnd;
        /// <summary>
        /// 1 selects pen input and 2 selects touch through this plug-in; 0, outside the path tests,
        /// hands touch drawing to a DynamicRenderer.
        /// </summary>
        public int EventType;
        /// <summary>
        /// 0 means free draw. Bit 0 adds the four edge strips and bit 1 adds the two diagonal
        /// bands, so 3 tests all six paths.
        /// </summary>
        public int DwPattern;
        /// <summary>
        /// Path thickness, given in the same units as TpWidth and TpHeight; Load converts it to
        /// pixels only when DwPattern is above zero.
        /// </summary>
        public int DwPathWid;
        public int DwPathHei;
        /// <summary>
        /// Size of the touch-panel grid. Load divides by these values to scale the path thickness,
        /// and DrawGrid uses them as cell counts.
        /// </summary>
        public int TpWidth;
        public int TpHeight;
        /// <summary>
        /// Seconds allowed, measured against TimeStart, which ClearDrawing restarts.
        /// </summary>
        public int TimeLimit;
        /// <summary>
        /// Starting number of chances. LeftChance counts down from this, and the gap between the
        /// two is reported as the fail count.
        /// </summary>
        public int FailLimit;
        /// <summary>
        /// Pen width in pixels for every stroke drawn by this form.
        /// </summary>
        public float PointSize;
        /// <summary>
        /// Result text built during the test and finalised by ReturnMsg just before the form
        /// closes.
        /// </summary>
        public string RetMsg = "";
        public bool DrawingLog = false;
        public bool[] pathFinshed = new bool[20];
        public int pathCount = 0;
        public int BackGroundType = 2; // 0: Color background  1: Image background  2: White background
        public int BackgroundColorR = 0;
        public int BackgroundColorG = 0;
        public int BackgroundColorB = 0;
        /// <summary>
        /// Image file read again on every background draw when BackGroundType is 1.
        /// </summary>
        public string BmpImage = null;
        /// <summary>
        /// When set, paths are outlined in a contrasting colour instead of being filled.
        /// </summary>
        public bool TransparentPath = false;
        #endregion

        #region Private Variables
        /// <summary>
        /// Created in the constructor and enabled in Load once its plug-ins are chosen; ReturnMsg
        /// disposes it before closing.
        /// </summary>
        readonly RealTimeStylus _RealTimeStylus;
        /// <summary>
        /// Window graphics from CreateGraphics. What is drawn here is not kept across a repaint,
        /// which is why the Paint handler redraws the background and resets CheckPercent's
        /// baseline.
        /// </summary>
        Graphics _ThisGraphics;
        DynamicRenderer _dr = null;
        /// <summary>
        /// Path boundaries: _x0 and _x3 are the form's left and right edges, and _x1 and _x2 are
        /// the inner edges of the left and right strips; the y values follow the same pattern for
        /// top and bottom.
        /// </summary>
        int _x0, _x1, _x2, _x3, _y0, _y1, _y2, _y3;
        /// <summary>
        /// Area1 to Area4 are the corner squares at top-left, top-right, bottom-right and
        /// bottom-left; AreaU, AreaD, AreaL and AreaR are the edge strips between them.
        /// </summary>
        Rectangle Area1, Area2, Area3, Area4, AreaU, AreaD, AreaL, AreaR;
        /// <summary>
        /// The back buffer exists only in touch free draw; elsewhere it stays null, so every ?.
        /// call on it does nothing.
        /// </summary>
        BufferedGraphicsContext BGfxContext;
        BufferedGraphics BGfx;
        /// <summary>
        /// SlashBack is the band from top-left to bottom-right and Slash the band from top-right to
        /// bottom-left, each given as four vertices.
        /// </summary>
        Point[] SlashBack, Slash;
        int LeftChance;
        /// <summary>
        /// Highest value in ErrFlag, kept current by SetErrFlag; above 50 the status turns red.
        /// </summary>
        int ErrFlagAll;
        /// <summary>
        /// PercentAll1 is the running total from ChkPathFinished, and PercentAll0 is the value
        /// CheckPercent last acted on.
        /// </summary>
        float PercentAll0, PercentAll1;
        float[] Percent0, Percent1;
        /// <summary>
        /// Replaced on each StylusDown. Its starting value of Mouse keeps the path test ignoring
        /// packets until a stylus or touch contact comes down.
        /// </summary>
        TabletDeviceKind _TabletKind = TabletDeviceKind.Mouse;
        Tablet _CurrentTablet;
        /// <summary>
        /// PathFinished masks use bit 0 for top, 1 for left, 2 for right, 3 for bottom, 4 for the
        /// backslash band and 5 for the slash band, in the same order as the PathPaint cases.
        /// ErrFlag levels are 0 for none, 50 for back in a corner after an error, 100 for off path,
        /// 200 for a broken line and 250 for too many contacts.
        /// </summary>
        int[] PathFinished0, PathFinished1, ErrFlag;
        /// <summary>
        /// IdLst holds the stylus ids of current contacts in arrival order, and IdxLst holds, at
        /// the same position, the slot each one uses in the per-finger arrays.
        /// </summary>
        List<int> IdLst = new List<int>(), IdxLst = new List<int>();
        /// <summary>
        /// Ten slots, each holding a contact id or -1 when free; free draw uses the slot number for
        /// the point arrays and the pen colour.
        /// </summary>
        int[] ReportId = { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };
        /// <summary>
        /// True while a finger is lifted. ClearDrawing sets every entry to true so that the first
        /// touch counts as a stroke start.
        /// </summary>
        bool[] LineBroken;
        /// <summary>
        /// PntRaw1 keeps the last raw ink point so repeated packets can be skipped; Pnt1 keeps the
        /// last pixel point as the start of the next segment.
        /// </summary>
        Point[] PntRaw1, Pnt1;
        /// <summary>
        /// Stroke colour for an on-path point, chosen by finger slot.
        /// </summary>
        Color[] ColorId = { Color.Blue, Color.Lime, Color.Cyan, Color.Black, Color.White };
        /// <summary>
        /// Per-finger trail: 1 to 4 for corners, U D L R for edges, X and Y for diagonals, O for
        /// off path, T for too many contacts, Z for a stroke start or break, and 0 after a
        /// completed path.
        /// </summary>
        string[] PathStatus;
        /// <summary>
        /// Once _closeForm is set, the next check tick ends the test. _timerBusy stops the timer
        /// and the worker thread from running DisplayDrawStatus at the same time. _formLoad keeps
        /// the Paint handler idle until Load has allocated the arrays.
        /// </summary>
        bool _closeForm = false, _timerBusy = false, FreeDrawPass = false, _formLoad = false;
        System.Diagnostics.Stopwatch TimeStart = new System.Diagnostics.Stopwatch();
        SolroviaDrawingLog log;
        #endregion

        #region Constructor
        /// <summary> 
        /// Constructs a FORM window for RealTimeStylus doing drawing.
        /// </summary>
        public FormDraw1()
        {
            InitializeComponent();
            // The check timer stays off until Load decides whether this mode needs a status loop.
            this.timerCheck.Enabled = false;

            // Set this window to appear in the top-left corner of the primary screen, at the primary 
            // monitor's resolution.
            Location = new Point(0, 0);
            WindowState = FormWindowState.Maximized;
            FormBorderStyle = FormBorderStyle.None;
            this.ContextMenu = new ContextMenu();
            // The menu entries run the same actions as the Space and Esc keys.
            this.ContextMenu.MenuItems.Add("Clear", (s, e) => ClearDrawing());
            this.ContextMenu.MenuItems.Add("Exit", (s, e) => ReturnMsg());
            lblFillStatus.Visible = false;
            lblFillStatus.Text = "";
            lblFillStatus.TextAlign = ContentAlignment.MiddleCenter;
            _RealTimeStylus = new RealTimeStylus(this, false);
            this.TopMost = false;
        }
        #endregion

        #region Form Load and Closed
        void FormDraw_Load(object sender, EventArgs e)
        {
            // Logging is active only when DrawingLog was set before Load.
            log = new SolroviaDrawingLog(DrawingLog);
            _ThisGraphics = this.CreateGraphics();
            _ThisGraphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Canvas for the checkerboard, sized to the maximised form; DrawGrid paints into it
            // once.
            _BackgroundImg = new Bitmap(this.Width, this.Height);
            if (DwPattern > 0)
            {
                // In the path tests this form handles every packet itself, and multi-touch is
                // needed only when more than one finger is tracked.
                _RealTimeStylus.AsyncPluginCollection.Add(this);
                if (this.Fingers > 1)
                    _RealTimeStylus.MultiTouchEnabled = true;
            }
            else if(DwPattern == 0 && EventType == 2)
            {
                // Touch Free Draw
                BGfxContext = BufferedGraphicsManager.Current;
                // The buffer is allocated to match the window's graphics; the temporary Graphics
                // is disposed once the allocation is done.
                using (Graphics g = this.CreateGraphics())
                {
                    BGfx = BGfxContext.Allocate(g, new Rectangle(0, 0, this.Width, this.Height));
                }

                this.DoubleBuffered = true;
                _RealTimeStylus.AsyncPluginCollection.Add(this);
                _RealTimeStylus.MultiTouchEnabled = true;
                // Ten matches the ten ReportId slots and the ten pen colours in TrajectoryPenMap;
                // ClearDrawing then sizes the arrays from it.
                Fingers = 10;
                // The back buffer reaches the screen only through OnPaint, so this timer
                // invalidates about thirty times a second.
                timerFreeDraw.Enabled = true;
                ValueStringFormat = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };
                
            }
            else
            {
                if (EventType == 1)
                {
                    //Pen
                    _RealTimeStylus.AsyncPluginCollection.Add(this);
                    _RealTimeStylus.Enabled = false;
                }
                else if (EventType == 0)
                {
                    //Touch
                    _dr = new DynamicRenderer(this);
                    // The renderer is a synchronous plug-in that draws the ink itself, in cyan;
                    // this form takes no packets in this mode.
                    _dr.Draw(_ThisGraphics);
                    _dr.DrawingAttributes = new DrawingAttributes
                    {
                        Color = Color.Cyan,
                    };
                    _dr.Enabled = true;
                    _RealTimeStylus.SyncPluginCollection.Add(_dr);
                    _RealTimeStylus.MultiTouchEnabled = true;
                    _RealTimeStylus.AllTouchEnabled = true;
                }
            }
            _RealTimeStylus.Enabled = true;

            // Interrupte drawing process
            LeftChance = FailLimit;

            // Setup Draw Area
            if (DwPattern > 0)
            {
                // Converts panel units to pixels and rounds up. For example, DwPathHei 5 with
                // TpHeight 40 on a 1080-pixel-high form gives ceil(5 * 1080 / 40) = 135.
                DwPathHei = (int)Math.Ceiling((float)DwPathHei * this.Height / TpHeight);
                DwPathWid = (int)Math.Ceiling((float)DwPathWid * this.Width / TpWidth);
            }
            // SetArea builds its rectangles from the coordinates, so this call must come first.
            SetCoordinate();
            SetArea();

            // Set status label initial position
            int statusX = (this.Width - lblFillStatus.Width) / 2;
            // Places the label just below the top strip.
            int statusY = _y1 + 2;
            lblFillStatus.Location = new Point(statusX, statusY);
            lblFillStatus.Visible = DwPattern >= 0 && DwPattern <= 3 &&
                         EventType >= 1 && EventType <= 3;
            // ClearDrawing allocates the per-finger arrays, so it must run before _formLoad lets
            // Paint use PathFinished0 and before the check timer starts.
            ClearDrawing();
            _formLoad = true;
            // The status loop runs only for patterns 0 to 3 with event types 1 to 3.
            timerCheck.Enabled = DwPattern >= 0 && DwPattern <= 3 &&
                                 EventType >= 1 && EventType <= 3;
            
        }
        
        void FormDraw1_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closes the log and releases the window graphics and the renderer, if any.
            log.CloseLogFile();
            if (_ThisGraphics != null) _ThisGraphics.Dispose();
            if (_dr != null) _dr.Dispose();
        }
        #endregion

        #region Keyboard and Timer Events
        private void FormDraw_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Press space to clean all lines.
            if (e.KeyChar == ' ') ClearDrawing(); // Space
            // Escape ends the test through the same route as the Exit menu item.
            if (e.KeyChar == 0x1b) ReturnMsg(); // ESC key
        }

        private void timerCheck_Tick(object sender, EventArgs e)
        {
            // A tick that finds the flag busy is skipped unless closing is pending. In that case
            // it goes ahead, so a worker still holding the flag cannot delay the exit.
            if (!_closeForm && _timerBusy) return;
            _timerBusy = true;
            if (_closeForm)
            {
                    Trace.WriteLine("TT Left " + LeftChance);
                    // For example, FailLimit 3 with LeftChance 1 appends " (Fail Counts: 2)". In
                    // free draw, ReturnMsg replaces this text.
                    if (FailLimit > LeftChance)
                        RetMsg += " (Fail Counts: " + (FailLimit - LeftChance) + ")";
                    this.ReturnMsg();
            }
            else if (EventType == 2 && DwPattern == 0)
            {
                // Touch free draw paints its status text in OnPaint, so the label is hidden.
                lblFillStatus.Visible = false;
                DisplayTouchFreeDrawStatus();
            }
            else
            {
                this.DisplayDrawStatus();
            }
            _timerBusy = false;
        }


        #endregion

        #region Private Events
        void DisplayTouchFreeDrawStatus()
        {
            // Whole seconds only: TimeLimit 60 after 12.5 s gives 60 - 12 = 48. OnPaint shows
            // paintStatus on the next free-draw invalidate.
            long freedrawTimeRemain = TimeLimit - TimeStart.ElapsedMilliseconds / 1000;
            
            if (freedrawTimeRemain <= 0)
            {
                _closeForm = true;
            }
            paintStatus = "Touch Free Drawing Test:  \r\nTime Left : " + freedrawTimeRemain + " sec";
        }

        void ReturnMsg()
        {
            this.timerCheck.Enabled = false;
            // Releases the stylus before closing; any exception from that is ignored.
            try { _RealTimeStylus.Dispose(); }
            catch { }
            // Free draw passes only if a touch packet set FreeDrawPass. A path test keeps the text
            // it set, and an empty result means the user quit.
            if (DwPattern == 0 && FreeDrawPass)
                RetMsg = "PASS (Touch Free Drawing)";
            else if (DwPattern == 0 && !FreeDrawPass)
                RetMsg = "FAIL (Touch Free Drawing)";
            else if (RetMsg == "")
                RetMsg = "FAIL (User Canceled)";

            this.Close();
        }
        #endregion

        #region Primary Events
        protected override void WndProc(ref Message m)
        {
            // Messages with this id never reach the base handler.
            if (m.Msg == 0x0128) return;
            base.WndProc(ref m);
        }
        
        private void FormDraw_Paint(object sender, PaintEventArgs e)
        {
            // Before Load finishes, the per-finger arrays are null.
            if (_formLoad)
            {
                // Generate curtain
                DrawBkgnd();
                // Zeroing the baseline makes the next CheckPercent treat every finished path as
                // new and paint it again over the fresh background.
                for (int fingerIdx = 0; fingerIdx < Fingers; fingerIdx++) PathFinished0[fingerIdx] = 0;
                PercentAll0 = 0;
            }
        }

        string paintStatus;
        string logStr;
        StringFormat ValueStringFormat;
        Bitmap _BackgroundImg;
        protected override void OnPaint(PaintEventArgs e)
        {
            // In touch free draw the buffer holds both background and strokes, so it is copied
            // first and the status text is drawn over it.
            BGfx?.Render(e.Graphics);
            // The path tests repaint their background and paths through the Paint event.
            if (DwPattern != 0) base.OnPaint(e);
            if (EventType == 2 && DwPattern == 0) //only touch free drawing test need add this, other items will fillstatus.visible = false.
                e.Graphics.DrawString(paintStatus, lblFillStatus.Font, Brushes.Yellow, new RectangleF(lblFillStatus.Location.X, lblFillStatus.Location.Y,
                    lblFillStatus.Width, lblFillStatus.Height), ValueStringFormat);
        }
        #endregion

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The back buffer is the only resource this form allocates by hand that is released
            // here.
            if (disposing) BGfx?.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblFillStatus;
        /// <summary>
        /// Ticks every 333 ms to refresh the status and to carry out a pending close.
        /// </summary>
        private System.Windows.Forms.Timer timerCheck;
        /// <summary>
        /// Ticks every 33 ms, only in touch free draw.
        /// </summary>
        private System.Windows.Forms.Timer timerFreeDraw;

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblFillStatus = new System.Windows.Forms.Label();
            this.timerCheck = new System.Windows.Forms.Timer(this.components);
            this.timerFreeDraw = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // lblFillStatus
            // 
            this.lblFillStatus.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Bold);
            this.lblFillStatus.ForeColor = System.Drawing.Color.Yellow;
            this.lblFillStatus.Location = new System.Drawing.Point(0, 0);
            this.lblFillStatus.Name = "lblFillStatus";
            this.lblFillStatus.Size = new System.Drawing.Size(400, 65);
            this.lblFillStatus.TabIndex = 0;
            this.lblFillStatus.Text = "Text";
            this.lblFillStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // timerCheck
            // 
            this.timerCheck.Interval = 333;
            this.timerCheck.Tick += new System.EventHandler(this.timerCheck_Tick);
            // 
            // timerFreeDraw
            // 
            this.timerFreeDraw.Interval = 33;
            this.timerFreeDraw.Tick += new System.EventHandler(this.timerFreeDraw_Tick);
            // 
            // FormDraw1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(782, 496);
            this.Controls.Add(this.lblFillStatus);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "FormDraw1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "FormDraw";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormDraw1_FormClosed);
            this.Load += new System.EventHandler(this.FormDraw_Load);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.FormDraw_Paint);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.FormDraw_KeyPress);
            this.ResumeLayout(false);

        }

        #endregion

        #region Private Functions
        /// <summary>
        /// Runs on each check tick and after each completed path. It settles any pending line
        /// break, chooses the status and failure message, lets CheckPercent repaint finished paths,
        /// and writes the label.
        /// </summary>
        void DisplayDrawStatus()
        {
            string drawStatus;
            string pathSts;

            for (int fingerIdx = 0; fingerIdx < this.Fingers; fingerIdx++)
            {
                pathSts = PathStatus[fingerIdx];
                // A trailing path letter means the finger was last seen between corners; the "0"
                // marker follows the corner that completed a path. Each tick feeds a letter back
                // through SetPathTxtIn. If the finger has lifted there, that becomes a
                // broken-line error plus a "Z". If it is still touching, the same character is
                // already at the end and nothing is added.
                string lastChar = pathSts.Substring(pathSts.Length - 1);
                Trace.WriteLine("pathSts: " + pathSts);
                if (!("01234Z".Contains(lastChar) || pathSts == "0"))
                {
                    SetPathTxtIn(lastChar, fingerIdx);
                }
            }

            // Display status
            long drawTimeRemain = TimeLimit - TimeStart.ElapsedMilliseconds / 1000;
            if (drawTimeRemain < 0) drawTimeRemain = 0;

            string stsLbl = "";
            // A flag above 50 means some finger is off path, broken or over the contact count. A
            // finger that has returned to a corner sits at 50 and does not trigger this.
            if (ErrFlagAll > 50 || drawTimeRemain <= 0)
            {
                if(drawTimeRemain <= 0)
                {
                    RetMsg = "FAIL (Time is up.)";
                    stsLbl = "Time is up !! Press [ESC] key to exit.\r\n";
                    _closeForm = true;
                }
                else if (IdLst.Count > Fingers)
                {
                    RetMsg = "FAIL";
                    if (LeftChance > 0) stsLbl = "Too many fingers.\r\n";
                    else
                    {
                        stsLbl = "Up to the limits. Press [ESC] to exit.\r\n";
                        _closeForm = true;
                    }
                }
                else
                {
                    RetMsg = "FAIL";
                    if (LeftChance > 0) stsLbl = "Re-draw or press [SPACE] to retry again.\r\n";
                    else
                    {
                        stsLbl = "Up to the limits. Press [ESC] to exit.\r\n";
                        _closeForm = true;
                    }
                }
                // White on dark red marks the failed state, and the branch below uses that colour
                // to detect leaving it.
                lblFillStatus.ForeColor = Color.White;
                lblFillStatus.BackColor = Color.DarkRed;
            }
            else if (lblFillStatus.BackColor == Color.DarkRed)
            {
                // Leaving the failed state restores the normal colours and drops the "FAIL" text.
                lblFillStatus.ForeColor = Color.Yellow;
                lblFillStatus.BackColor = Color.Black;
                RetMsg = "";
            }

            // Finished paths are repainted only while time and chances remain.
            if (drawTimeRemain > 0 && LeftChance > 0) CheckPercent();

            if (EventType == 1)
            {
                drawStatus = stsLbl +
                    "Pen Drawing Test:  " + PercentAll1.ToString("F0") + "%  Finished\r\n" +
                    "(Fail Counts: " + (FailLimit - LeftChance) + ")  Time Left : " + drawTimeRemain + " sec";
            }
            else
            {
                drawStatus = stsLbl +
                    "Touch Drawing Test:  " + PercentAll1.ToString("F0") + "%  Finished\r\n" +
                    "(Fail Counts: " + (FailLimit - LeftChance) + ")  Time Left : " + drawTimeRemain + " sec";
            }

            lblFillStatus.Text = drawStatus;
        }

        void CheckPercent()
        {
            // Skips the scan while the total has moved by less than half a percent since the last
            // repaint.
            if (Math.Abs(PercentAll1 - PercentAll0) < 0.5) return;

            for (int fingerIdx = 0; fingerIdx < Fingers; fingerIdx++)
            {
                int pathIdx = 0;
                // XOR leaves only the paths whose state changed. For example, old 0b0001 and new
                // 0b0101 give 0b0100, which is bit 2, the right strip.
                int pathIdxCode = PathFinished1[fingerIdx] ^ PathFinished0[fingerIdx];
                if (pathIdxCode == 0) continue;
                // The baseline is updated for this finger even when the path is not painted yet,
                // so a path shared by several fingers is painted when the last finger's own change
                // reaches it.
                PathFinished0[fingerIdx] = PathFinished1[fingerIdx];
                while (pathIdxCode != 0)
                {
                    if ((pathIdxCode & 0x01) == 1)
                    {
                        if (PercentAll1 > PercentAll0)
                        {
                            // Check all fingers are finished
                            if (PathFinished1.All(b => (b >> pathIdx & 0x01) == 1))
                            {
                                PathPaint(pathIdx, Color.FromArgb(128, 0, 255, 255), Color.FromArgb(80, 255, 140, 0));
                            }
                        }
                        else // Pass -> Fail
                        {
                            PathPaint(pathIdx, Color.FromArgb(192, 128, 128, 128), Color.FromArgb(80, 255, 140, 0));
                        }
                    }
                    pathIdx++;
                    pathIdxCode >>= 1;
                }
            }

            PercentAll0 = PercentAll1;
            RetMsg = "";
            // The threshold of 99 allows for float rounding: six paths of 100/6 each sum to about
            // 100, not exactly.
            if (PercentAll1 > 99.0)
            {
                // A single finger that still has an error flag above 50 keeps the form open even
                // though the paths are complete.
                _closeForm = (Fingers == 1 && ErrFlagAll > 50) ? false : true;
                RetMsg = "PASS";
            }
        }

        void ClearDrawing()
        {
            // Resetting is allowed in a path test only while chances remain and time has not run
            // out; free draw can always be reset.
            if ((DwPattern != 0 && LeftChance > 0 && !RetMsg.Contains("Time is up")) || DwPattern == 0)
            {
                lblFillStatus.Text = "";
                lblFillStatus.ForeColor = Color.Yellow;
                lblFillStatus.BackColor = Color.Black;
                // Every per-finger array is reallocated at the current Fingers count, which
                // discards all progress.
                PntRaw1 = new Point[Fingers];
                Pnt1 = new Point[Fingers];
                ErrFlag = new int[Fingers];
                LineBroken = new bool[Fingers];
                Percent0 = new float[Fingers];
                Percent1 = new float[Fingers];
                PathFinished0 = new int[Fingers];
                PathFinished1 = new int[Fingers];
                PathStatus = new string[Fingers];
                for (int fingerIdx = 0; fingerIdx < Fingers; fingerIdx++)
                {
                    PathStatus[fingerIdx] = "0";
                    LineBroken[fingerIdx] = true;
                }
                ErrFlagAll = 0;
                PercentAll0 = PercentAll1 = 0;
                RetMsg = "";
                // Refresh raises Paint, which redraws only once _formLoad is set. The direct
                // DrawBkgnd call covers the first clear, which runs during Load.
                this.Refresh();
                DrawBkgnd();
                // The time limit restarts on each clear, but LeftChance is not reset, so used
                // chances carry over.
                TimeStart.Restart();
            }
        }

        void DrawBkgnd()
        {
            
            // Types 0 and 1 only set BackColor or draw on the window; the back buffer is touched
            // only for type 2.
            if (BackGroundType == 0)
            {
                //Color background
                this.BackColor = Color.FromArgb(BackgroundColorR, BackgroundColorG, BackgroundColorB);
            }
            if (BackGroundType == 1)
            {
                //Image background
                try
                {
                    // The image is drawn unscaled at the origin, and BackColor takes its top-left
                    // pixel so that any area it does not cover is filled to match.
                    using (Image image = Image.FromFile(BmpImage))
                    using (Bitmap bmp = new Bitmap(image))
                    {
                        _ThisGraphics.DrawImage(image, 0, 0);
                        this.BackColor = bmp.GetPixel(0, 0);
                    }
                }
                catch
                {
                    // A missing or unreadable file falls back to black and is logged.
                    this.BackColor = Color.FromArgb(0, 0, 0);
                    log.WriteLine("Load BackGround Image Error");
                }
            }
            else if (BackGroundType == 2)
            {
                //White background
                if (GridBkgnd)
                {
                    // The grid is drawn once; the repaint that shows it runs this again without a
                    // further Refresh.
                    if (_needDrawBackImag)
                    {
                        DrawGrid();
                        this.BackgroundImage = _BackgroundImg;
                        this.Refresh();
                    }

                    // Only touch free draw has a buffer, so only that mode copies the grid into
                    // it.
                    BGfx?.Graphics.DrawImage(_BackgroundImg, 0, 0);
                }
                else
                {
                    BGfx?.Graphics.Clear(this.BackColor);
                }
            }

            if (TransparentPath)
            {
                if (DwPattern != 0)
                {
                    // Outlines use black or white, whichever contrasts with the background; corner
                    // outlines are drawn last.
                    if ((DwPattern & 0x01) != 0) DrawRectangleFrame(ContrastColor(this.BackColor));
                    if ((DwPattern & 0x02) != 0) DrawDiagonalFrame(ContrastColor(this.BackColor));
                    DrawCornerFrame(ContrastColor(this.BackColor));
                }
            }
            else
            {
                if (DwPattern != 0)
                {
                    // Strips are filled grey, and the corners are filled afterwards so they cover
                    // the places where the strips overlap them.
                    if ((DwPattern & 0x01) != 0) DrawRectanglePath(Color.Gray);
                    if ((DwPattern & 0x02) != 0) DrawDiagonalPath(Color.Gray);
                    DrawCornerPath(Color.SaddleBrown);
                }
            }
        }

        Color ContrastColor(Color color)
        {
            int d = 0;
            // Weighted brightness from 0 to 1. For example, grey (128,128,128) gives 128/255 ≈
            // 0.502, which is above 0.5, so black is returned.
            double luminance = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255;
            if (luminance > 0.5)
                d = 0; // bright colors - black font
            else
                d = 255; // dark colors - white font

            return Color.FromArgb(d, d, d);
        }

        private bool _needDrawBackImag = true;
        void DrawGrid()
        {
            // A grid of one cell or less in either direction is not drawn, and _needDrawBackImag
            // stays set.
            if (TpHeight <= 1 || TpWidth <= 1) return;

            int col = TpWidth;
            int row = TpHeight;
            // Large grids are reduced to one cell per ten units. For example, TpWidth 120 and
            // TpHeight 80 become 12 by 8 cells.
            if (row > 45 || col > 64)
            {
                col = (int)Math.Round((float)TpWidth / 10);   //for TPVD, may the resolution is too high
                row = (int)Math.Round((float)TpHeight / 10);
            }
            // Each cell is two pixels larger than its step so integer rounding leaves no gaps
            // between cells.
            int w = this.Width / col + 2;
            int h = this.Height / row + 2;

            Graphics g = Graphics.FromImage(_BackgroundImg);
            for (int grdIdx = 0; grdIdx < col; grdIdx++)
            {
                for (int grdIdy = 0; grdIdy < row; grdIdy++)
                {
                    // Positions are computed from the full width each time rather than by adding
                    // steps, so rounding errors do not accumulate.
                    int gX = grdIdx * this.Width / col;
                    int gY = grdIdy * this.Height / row;
                    // Alternating dark and mid grey cells form a checkerboard.
                    using (SolidBrush sd = new SolidBrush((grdIdx + grdIdy) % 2 == 0 ? Color.FromArgb(30, 30, 30) : Color.FromArgb(75, 75, 75)))
                        g.FillRectangle(sd, gX, gY, w, h);
                }
            }
            g.Dispose();
            // Cleared so that later background draws reuse the finished bitmap.
            _needDrawBackImag = false;
        }

        void SetCoordinate()
        {
            // For example, Width 1920 and DwPathWid 135 give 0, 135, 1785 and 1920.
            _x0 = 0;
            _x1 = DwPathWid;
            _x2 = this.Width - DwPathWid;
            _x3 = this.Width;
            _y0 = 0;
            _y1 = DwPathHei;
            _y2 = this.Height - DwPathHei;
            _y3 = this.Height;
            
        }

        void SetArea()
        {
            // Rectangle.Contains excludes the right and bottom edges, so the extra pixel makes
            // Area1 cover x from 0 to DwPathWid inclusive. The column at _x1 is then in both a
            // corner and a strip, and the corner wins because CheckReportPoint tests corners
            // first.
            int w = DwPathWid + 1, h = DwPathHei + 1;
            Area1 = new Rectangle(_x0, _y0, w, h);
            Area2 = new Rectangle(_x2, _y0, w, h);
            Area3 = new Rectangle(_x2, _y2, w, h);
            Area4 = new Rectangle(_x0, _y2, w, h);
            AreaU = new Rectangle(_x1, _y0, _x2 - _x1 + 1, h);
            AreaD = new Rectangle(_x1, _y2, _x2 - _x1 + 1, h);
            AreaL = new Rectangle(_x0, _y1, w, _y2 - _y1 + 1);
            AreaR = new Rectangle(_x2, _y1, w, _y2 - _y1 + 1);

            // Band along the top-left to bottom-right diagonal: from the bottom of the left strip
            // to the bottom edge, and from the right edge back to the top edge.
            SlashBack = new Point[]
            {
                new Point(_x0, _y1),
                new Point(_x2, _y3),
                new Point(_x3, _y2),
                new Point(_x1, _y0)
            };

            // Band along the top-right to bottom-left diagonal, built the same way from the
            // opposite corners.
            Slash = new Point[]
            {
                new Point(_x2, _y0),
                new Point(_x0, _y2),
                new Point(_x1, _y3),
                new Point(_x3, _y1)
            };
        }

        /// <summary>
        /// Fills the four edge strips in one call.
        /// </summary>
        void DrawRectanglePath(Color color)
        {
            Rectangle[] areaPath = { AreaU, AreaD, AreaL, AreaR };
            using (SolidBrush BkgndBrush = new SolidBrush(color))
                _ThisGraphics.FillRectangles(BkgndBrush, areaPath);
        }

        void DrawRectangleFrame(Color color)
        {
            using (Pen PathLinePen = new Pen(color, 1))
            {
                _ThisGraphics.DrawRectangle(PathLinePen, AreaU);
                _ThisGraphics.DrawRectangle(PathLinePen, AreaD);
                _ThisGraphics.DrawRectangle(PathLinePen, AreaL);
                _ThisGraphics.DrawRectangle(PathLinePen, AreaR);
            }
        }

        void DrawDiagonalPath(Color color)
        {
            using (SolidBrush PathBrush = new SolidBrush(color))
            {
                _ThisGraphics.FillPolygon(PathBrush, SlashBack);
                _ThisGraphics.FillPolygon(PathBrush, Slash);
            }
        }

        void DrawDiagonalFrame(Color color)
        {
            using (Pen AreaPen = new Pen(color, 1))
            {
                // Draws the two long edges of each diagonal band.
                _ThisGraphics.DrawLine(AreaPen, new Point(_x0, _y1), new Point(_x2, _y3));
                _ThisGraphics.DrawLine(AreaPen, new Point(_x3, _y2), new Point(_x1, _y0));
                _ThisGraphics.DrawLine(AreaPen, new Point(_x2, _y0), new Point(_x0, _y2));
                _ThisGraphics.DrawLine(AreaPen, new Point(_x1, _y3), new Point(_x3, _y1));
            }
        }

        void DrawCornerPath(Color color)
        {
            Rectangle[] areaC = { Area1, Area2, Area3, Area4 };
            using (SolidBrush CornerBrush = new SolidBrush(color))
                _ThisGraphics.FillRectangles(CornerBrush, areaC);
        }

        void DrawCornerFrame(Color color)
        {
            using (Pen CornerPen = new Pen(color, 1))
            {
                _ThisGraphics.DrawRectangle(CornerPen, Area1);
                _ThisGraphics.DrawRectangle(CornerPen, Area2);
                _ThisGraphics.DrawRectangle(CornerPen, Area3);
                _ThisGraphics.DrawRectangle(CornerPen, Area4);
            }
        }


        /// <summary>
        /// pathIdx is a bit position in the PathFinished masks; clrPath colours the path and clrCnr
        /// colours the two corners it connects. Positions above 5 draw nothing.
        /// </summary>
        void PathPaint(int pathIdx, Color clrPath, Color clrCnr)
        {
            int w2 = DwPathWid + 1, h2 = DwPathHei + 1;
            SolidBrush PathBrush = new SolidBrush(clrPath);
            SolidBrush CornerBrush = new SolidBrush(clrCnr);

            switch (pathIdx)
            {
                case 0: // Horizontal1 不忽略上背景 Ignore Bkgd Over Top
                    // The strip runs the full width, through both corners, and the corners are
                    // then painted over in the corner colour.
                    _ThisGraphics.FillRectangle(PathBrush,
                        _x0, _y0, _x3 - _x0 + 1, h2);
                    _ThisGraphics.FillRectangle(CornerBrush, Area1);
                    _ThisGraphics.FillRectangle(CornerBrush, Area2);
                    break;
                case 1: // Vertical1 不忽略左背景 Ignore Bkgd Over Left
                    _ThisGraphics.FillRectangle(PathBrush,
                        _x0, _y0, w2, _y3 - _y0 + 1);
                    _ThisGraphics.FillRectangle(CornerBrush, Area1);
                    _ThisGraphics.FillRectangle(CornerBrush, Area4);
                    break;
                case 2: // Vertical2 不忽略右背景 Ignore Bkgd Over Right
                    _ThisGraphics.FillRectangle(PathBrush,
                        _x2, _y0, w2, _y3 - _y0 + 1);
                    _ThisGraphics.FillRectangle(CornerBrush, Area2);
                    _ThisGraphics.FillRectangle(CornerBrush, Area3);
                    break;
                case 3: // Horizontal2 不忽略下背景 Ignore Bkgd Over Bottom
                    _ThisGraphics.FillRectangle(PathBrush,
                        _x0, _y2, _x3 - _x0 + 1, h2);
                    _ThisGraphics.FillRectangle(CornerBrush, Area3);
                    _ThisGraphics.FillRectangle(CornerBrush, Area4);
                    break;
                case 4: // BackSlash 左上至右下
                    // Six vertices join the two outer corners of the form with the edges of the
                    // band, so the painted diagonal includes the corner tips.
                    Point[] BackSlashPath = new Point[]
                    {
                        new Point(_x0, _y0),    // Zero
                        new Point(SlashBack[0].X, SlashBack[0].Y),    // Forward
                        new Point(SlashBack[1].X, SlashBack[1].Y),
                        new Point(_x3, _y3),    // End
                        new Point(SlashBack[2].X, SlashBack[2].Y),
                        new Point(SlashBack[3].X, SlashBack[3].Y)     // Backward
                    };
                    _ThisGraphics.FillPolygon(PathBrush, BackSlashPath);
                    _ThisGraphics.FillRectangle(CornerBrush, Area1);
                    _ThisGraphics.FillRectangle(CornerBrush, Area3);
                    break;
                case 5: // Slash 右上至左下
                    Point[] SlashPath = new Point[]
                    {
                        new Point(_x3, _y0),    // Zero
                        new Point(Slash[0].X, Slash[0].Y),            // Forward
                        new Point(Slash[1].X, Slash[1].Y),
                        new Point(_x0, _y3),    // End
                        new Point(Slash[2].X, Slash[2].Y),
                        new Point(Slash[3].X, Slash[3].Y)           // Backward
                    };
                    _ThisGraphics.FillPolygon(PathBrush, SlashPath);
                    _ThisGraphics.FillRectangle(CornerBrush, Area2);
                    _ThisGraphics.FillRectangle(CornerBrush, Area4);

                    break;
                default:
                    break;
            }
            PathBrush.Dispose();
            CornerBrush.Dispose();
        }

        /// <summary>
        /// Classifies one pixel point for finger idx, updates that finger's trail and error state,
        /// and returns the colour for the segment that ends there. Free draw returns Color.Empty at
        /// once.
        /// </summary>
        Color CheckReportPoint(int x, int y, int idx)
        {
            // Free Draw No grid
            if (DwPattern == 0) return Color.Empty;

            Color ptClr= ColorId[idx];
            Color rtClr = ptClr;

            bool checkBkgnd = (DwPattern & 0x01) != 0;
            bool checkSlash = (DwPattern & 0x02) != 0;
            
            bool onPath = false;

            Rectangle[] corners = { Area1, Area2, Area3, Area4 };
            string[] cnrs = { "1", "2", "3", "4" };
            // Corners are tested first, and a corner hit skips the strip and band tests.
            for (int cnrIdx = 0; cnrIdx < corners.Length; cnrIdx++)
            {
                // Check in CornerArea
                if (corners[cnrIdx].Contains(x, y))
                {
                    SetPathTxtIn(cnrs[cnrIdx], idx);
                    onPath = true;
                    break;
                }
            }

            if (!onPath)
            {
                int checkResult = 0;
                int pathType = 0;
                // Strips count only when bit 0 of DwPattern is set; at most one strip is taken.
                if (checkBkgnd)
                {
                    Rectangle[] areas = { AreaU, AreaD, AreaL, AreaR };
                    for (int areaIdx = 0; areaIdx < areas.Length; areaIdx++)
                    {
                        if (areas[areaIdx].Contains(x, y))
                        {
                            onPath = true;
                            checkResult += 1;
                            pathType = 1 + areaIdx;
                            break;
                        }
                    }
                }
                // The band tests add to checkResult, so a point in several regions is counted more
                // than once.
                if (checkSlash)
                {
                    if (IsInPolygon(SlashBack, new Point(x, y)))
                    {
                        checkResult += 1;
                        pathType = 5;
                        onPath = true;
                    }
                }
                if (checkSlash)
                {
                    if (IsInPolygon(Slash, new Point(x, y)))
                    {
                        checkResult += 1;
                        pathType = 6;
                        onPath = true;
                    }
                }

                // A point in two regions adds no letter and only checks for a break. For example,
                // the centre of the screen lies in both diagonal bands.
                if (checkResult > 1) CheckLineBroken(idx);
                else if (checkResult > 0)
                {
                    string[] path = { "U", "D", "L", "R", "X", "Y" };
                    // pathType values 1 to 6 map to U, D, L, R, X and Y.
                    SetPathTxtIn(path[pathType - 1], idx);
                }
            }
            // A point outside every region is an off-path error and is drawn red.
            if (!onPath)
            {
                SetPathTxtOut(idx);
                rtClr = Color.Red;
            }

            // More contacts than Fingers is an error on this finger as well.
            if (IdLst.Count > Fingers)
            {
                SetFingerNumOut(idx);
                rtClr = Color.Red;
            }

            // Below 100 the finger's own colour is kept, even for the points flagged just above.
            // At 200 or 250 a point that is not red becomes dark red.
            if (ErrFlag[idx] < 100)
                rtClr = ptClr;
            else if (ErrFlag[idx] > 100 && rtClr != Color.Red)
                rtClr = Color.DarkRed;

            
            
                return rtClr;
        }

        void SetPathTxtIn(string addChar, int idx)
        {
            // Reaching a corner after an error lowers this finger's flag to 50, under the red
            // threshold, so drawing resumes while chances remain.
            if (("1234").Contains(addChar) && ErrFlag[idx] > 0 && LeftChance > 0)
                SetErrFlag(idx, 50);

            Trace.WriteLine("SetPathTxtIn Bf: " + addChar);
            // A lifted finger turns the character into "Z" and starts a new segment in the trail.
            if (CheckLineBroken(addChar, idx)) addChar = "Z";
            Trace.WriteLine("SetPathTxtIn Af: " + addChar);


            // Consecutive repeats are not stored, so the trail records only changes of region.
            if (!PathStatus[idx].EndsWith(addChar))
            {
                PathStatus[idx] += addChar;
                ChkPathFinished(idx);
            }
        }

        void SetPathTxtOut(int idx)
        {
            // Only the first off-path error after a lower flag costs a chance. Staying off path,
            // or leaving it again before a corner brings the flag back to 50, costs nothing more.
            if (ErrFlag[idx] < 100)
            {
                if (!RetMsg.Contains("Time is up") && LeftChance > 0) LeftChance -= 1;
                SetErrFlag(idx, 100);
            }

            // One "O" marks each stretch off the path.
            if (!PathStatus[idx].EndsWith("O")) PathStatus[idx] += "O";
        }

        void SetFingerNumOut(int idx)
        {
            // Same charging rule as for off-path errors, at the higher level 250.
            if (ErrFlag[idx] < 250)
            {
                if (!RetMsg.Contains("Time is up") && LeftChance > 0) LeftChance -= 1;
                SetErrFlag(idx, 250);
            }

            if (!PathStatus[idx].EndsWith("T")) PathStatus[idx] += "T";
        }

        void CheckLineBroken(int idx)
        {
            // Acts only while the finger is marked lifted and is not already at 200 or above.
            if (LineBroken[idx] && ErrFlag[idx] < 200)
            {
                // No chance is taken if an off-path error has already been charged (flag 100 or
                // more); the flag still rises to 200.
                if (!RetMsg.Contains("Time is up") && LeftChance > 0 && ErrFlag[idx] < 100) LeftChance -= 1;
                SetErrFlag(idx, 200);
            }
        }
        /// <summary>
        /// Corner characters skip the penalty but still report the lifted state, so a stroke that
        /// starts in a corner records "Z" at no cost.
        /// </summary>
        bool CheckLineBroken(string addChar, int idx)
        {
            Trace.WriteLine("CheckLineBroken: " + LineBroken[idx]);
            bool intersec = ("1234").Contains(addChar);
            if (!intersec) CheckLineBroken(idx);
            return LineBroken[idx];
        }

        float PathStatusFinished(int idx)
        {
            string pathSts = PathStatus[idx];
            // Fewer than three characters cannot contain a corner-letter-corner run.
            if (pathSts.Length < 3) return 0;

            // Column n is bit n of the mask: top, left, right, bottom, backslash, slash. Each run
            // is listed in both directions.
            string[,] pathCombine = {
                { "1U2","1L4","2R3","3D4","1X3","2Y4"},
                { "2U1","4L1","3R2","4D3","3X1","4Y2"}};
            int chkFlag = 1;
            int chkBit = 0;
            int chkCnt = 0;
            for (int CmbIdx = 0; CmbIdx < pathCombine.GetLength(1); CmbIdx++)
            {
                bool firstOK = pathSts.Contains(pathCombine[0, CmbIdx]), secondOK = pathSts.Contains(pathCombine[1, CmbIdx]);
                if (firstOK || secondOK)
                {
                    chkBit |= chkFlag; chkCnt += 1;
                }
                chkFlag <<= 1;
            }
            // Masks only gain bits between clears, because the trail is only ever added to.
            PathFinished1[idx] = chkBit;
            int bgdStcMask = 0;
            if ((DwPattern & 0x01) != 0) bgdStcMask += 4;
            if ((DwPattern & 0x02) != 0) bgdStcMask += 2;
            // Divides by the number of paths in the pattern and then by the number of fingers. For
            // example, DwPattern 3 with one finger and one completed run gives 100 * 1 / 6 / 1 ≈
            // 16.7.
            return 100f * chkCnt / bgdStcMask / this.Fingers;

        }

        /// <summary>
        /// Even-odd crossing test. A polygon with fewer than three vertices contains nothing.
        /// </summary>
        static bool IsInPolygon(Point[] poly, Point point)
        {
            bool isIn = false;
            if (poly.Length < 3) return false;

            Point p1, p2;
            Point p = new Point(point.X, point.Y);
            Point p0 = new Point(poly[poly.Length - 1].X, poly[poly.Length - 1].Y);
            foreach (Point pt in poly)
            {
                Point p3 = new Point(pt.X, pt.Y);
                // Orders each edge's ends by X so the comparison below reads the same whichever
                // way the edge runs.
                if (p3.X > p0.X) { p1 = p0; p2 = p3; }
                else { p1 = p3; p2 = p0; }

                // The first condition holds when the edge spans p.X, with one end included and the
                // other excluded, so a shared vertex is counted once. The cross product, widened
                // to long, holds when the point lies above the edge on screen; each such edge
                // flips the result.
                if (p3.X < p.X == p.X <= p0.X   // Scan Left -> Right
                    && (p.Y - (long)p1.Y) * (p2.X - p1.X)
                    < (p2.Y - (long)p1.Y) * (p.X - p1.X)) // Cross Product
                { isIn = !isIn; }
                // The current vertex becomes the start of the next edge, and the first edge closes
                // the polygon from the last vertex.
                p0 = p3;
            }
            return isIn;
        }

        void SetErrFlag(int idx, int value)
        {
            // Equal values return early so ErrFlagAll is recomputed only on a change.
            if (ErrFlag[idx] == value) return;
            ErrFlag[idx] = value;
            ErrFlagAll = ErrFlag.Max();
        }

        void ChkPathFinished(int idx)
        {
            // Shifts this finger's last percentage into Percent0 before the new value is computed.
            Percent0[idx] = Percent1[idx];
            Percent1[idx] = PathStatusFinished(idx);
            // The 0.5 margin ignores float noise, since a completed path adds at least 100/6/10.
            bool paintRdy = Math.Abs(Percent1[idx] - Percent0[idx]) > 0.5 ? true : false;
            if (paintRdy)
            {
                PercentAll1 += Percent1[idx] - Percent0[idx];
                // The marker means the completing corner has to be reported again before it can
                // start the next run. For example, "1U20R3" does not contain "2R3".
                PathStatus[idx] += "0";
                // A worker thread refreshes the status at once instead of waiting up to 333 ms for
                // the next tick.
                Thread TdDisplayDrawStatus = new Thread(ThdDisplayDrawStatus);
                TdDisplayDrawStatus.Start();
            }
        }

        void ThdDisplayDrawStatus()
        {
            // Skipped if a tick already holds the flag. Invoke runs the update on the UI thread
            // because it changes the label.
            if (!_timerBusy)
            {
                _timerBusy = true;
                if (this.InvokeRequired)
                    this.Invoke(new MethodInvoker(DisplayDrawStatus));
                else DisplayDrawStatus();
                _timerBusy = false;
            }
        }
        #endregion
        #region RealTimeStylus Events

        /// <summary>
        /// Limits callbacks to errors, range changes, contact down and up, and packets.
        /// </summary>
        public DataInterestMask DataInterest => DataInterestMask.Error | DataInterestMask.StylusInRange |
            DataInterestMask.StylusOutOfRange | DataInterestMask.StylusDown |
            DataInterestMask.Packets | DataInterestMask.StylusUp;
        public void Packets(RealTimeStylus sender, PacketsData data)
        {
            // Free-draw modes bypass the region checks.
            if (DwPattern == 0 && EventType == 1) //Pen Free Draw
            {
                PenDisplayPackets(sender, data);
            }
            else if (DwPattern == 0 && EventType == 2) //Touch Free Draw
            {
                TouchDisplayPackets(sender, data);
            }
            else
            {
                //Line Test
                if (_CurrentTablet != null && DwPattern >= 1 && DwPattern <= 3 &&
                    ((_TabletKind == TabletDeviceKind.Stylus && EventType == 1 && Fingers == 1) ||
                     (_TabletKind == TabletDeviceKind.Touch && EventType == 2)))
                {
                    int id = data.Stylus.Id;
                    int idx = IdLst.FindIndex(0, s => s == id);

                    if (DrawingLog)
                    {
                        logStr = "Packet id " + id.ToString() + " idx " + idx.ToString() + " idC " + IdLst.Count.ToString() + " idxC " + IdxLst.Count.ToString() + "\r\n";
                        log.WriteLine(logStr);
                    }

                    // Contacts beyond the allowed count are dropped; idx then becomes that
                    // contact's array slot.
                    if (idx < 0 || idx > Fingers - 1) return;
                    idx = IdxLst[idx];
                    // Each packet takes PacketPropertyCount entries, and its first two are X and Y
                    // in ink units.
                    for (int i = 0; i < data.Count; i += data.PacketPropertyCount)
                    {
                        Point newPoint = new Point(data[i], data[i + 1]);
                        // An unchanged raw point would draw a zero-length segment and repeat the
                        // region check, so it is skipped.
                        if (newPoint == PntRaw1[idx]) continue;
                        PntRaw1[idx] = newPoint;
                        Point oldPoint = Pnt1[idx];
                        Pnt1[idx] = MappingPoint(newPoint);
                        // The check runs before drawing, so the colour reflects the region of the
                        // segment's end point.
                        Pen drawPen = new Pen(CheckReportPoint(Pnt1[idx].X, Pnt1[idx].Y, idx), PointSize);
                        try
                        {
                            // A drawing failure skips only that packet; the pen is disposed either
                            // way.
                            _ThisGraphics.DrawLine(drawPen, oldPoint.X, oldPoint.Y, Pnt1[idx].X, Pnt1[idx].Y);
                        }
                        catch { continue; }
                        finally { drawPen.Dispose(); }
                    }
                }
            }
        }
        private void TouchDisplayPackets(RealTimeStylus sender, PacketsData data)
        {
            for (int i = 0; i < data.Count; i += data.PacketPropertyCount)
            {
                switch (_TabletKind)
                {
                    case TabletDeviceKind.Touch:
                        // Any touch packet in free draw is enough for a pass.
                        FreeDrawPass = true;
                        int id = data.Stylus.Id;
                        int intId = 0;
                        // Finds the ReportId slot that AddId gave this contact.
                        for (; intId < ReportId.Length; intId++)
                        {
                            if (ReportId[intId] == id)
                            {
                                break;
                            }
                        }

                        Point newPoint = new Point(data[i], data[i + 1]);
                        PntRaw1[intId] = newPoint;
                        Point oldPoint = Pnt1[intId];
                        Pnt1[intId] = MappingPoint(newPoint);
                        Pen drawPen = TrajectoryPenMap(intId);
                        try
                        {
                            // Draws into the back buffer; timerFreeDraw later brings it to the
                            // screen.
                            BGfx?.Graphics.DrawLine(drawPen, oldPoint.X, oldPoint.Y, Pnt1[intId].X, Pnt1[intId].Y);
                        }
                        catch { continue; }
                        finally { drawPen.Dispose(); }
                        break;
                    default:
                        break;
                }
            }
        }

        private void timerFreeDraw_Tick(object sender, EventArgs e)
        {
            // Each repaint copies the back buffer to the window through OnPaint.
            this.Invalidate();
        }

        /// <summary>
        /// One colour per slot, so contacts can be told apart; the caller disposes the returned
        /// pen.
        /// </summary>
        private Pen TrajectoryPenMap(int id)
        {
            switch (id)
            {
                case 0:
                    return new Pen(Color.Red, PointSize);
                case 1:
                    return new Pen(Color.Lime, PointSize);
                case 2:
                    return new Pen(Color.SteelBlue, PointSize);
                case 3:
                    return new Pen(Color.HotPink, PointSize);
                case 4:
                    return new Pen(Color.Orange, PointSize);
                case 5:
                    return new Pen(Color.Blue, PointSize);
                case 6:
                    return new Pen(Color.Green, PointSize);
                case 7:
                    return new Pen(Color.Cyan, PointSize);
                case 8:
                    return new Pen(Color.Yellow, PointSize);
                case 9:
                    return new Pen(Color.Gray, PointSize);
                default:
                    return new Pen(Color.DarkGreen, PointSize);
            }
        }
        private void PenDisplayPackets(RealTimeStylus sender, PacketsData data)
        {
            // Loop through all the packets stored in the PacketsData
            for (int i = 0; i < data.Count; i += data.PacketPropertyCount)
            {
                // Retrieve the next point from the collected data
                Point newPoint = new Point(data[i], data[i + 1]);

                // Convert from Ink Space to Pixel Space
                newPoint.X = (int)Math.Round(newPoint.X * (float)_ThisGraphics.DpiX / 2540);
                newPoint.Y = (int)Math.Round(newPoint.Y * (float)_ThisGraphics.DpiY / 2540);
                switch (_TabletKind)
                {
                    case TabletDeviceKind.Stylus:
                        // Only a stylus leaves marks: a small orange circle at each point.
                        _ThisGraphics.DrawEllipse(Pens.DarkOrange, newPoint.X - 2, newPoint.Y - 2, 4, 4);
                        break;
                    case TabletDeviceKind.Mouse:
                        break;
                    case TabletDeviceKind.Touch:
                        break;
                }
            }
        }

        Point MappingPoint(Point p)
        {
            // Ink units run 2540 to the inch. For example, X 25400 at 96 dpi gives 25400 * 96 /
            // 2540 = 960 pixels.
            double x = Math.Round(p.X * (float)_ThisGraphics.DpiX / 2540);
            double y = Math.Round(p.Y * (float)_ThisGraphics.DpiY / 2540);
            return new Point((int)x, (int)y);
        }

        void AddId(int id)
        {
            // A known id changes nothing.
            int idx = IdLst.FindIndex(0, s => s == id);
            if (idx < 0)
            {
                IdLst.Add(id);
                idx = 0;
                while (IdxLst.Count > 0 && IdxLst.FindIndex(0, s => s == idx) >= 0) idx++;
                IdxLst.Add(idx);
                // Also takes the first free ReportId slot; if all ten are taken, none is assigned.
                for (int reportIdx = 0; reportIdx < ReportId.Length; reportIdx++)
                {
                    if (ReportId[reportIdx] == -1)
                    {
                        ReportId[reportIdx] = id;
                        break;
                    }
                }
            }
            else idx = IdxLst[idx];
        }

        /// <summary>
        /// Predicate for clearing IdxLst; every slot number passes it.
        /// </summary>
        static bool IsNotNeg(int i)
        {
            return i >= 0;
        }

        void RemoveId(int id)
        {
            // Unknown ids are ignored.
            int idx = IdLst.FindIndex(0, s => s == id);
            if (idx < 0) return;
            idx = IdxLst[idx];
            IdLst.Remove(id);
            for (int reportIdx = 0; reportIdx < ReportId.Length; reportIdx++)
            {
                if (ReportId[reportIdx] == id)
                {
                    ReportId[reportIdx] = -1;
                    break;
                }
            }
            // The slot list is rebuilt as 0 to Count-1 in IdLst order. For example, ids [7, 9]
            // with slots [0, 1]: after 7 lifts, id 9 moves to slot 0 and takes over slot 0's
            // state.
            IdxLst.RemoveAll(IsNotNeg);
            for (int idxIdx = 0; idxIdx < IdLst.Count; idxIdx++) IdxLst.Add(idxIdx);
        }

        public void StylusDown(RealTimeStylus sender, StylusDownData data)
        {
            // The tablet and its device kind are taken from each new contact, and Packets reads
            // them later.
            _CurrentTablet = sender.GetTabletFromTabletContextId(data.Stylus.TabletContextId);
            if (_CurrentTablet == null) return;
            _TabletKind = _CurrentTablet.DeviceKind;

            // Only the input kind that EventType selects is tracked.
            if ((_TabletKind == TabletDeviceKind.Stylus && EventType == 1 && Fingers == 1) ||
                (_TabletKind == TabletDeviceKind.Touch && EventType == 2))
            {
                int id = data.Stylus.Id;
                AddId(id);
                int idx = IdLst.FindIndex(0, s => s == id);

                if (DrawingLog)
                {
                    logStr = "StyDown id " + id.ToString() + " idx " + idx.ToString() + " idC " + IdLst.Count.ToString() + " idxC " + IdxLst.Count.ToString() + "\r\n";
                    log.WriteLine(logStr);
                }

                if (idx < 0 || idx > Fingers - 1) return;

                if (DwPattern == 0 && EventType == 2)
                {
                    int intId = 0;
                    for (; intId < ReportId.Length; intId++)
                    {
                        if (ReportId[intId] == id)
                        {
                            break;
                        }
                    }
                    // In free draw the start point goes into the contact's ReportId slot, so its
                    // first segment begins where it touched.
                    Pnt1[intId] = MappingPoint(new Point(data[0], data[1]));
                }
                else
                {
                    Pnt1[idx] = MappingPoint(new Point(data[0], data[1]));

                    // This runs while LineBroken is still true from the last lift or clear. A
                    // first point in a corner therefore only adds "Z", and a first point anywhere
                    // else is charged as a broken line.
                    SolidBrush drawBrush = new SolidBrush(CheckReportPoint(Pnt1[idx].X, Pnt1[idx].Y, idx));
                    try
                    {
                        _ThisGraphics.FillEllipse(drawBrush, Pnt1[idx].X - 4, Pnt1[idx].Y - 4, 8, 8);
                    }
                    catch { }
                    drawBrush.Dispose();
                    // Clearing the break mark only after the check makes later points in this
                    // stroke count as continuous.
                    LineBroken[idx] = false;
                }

                
            }
        }

        public void StylusUp(RealTimeStylus sender, StylusUpData data)
        {
            if ((_TabletKind == TabletDeviceKind.Stylus && EventType == 1 && Fingers == 1) ||
                (_TabletKind == TabletDeviceKind.Touch && EventType == 2))
            {
                // A contact that was never registered is ignored.
                int id = data.Stylus.Id;
                int idx = IdLst.FindIndex(0, s => s == id);
                if (idx < 0) return;

                // Marks the lift before the id is released. DisplayDrawStatus then penalises the
                // lift if it happened between corners. A contact beyond the allowed count is only
                // released.
                if (idx <= Fingers - 1) LineBroken[idx] = true;
                RemoveId(id);

                
                
                if (DrawingLog)
                {
                    logStr = "StyUp id " + id.ToString() + " idx " + idx.ToString() + " idC " + IdLst.Count.ToString() + " idxC " + IdxLst.Count.ToString() + "\r\n";
                    log.WriteLine(logStr);
                }

            }
        }

        #endregion



        #region Unimplemented

        public void Error(RealTimeStylus sender, ErrorData data)
        {
            // In debug builds any stylus error stops in the debugger with its data id and
            // exception.
            Debug.Assert(false, null,
                "An error occurred.  DataId=" + data.DataId
                + ", Exception=" + data.InnerException
            );
        }

        public void RealTimeStylusDisabled(RealTimeStylus sender, RealTimeStylusDisabledData data) { }
        public void RealTimeStylusEnabled(RealTimeStylus sender, RealTimeStylusEnabledData data) { }


        public void StylusInRange(RealTimeStylus sender, StylusInRangeData data)
        {
            // Range changes are only logged, with the contact's position in IdLst or -1.
            int id = data.Stylus.Id;
            int idx = IdLst.FindIndex(0, s => s == id);

            if (DrawingLog)
            {
                logStr = "StyIn id " + id.ToString() + " idx " + idx.ToString() + " idC " + IdLst.Count.ToString() + " idxC " + IdxLst.Count.ToString() + "\r\n";
                log.WriteLine(logStr);
            }
        }
        public void StylusOutOfRange(RealTimeStylus sender, StylusOutOfRangeData data)
        {
            int id = data.Stylus.Id;
            int idx = IdLst.FindIndex(0, s => s == id);
            if (DrawingLog)
            {
                logStr = "StyOut id " + id.ToString() + " idx " + idx.ToString() + " idC " + IdLst.Count.ToString() + " idxC " + IdxLst.Count.ToString() + "\r\n";
                log.WriteLine(logStr);
            }
        }
        public void StylusButtonDown(RealTimeStylus sender, StylusButtonDownData data) { }
        public void StylusButtonUp(RealTimeStylus sender, StylusButtonUpData data) { }
        public void CustomStylusDataAdded(RealTimeStylus sender, CustomStylusData data) { }
        public void SystemGesture(RealTimeStylus sender, SystemGestureData data) { }
        public void InAirPackets(RealTimeStylus sender, InAirPacketsData data) { }
        public void TabletAdded(RealTimeStylus sender, TabletAddedData data) { }
        public void TabletRemoved(RealTimeStylus sender, TabletRemovedData data) { }

        #endregion


    }
}
