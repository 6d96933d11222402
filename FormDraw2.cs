/*
 * Runs a full-screen two-finger tracing test. A 4-by-4 grid of corner blocks is joined by four
 * horizontal and four vertical roads, and touch fingers must trace whole roads from end corner to
 * end corner within a time limit and a number of allowed failures. Real-time stylus callbacks map
 * each finger to slot 0 or 1, convert its ink points to pixels and draw them. CheckReportPoint
 * turns the points into characters in that finger's PathStatus string. PathStatusFinished finds
 * completed paths in those strings, and ChkPathFinished adds each change to a shared total.
 * DisplayDrawStatus, run by a 333 ms timer or a worker thread, reports progress and errors, paints
 * newly finished paths and sets _closeForm, after which the next tick closes the form with RetMsg
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Ink;
using Microsoft.StylusInput;
using Microsoft.StylusInput.PluginData;

namespace Drawing
{
   /// <summary>
   /// Implements IStylusAsyncPlugin so the RealTimeStylus attached to this form delivers touch
   /// notifications to the plugin members at the end of the class.
   /// </summary>
   public class FormDraw2 : Form, IStylusAsyncPlugin
   {
      /// <summary>
      /// When true DrawBkgnd fills black, otherwise ivory; read on every repaint.
      /// </summary>
      public bool BlackBkgnd;
      public int Dw2PathWidA, Dw2PathWidB, Dw2PathWidC;     // ophtha 双指画面路径上, 各区段之宽度 (A, B: Corners; C: Roads)
      public int Dw2PathHeiA, Dw2PathHeiB, Dw2PathHeiC;     // ophtha 双指画面路径上, 各区段之高度 (A, B: Corners; C: Roads)
      /// <summary>
      /// Design size the path widths and heights are given in; FormDraw_Load scales them by the
      /// form size over these values.
      /// </summary>
      public int TpWidth, TpHeight;                  // 平板画面之尺寸: 宽度、高度
      /// <summary>
      /// In seconds, measured by TimeStart from the last ClearDrawing.
      /// </summary>
      public int TimeLimit;                          // 筆畫時間限制
      /// <summary>
      /// Copied into LeftChance at load; each out-of-bounds or broken-line error raised from a flag
      /// below 100 spends one.
      /// </summary>
      public int FailLimit;                          // 筆畫失敗副數
      /// <summary>
      /// Several members assume exactly two slots, since ColorId has two entries and idx ^ 1 picks
      /// the other finger.
      /// </summary>
      public int Fingers = 2;                        // 手指數量: 兩指繪圖
      /// <summary>
      /// Pen width for the line segments drawn between successive packets.
      /// </summary>
      public float PointSize;

      /// <summary>
      /// Result left for the caller: "PASS", "FAIL", "FAIL (Time is up.)" or "FAIL (User
      /// Canceled)", with fail counts appended when the timer closes the form.
      /// </summary>
      public string RetMsg = "";

      /// <summary>
      /// Created once in FormDraw_Load and used for all drawing, including from stylus callbacks;
      /// disposed when the form closes.
      /// </summary>
      private Graphics _ThisGraphics;
      private DynamicRenderer _dr=null;
      private Stopwatch TimeStart = new Stopwatch();
      /// <summary>
      /// Grid positions from SetCoordinate: _x1, _x3, _x5, _x7 are the left edges of the four block
      /// columns, _x2, _x4 and _x8 the right edges of the first, second and last; the _y values do
      /// the same for rows.
      /// </summary>
      private int _x1, _x2, _x3, _x4, _x5, _x7, _x8;
      private int _y1, _y2, _y3, _y4, _y5, _y7, _y8;
      /// <summary>
      /// Area1..AreaC are the twelve blocks on the grid's outer ring, named by the characters
      /// written into PathStatus; Area1, Area4, Area9 and AreaC are the outer corners.
      /// </summary>
      private Rectangle Area1, Area2, Area3, Area4, Area5, Area6, Area7, Area8, Area9, AreaA, AreaB, AreaC;
      /// <summary>
      /// Inner blocks where the middle roads cross; a point here is not written into PathStatus.
      /// </summary>
      private Rectangle AreaI, AreaJ, AreaM, AreaN;
      /// <summary>
      /// Road strips: U, E, F, D are rows from top to bottom, L, G, H, R columns from left to
      /// right.
      /// </summary>
      private Rectangle AreaU, AreaD, AreaL, AreaR, AreaE, AreaF, AreaG, AreaH;
      private int LeftChance;                        // 剩餘機會
      private int ErrFlagAll;                        // 錯誤旗標: 全部 (0: x / >=1: 之中至少一項 y)
      private float PercentAll0, PercentAll1;        // 全體：前次、本次完成度
      /// <summary>
      /// Stroke color per finger slot, so slot values must stay 0 or 1.
      /// </summary>
      private readonly Color[] ColorId = { Color.Blue, Color.Lime };
      /// <summary>
      /// Per-finger completion percentage before and after the latest ChkPathFinished.
      /// </summary>
      private float[] Percent0, Percent1;
      /// <summary>
      /// Per-finger bitmask of completed paths, bit i for path i as numbered in PathTxt1; 0 is the
      /// mask CheckPercent last painted, 1 the current one.
      /// </summary>
      private int[] PathFinished0, PathFinished1;
      private int[] ErrFlag;                         // 錯誤旗標: 分別一指 (0: x / 50: OverLap / 100: OutBkgnd / 200: LineBroken)
      /// <summary>
      /// True while a finger is up: set by ClearDrawing and StylusUp, cleared by StylusDown after
      /// its first point is judged.
      /// </summary>
      private bool[] LineBroken;
      /// <summary>
      /// PntRaw1 keeps each slot's last raw ink point to skip repeated packets; Pnt1 keeps its last
      /// pixel point as the start of the next line.
      /// </summary>
      private Point[] PntRaw1, Pnt1;
      /// <summary>
      /// Per-finger trace: corner characters 1-9 and A-C, road letters, "O" after leaving the grid,
      /// "Z" where a touch resumed after a lift, and "0" markers; starts as "0".
      /// </summary>
      private string[] PathStatus;
      /// <summary>
      /// IdLst holds stylus ids and IdxLst, at the same positions, the finger slot given to each;
      /// the lowest free slot is handed out first.
      /// </summary>
      private List<int> IdLst = new List<int>();
      private List<int> IdxLst = new List<int>();
      /// <summary>
      /// Set when the test has ended; the next timer tick then closes the form.
      /// </summary>
      private bool _closeForm;
      /// <summary>
      /// Flag shared by the timer and ThdDisplayDrawStatus so a DisplayDrawStatus pass is skipped
      /// while another has it set.
      /// </summary>
      private bool _timerBusy;
      /// <summary>
      /// Stays false until FormDraw_Load finishes, so paint events before then draw nothing.
      /// </summary>
      private bool _formLoad;

      // Microsoft Pen Input Integration (PC Tablet Form)
      private Tablet _CurrentTablet;
      /// <summary>
      /// Device kind seen at the last StylusDown; packets and lifts are ignored unless it is touch.
      /// </summary>
      private TabletDeviceKind _TabletKind = TabletDeviceKind.Mouse;
      /// <summary>
      /// Created idle; FormDraw_Load adds this form as its plugin and enables it.
      /// </summary>
      private readonly RealTimeStylus _RealTimeStylus;

      /// <summary>
      /// Sets up a borderless maximized window at the origin with a right-click menu; the timer
      /// stays off until FormDraw_Load.
      /// </summary>
      public FormDraw2()
      {
         InitializeComponent();
         timerCheck.Enabled = false;
         Location = new Point(0, 0);
         WindowState = FormWindowState.Maximized;
         FormBorderStyle = FormBorderStyle.None;
         ContextMenu = new ContextMenu();
         ContextMenu.MenuItems.Add("Clear", (s, e) => ClearDrawing());
         ContextMenu.MenuItems.Add("Exit",  (s, e) => ReturnMsg());
         lblFillStatus.Visible = false;
         lblFillStatus.Text = "";
         lblFillStatus.TextAlign = ContentAlignment.MiddleCenter;
         _RealTimeStylus = new RealTimeStylus(this, false);
         TopMost = false;
      }

      #region FormEvents

      //----------------
      //  Form Events
      //----------------

      private void FormDraw_Load(object sender, EventArgs e)
      {
         _ThisGraphics = CreateGraphics();
         _ThisGraphics.SmoothingMode = SmoothingMode.AntiAlias;
         _RealTimeStylus.AsyncPluginCollection.Add(this);
         _RealTimeStylus.MultiTouchEnabled = true;
         _RealTimeStylus.Enabled = true;

         // Each error raised from a flag below 100 spends one of these chances.
         LeftChance = FailLimit;
         // Scales the path sizes from the TpWidth by TpHeight design to the form, rounding up:
         // with TpWidth 1280 and Width 1920, scrX is 1.5 and a width of 30 becomes 45.
         var scrX = (float)Width / TpWidth;
         var scrY = (float)Height / TpHeight;
         Dw2PathWidA = (int)Math.Ceiling(Dw2PathWidA * scrX);
         Dw2PathWidB = (int)Math.Ceiling(Dw2PathWidB * scrX);
         Dw2PathWidC = (int)Math.Ceiling(Dw2PathWidC * scrX);
         Dw2PathHeiA = (int)Math.Ceiling(Dw2PathHeiA * scrY);
         Dw2PathHeiB = (int)Math.Ceiling(Dw2PathHeiB * scrY);
         Dw2PathHeiC = (int)Math.Ceiling(Dw2PathHeiC * scrY);

         // SetArea reads the coordinates, so it must follow SetCoordinate.
         SetCoordinate();
         SetArea();

         // 顯示: 繪圖狀態
         var xCenter = (Width - lblFillStatus.Width) / 2;
         // Places the status label just below the second block row (bottom edge _y4), centered
         // horizontally.
         var yBottom = _y4 + 2;
         lblFillStatus.Location = new Point(xCenter, yBottom);
         lblFillStatus.Visible = true;

         // Initializes per-finger state and starts the clock; _formLoad is set only afterwards, so
         // the Refresh inside ClearDrawing does not yet run the paint reset.
         ClearDrawing();
         _formLoad = true;
         timerCheck.Enabled = true;
      }

      private void FormDraw2_FormClosed(object sender, FormClosedEventArgs e)
      {
         if (_ThisGraphics != null)
            _ThisGraphics.Dispose();
      }

      /// <summary>
      /// Space starts a new attempt if ClearDrawing allows it; Esc ends with the current RetMsg.
      /// </summary>
      private void FormDraw_KeyPress(object sender, KeyPressEventArgs e)
      {
         if (e.KeyChar == ' ')
            ClearDrawing();
         if (e.KeyChar == (char)27) //ESC
            ReturnMsg();
      }

      private void timerCheck_Tick(object sender, EventArgs e)
      {
         // While _closeForm is set the tick goes on even when a pass is busy, so closing is not
         // held up.
         if (!_closeForm && _timerBusy)
            return;
         _timerBusy = true;
         if (_closeForm)
         {
            // Fail count is FailLimit minus LeftChance: a limit of 3 with 1 left appends " (Fail
            // Counts: 2)".
            if (FailLimit > LeftChance) // Append Retry Info
               RetMsg += " (Fail Counts: " + (FailLimit - LeftChance) + ")";
            ReturnMsg();
         }
         else
            DisplayDrawStatus();
         _timerBusy = false;
      }

      private void ReturnMsg()
      {
         // Stops the timer and the stylus before closing, so neither keeps running against the
         // closing form; an empty RetMsg means no result was reached and is reported as a cancel.
         timerCheck.Enabled = false;
         try
         {
            _RealTimeStylus.Dispose();
         }
         catch // Ignore error
         {
         }
         if (RetMsg == "")
            RetMsg = "FAIL (User Canceled)";
         Close();
      }

      protected override void WndProc(ref Message m)
      {
         // Messages with id 296 are dropped here without reaching the base handler.
         if (m.Msg == 296)
            return;
         base.WndProc(ref m);
      }

      private void FormDraw_Paint(object sender, PaintEventArgs e)
      {
         // A repaint wipes the drawing back to the plain grid, so the painted masks and previous
         // total are zeroed; the next CheckPercent then sees every finished path as changed and
         // repaints it.
         if (_formLoad)
         {
            DrawBkgnd();
            for (var i = 0; i < Fingers; i++)
               PathFinished0[i] = 0;
            PercentAll0 = 0;
         }
      }

      #endregion

      #region Windows Form Designer generated code

      private System.ComponentModel.IContainer components = null;
      private System.Windows.Forms.Label lblFillStatus;
      private System.Windows.Forms.Timer timerCheck;

      protected override void Dispose(bool disposing)
      {
         if (disposing)
         {
            // Release managed resources.
            if (components != null)
            {
               components.Dispose();
            }
         }

         // Release unmanaged resources. If disposing is false, 
         // only the following code is executed.

         // Call Dispose on your base class.
         base.Dispose(disposing);
      }

      /// <summary>
      /// Required method for Designer support - do not modify
      /// the contents of this method with the code editor.
      /// </summary>
      [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
      private void InitializeComponent()
      {
         this.components = new System.ComponentModel.Container();

         this.lblFillStatus = new System.Windows.Forms.Label();
         this.timerCheck = new System.Windows.Forms.Timer(this.components);
         this.SuspendLayout();
         this.lblFillStatus.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Bold);
         this.lblFillStatus.ForeColor = System.Drawing.Color.Yellow;
         this.lblFillStatus.Location = new System.Drawing.Point(0, 0);
         this.lblFillStatus.Name = "lblFillStatus";
         this.lblFillStatus.Size = new System.Drawing.Size(400, 65);
         this.lblFillStatus.TabIndex = 0;
         this.lblFillStatus.Text = "Text";
         this.lblFillStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
         this.timerCheck.Interval = 333;
         this.timerCheck.Tick += new System.EventHandler(this.timerCheck_Tick);
         this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
         this.BackColor = System.Drawing.Color.Black;
         this.ClientSize = new System.Drawing.Size(782, 496);
         this.Controls.Add(this.lblFillStatus);
         this.Font = new System.Drawing.Font("Tahoma", 8.25F);
         this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
         this.Name = "FormDraw2";
         this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
         this.Text = "FormDraw";
         this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormDraw2_FormClosed);
         this.Load += new System.EventHandler(this.FormDraw_Load);
         this.Paint += new System.Windows.Forms.PaintEventHandler(this.FormDraw_Paint);
         this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.FormDraw_KeyPress);
         this.ResumeLayout(false);
      }

      #endregion

      /// <summary>
      /// Runs on the UI thread from the timer or ThdDisplayDrawStatus: checks each finger for a
      /// lift on a bad spot, judges time and error state, updates progress and rewrites the label.
      /// </summary>
      private void DisplayDrawStatus()
      {
         // 繪圖路線 - 資料彙整
         for (var i = 0; i < Fingers; i++)
         {
            var status = PathStatus[i];
            var last = status.Substring(status.Length - 1);
            // Once a finger is lifted, its status must end on a corner, "Z" or the "0" marker that
            // follows the corner completing a path. Any other last character (road or "O")
            // counts as a break. A status of just "0" is the fresh state after a clear, when
            // LineBroken is already true.
            bool notBroken = "0123456789ABCZ".Contains(last) || status == "0";
            // CheckLineBroken acts only while the finger is up, so a finger still moving along a
            // road is not penalized.
            if (!notBroken) CheckLineBroken(i);
         }

         // 剩餘時間
         var timeLeft = TimeLimit - TimeStart.ElapsedMilliseconds / 1000;
         if (timeLeft < 0) timeLeft = 0;

         // 錯誤狀況
         var strPath = "";
         // Flag 50 marks an error recovered by re-entering a corner, so only 100 (out of bounds)
         // or 200 (broken line) count as a current failure.
         if (ErrFlagAll > 50 || timeLeft <= 0) // 繪圖失敗
         {
            if (timeLeft <= 0)
            {
               RetMsg = "FAIL (Time is up.)";
               strPath = "Time is up !! Press [ESC] key to exit." + Environment.NewLine;
               _closeForm = true;
            }
            else
            {
               RetMsg = "FAIL";
               // With chances left the attempt can continue, since re-entering a corner lowers the
               // flag to 50; with none left the test ends.
               if (LeftChance > 0)
                  strPath = "Re-draw or press [SPACE] to retry again." + Environment.NewLine;
               else
               {
                  strPath = "Up to the limits. Press [ESC] to exit." + Environment.NewLine;
                  _closeForm = true;
               }
            }
            lblFillStatus.ForeColor = Color.White;
            lblFillStatus.BackColor = Color.DarkRed;
         }
         else if (lblFillStatus.BackColor == Color.DarkRed) // 恢復正常繪圖
         {
            // Dark red shows a failure displayed earlier; once every flag is 50 or lower the
            // normal colors and an empty RetMsg return.
            lblFillStatus.ForeColor = Color.Yellow;
            lblFillStatus.BackColor = Color.Black;
            RetMsg = "";
         }

         // 繪圖進度
         if (timeLeft > 0 && LeftChance > 0)
            CheckPercent();

         // Reads like "2 Fingers Drawing:  50%  Finished", then fail counts and seconds left on
         // the next line.
         var txt = (strPath + "2 Fingers Drawing:  " + PercentAll1.ToString("F0")
              + "%  Finished" + "\r\n(Fail Counts: " + (FailLimit - LeftChance) + ")"
              + "  Time Left : " + timeLeft + " sec");
         lblFillStatus.Text = txt;
      }

      /// <summary>
      /// Path 0..7 as start corner, road, end corner; PathTxt2 gives the reverse so either drawing
      /// direction matches. Other indexes give "".
      /// </summary>
      private string PathTxt1(int pathIdx)
      {
         switch (pathIdx)
         {
            case 0: return "1U4";
            case 1: return "5E6";
            case 2: return "7F8";
            case 3: return "9DC";
            case 4: return "1L9";
            case 5: return "2GA";
            case 6: return "3HB";
            case 7: return "4RC";
         }
         return "";
      }

      /// <summary>
      /// Reverse of each PathTxt1 entry; tracing from 4 to 1 along U leaves "4U1".
      /// </summary>
      private string PathTxt2(int pathIdx)
      {
         switch (pathIdx)
         {
            case 0: return "4U1";
            case 1: return "6E5";
            case 2: return "8F7";
            case 3: return "CD9";
            case 4: return "9L1";
            case 5: return "AG2";
            case 6: return "BH3";
            case 7: return "CR4";
         }
         return "";
      }

      /// <summary>
      /// Pairs rows U and E, rows F and D, columns L and G, columns H and R; a path does not count
      /// for a finger whose earlier trace already holds its partner.
      /// </summary>
      private int PathIdxBunch(int pathIdx)
      {
         switch (pathIdx)
         {
            case 0: return 1;
            case 1: return 0;
            case 2: return 3;
            case 3: return 2;
            case 4: return 5;
            case 5: return 4;
            case 6: return 7;
            case 7: return 6;
         }
         return 0;
      }

      private void CheckPercent()
      {
         // Changes under half a percent are ignored; one path is worth 12.5 percent with eight
         // paths.
         if (Math.Abs(PercentAll1 - PercentAll0) < 0.5) // 完成度沒進步
            return;
         for (var i = 0; i < Fingers; i++)
         {
            var pathIdx = 0;
            // Changed bits only: previous mask 0b0001 and current 0b0101 give 0b0100, so only path
            // 2 is looked at.
            var bFlags = PathFinished1[i] ^ PathFinished0[i];
            if (bFlags == 0)
               continue;
            // Stored before the inner loop, so when finger 1 is examined finger 0's mask is
            // already the current one.
            PathFinished0[i] = PathFinished1[i];
            while (bFlags != 0)
            {
               // When the total did not rise, every changed path, gained or lost, is painted gray;
               // newly finished paths get translucent cyan with orange corners.
               if ((bFlags & 1) == 1)
               {
                  if (PercentAll1 > PercentAll0) // 完成度進步
                  {
                     if (((PathFinished1[i] >> pathIdx) & 1) == 1) // 第 pathIdx 條路線已完成，進度有進步
                     {
                        int iOth = i ^ 1; // 另一隻手指 (i == 0 ? 1 : 0)
                        bool bothFinished = ((PathFinished0[iOth] >> pathIdx) & 1) == 1; // 另一指是否也已完成此路線
                        if (!bothFinished)
                           PathPaint(pathIdx, Color.FromArgb(128, 0, 255, 255), Color.FromArgb(80, 255, 140, 0)); // 前次該條路完成度未完成，這次通過檢驗了
                     }
                  }
                  else // 完成度沒進步
                     PathPaint(pathIdx, Color.FromArgb(192, 128, 128, 128), Color.FromArgb(80, 255, 140, 0)); // 退步or未完成
               }
               pathIdx++;
               bFlags >>= 1;
            }
         }
         // Remembers the painted total; above 99 percent the test passes and the next tick closes
         // the form.
         PercentAll0 = PercentAll1;
         RetMsg = "";
         if (PercentAll1 > 99)
         {
            _closeForm = true;
            RetMsg = "PASS";
         }
      }

      /// <summary>
      /// Starts a new attempt, ignored when no chances remain or time is up. Fresh arrays drop all
      /// traces, flags and percentages, each finger starts as "0" and lifted, the grid is redrawn
      /// and the clock restarts. Fail counts persist because LeftChance is not reset.
      /// </summary>
      private void ClearDrawing()
      {
         if (LeftChance > 0 && !RetMsg.Contains("Time is up"))
         {
            lblFillStatus.Text = "";
            lblFillStatus.ForeColor = Color.Yellow;
            lblFillStatus.BackColor = Color.Black;
            PntRaw1 = new Point[Fingers];
            Pnt1 = new Point[Fingers];
            ErrFlag = new int[Fingers];
            LineBroken = new bool[Fingers];
            Percent0 = new float[Fingers];
            Percent1 = new float[Fingers];
            PathFinished0 = new int[Fingers];
            PathFinished1 = new int[Fingers];
            PathStatus = new string[Fingers];
            for (int i = 0; i < Fingers; i++)
            {
               PathStatus[i] = "0";
               LineBroken[i] = true;
            }
            ErrFlagAll = 0;
            PercentAll0 = PercentAll1 = 0;
            RetMsg = "";
            // Refresh repaints at once; after load FormDraw_Paint also redraws the grid and resets
            // the painted masks.
            Refresh();
            DrawBkgnd();
            TimeStart.Restart();
         }
      }

      /// <summary>
      /// Fills the whole form, then roads gray, the four outer corners saddle brown and the other
      /// eight blocks dark slate gray; inner crossing blocks look like road because the rows cover
      /// them.
      /// </summary>
      private void DrawBkgnd()
      {
         // 底盤(背景)繪圖
         var rctBkgnd = new Rectangle(0, 0, Width, Height);
         using (var brush = new SolidBrush(BlackBkgnd ? Color.Black : Color.Ivory)) _ThisGraphics.FillRectangle(brush, rctBkgnd);
         DrawRectangleCorners(Color.Gray, Color.SaddleBrown, Color.DarkSlateGray);
      }

      /// <summary>
      /// Lays out four block columns and rows symmetric about the center, each block B wide, outer
      /// margin A and gap C after the first column. With Width 1000, A 50, B 40, C 100: _x1 50, _x2
      /// 90, _x3 190, _x4 230, _x5 770, _x7 910, _x8 950.
      /// </summary>
      private void SetCoordinate()
      {
         _x1 =              Dw2PathWidA;
         _x2 =              Dw2PathWidA + Dw2PathWidB;
         _x3 =              Dw2PathWidA + Dw2PathWidB + Dw2PathWidC;
         _x4 =              Dw2PathWidA + Dw2PathWidB + Dw2PathWidC + Dw2PathWidB;
         _x5 = Width      - Dw2PathWidA - Dw2PathWidB - Dw2PathWidC - Dw2PathWidB;
         _x7 = Width      - Dw2PathWidA - Dw2PathWidB;
         _x8 = Width      - Dw2PathWidA;

         _y1 =              Dw2PathHeiA;
         _y2 =              Dw2PathHeiA + Dw2PathHeiB;
         _y3 =              Dw2PathHeiA + Dw2PathHeiB + Dw2PathHeiC;
         _y4 =              Dw2PathHeiA + Dw2PathHeiB + Dw2PathHeiC + Dw2PathHeiB;
         _y5 = Height     - Dw2PathHeiA - Dw2PathHeiB - Dw2PathHeiC - Dw2PathHeiB;
         _y7 = Height     - Dw2PathHeiA - Dw2PathHeiB;
         _y8 = Height     - Dw2PathHeiA;
      }

      private void SetArea()
      {
         // Blocks are B+1 square, so adjoining strips share an edge pixel; rows run from _x2 to
         // _x7 inclusive (821 pixels in the example above) and overlap the middle blocks, which is
         // why CheckReportPoint tests blocks before roads.
         var w1 = Dw2PathWidB + 1;
         var w3 = _x7 - _x2 + 1;
         var h1 = Dw2PathHeiB + 1;
         var h3 = _y7 - _y2 + 1;

         Area1 = new Rectangle(_x1, _y1, w1, h1);
         Area2 = new Rectangle(_x3, _y1, w1, h1);
         Area3 = new Rectangle(_x5, _y1, w1, h1);
         Area4 = new Rectangle(_x7, _y1, w1, h1);
         Area5 = new Rectangle(_x1, _y3, w1, h1);
         Area6 = new Rectangle(_x7, _y3, w1, h1);
         Area7 = new Rectangle(_x1, _y5, w1, h1);
         Area8 = new Rectangle(_x7, _y5, w1, h1);
         Area9 = new Rectangle(_x1, _y7, w1, h1);
         AreaA = new Rectangle(_x3, _y7, w1, h1);
         AreaB = new Rectangle(_x5, _y7, w1, h1);
         AreaC = new Rectangle(_x7, _y7, w1, h1);

         AreaI = new Rectangle(_x3, _y3, w1, h1);
         AreaJ = new Rectangle(_x5, _y3, w1, h1);
         AreaM = new Rectangle(_x3, _y5, w1, h1);
         AreaN = new Rectangle(_x5, _y5, w1, h1);

         AreaU = new Rectangle(_x2, _y1, w3, h1);
         AreaE = new Rectangle(_x2, _y3, w3, h1);
         AreaF = new Rectangle(_x2, _y5, w3, h1);
         AreaD = new Rectangle(_x2, _y7, w3, h1);

         AreaL = new Rectangle(_x1, _y2, w1, h3);
         AreaG = new Rectangle(_x3, _y2, w1, h3);
         AreaH = new Rectangle(_x5, _y2, w1, h3);
         AreaR = new Rectangle(_x7, _y2, w1, h3);
      }

      private void DrawRectangleCorners(Color clrPath, Color clrCnr1, Color clrCnr2)
      {
         var rctPath1 = new[] { AreaU, AreaE, AreaF, AreaD, AreaL, AreaG, AreaH, AreaR };
         using (var brush = new SolidBrush(clrPath)) _ThisGraphics.FillRectangles(brush, rctPath1);
         var rctCnr1 = new[] { Area1, Area4, Area9, AreaC };
         using (var brush = new SolidBrush(clrCnr1)) _ThisGraphics.FillRectangles(brush, rctCnr1);
         var rctCnr2 = new[] { Area2, Area3, Area5, Area6, Area7, Area8, AreaA, AreaB };
         using (var brush = new SolidBrush(clrCnr2)) _ThisGraphics.FillRectangles(brush, rctCnr2);
      }

      // Paint a finished path with its two end corners
      private void PathPaint(int pathIdx, Color clrPath, Color clrCnr)
      {
         // Paints the whole row or column from the first block's near edge to the last block's far
         // edge, _x8 - _x1 + 1 = 901 pixels in the example, then the two end corners; other
         // indexes paint nothing.
         var w1 = Dw2PathWidB + 1;
         var h1 = Dw2PathHeiB + 1;
         var w2 = _x8 - _x1 + 1;
         var h2 = _y8 - _y1 + 1;

         var brshPath = new SolidBrush(clrPath);
         var brshCnr = new SolidBrush(clrCnr);
         switch (pathIdx)
         {
            case 0: // 1U4
               _ThisGraphics.FillRectangle(brshPath, _x1, _y1, w2, h1);
               _ThisGraphics.FillRectangle(brshCnr, Area1);
               _ThisGraphics.FillRectangle(brshCnr, Area4);
               break;
            case 1: // 5E6
               _ThisGraphics.FillRectangle(brshPath, _x1, _y3, w2, h1);
               _ThisGraphics.FillRectangle(brshCnr, Area5);
               _ThisGraphics.FillRectangle(brshCnr, Area6);
               break;
            case 2: // 7F8
               _ThisGraphics.FillRectangle(brshPath, _x1, _y5, w2, h1);
               _ThisGraphics.FillRectangle(brshCnr, Area7);
               _ThisGraphics.FillRectangle(brshCnr, Area8);
               break;
            case 3: // 9DC
               _ThisGraphics.FillRectangle(brshPath, _x1, _y7, w2, h1);
               _ThisGraphics.FillRectangle(brshCnr, Area9);
               _ThisGraphics.FillRectangle(brshCnr, AreaC);
               break;
            case 4: // 1L9
               _ThisGraphics.FillRectangle(brshPath, _x1, _y1, w1, h2);
               _ThisGraphics.FillRectangle(brshCnr, Area1);
               _ThisGraphics.FillRectangle(brshCnr, Area9);
               break;
            case 5: // 2GA
               _ThisGraphics.FillRectangle(brshPath, _x3, _y1, w1, h2);
               _ThisGraphics.FillRectangle(brshCnr, Area2);
               _ThisGraphics.FillRectangle(brshCnr, AreaA);
               break;
            case 6: // 3HB
               _ThisGraphics.FillRectangle(brshPath, _x5, _y1, w1, h2);
               _ThisGraphics.FillRectangle(brshCnr, Area3);
               _ThisGraphics.FillRectangle(brshCnr, AreaB);
               break;
            case 7: // 4RC
               _ThisGraphics.FillRectangle(brshPath, _x7, _y1, w1, h2);
               _ThisGraphics.FillRectangle(brshCnr, Area4);
               _ThisGraphics.FillRectangle(brshCnr, AreaC);
               break;
         }
         brshPath.Dispose();
         brshCnr.Dispose();
      }

      /// <summary>
      /// Classifies one pixel point for finger idx and returns its drawing color. Inner blocks only
      /// run the break check; corners are tested before roads because roads overlap the middle
      /// corners; anything else is out of bounds and drawn red.
      /// </summary>
      private Color CheckReportPoint(int x, int y, int idx)
      {
         var clrInit = ColorId[idx];
         var clrPoint = clrInit;
         var blnMatch = false;
         var rctCorner = new[] { Area1, Area2, Area3, Area4, Area5, Area6, Area7, Area8, Area9, AreaA, AreaB, AreaC };
         var pathCorner = new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "A", "B", "C" };
         var rctPath1  = new[] { AreaU, AreaD, AreaL, AreaR, AreaE, AreaF, AreaG, AreaH };
         var pathRoad = new[] { "U", "D", "L", "R", "E", "F", "G", "H" };
         var rctInner = new[] { AreaI, AreaJ, AreaM, AreaN };
         if (rctInner.Any(t => t.Contains(x, y)))
            CheckLineBroken(idx);
         else
         {
            // PathCorner
            for (var i = 0; i < rctCorner.Length; i++)
               if (rctCorner[i].Contains(x, y))
               {
                  SetPathTxtIn(PathCase.Corner, pathCorner[i], idx);
                  blnMatch = true;
                  break;
               }
            // PathRoad
            if (!blnMatch)
               for (var i = 0; i < rctPath1.Length; i++)
                  if (rctPath1[i].Contains(x, y))
                  {
                     SetPathTxtIn(PathCase.Road, pathRoad[i], idx);
                     blnMatch = true;
                     break;
                  }
            // 出界
            if (!blnMatch)
            {
               SetPathTxtOut(idx);
               clrPoint = Color.Red;
            }
         }

         // 顏色 (變換 - 出錯：失誤次數計數)
         if (ErrFlag[idx] < 100)
            clrPoint = clrInit;
         else if (ErrFlag[idx] > 100 && clrPoint != Color.Red)
            clrPoint = Color.DarkRed;
         // Flag below 100 gives the finger's color; flag 200 gives dark red unless the point is
         // outside; with flag 100 only outside points stay red.
         return clrPoint;
      }

      // 回報路徑
      private enum PathCase { Corner, Road };
      /// <summary>
      /// Appends one corner or road character, collapsing middle corners: tracing U from 1 gives
      /// "1U", "1U2", back to "1U" when U follows 2, then "1U3", "1U" and finally "1U4". A
      /// character equal to the current last one is not appended.
      /// </summary>
      private void SetPathTxtIn(PathCase pathCase, string addChar, int idx)
      {
         var txt = PathStatus[idx];
         var last = txt.Substring(txt.Length - 1);
         if (last != addChar)
         {
            // A middle corner right before is dropped: 2 or 3 before road U or corner 4, 5 before
            // corner 1, and so on, so only end corners remain.
            var isHit = pathCase == PathCase.Corner
               ? (addChar == "1" && "25".Contains(last) || addChar == "4" && "36".Contains(last) || addChar == "9" && "7A".Contains(last) || addChar == "C" && "8B".Contains(last))
               : (addChar == "U" && "23".Contains(last) || addChar == "D" && "AB".Contains(last) || addChar == "L" && "57".Contains(last) || addChar == "R" && "68".Contains(last));
            if (isHit)
            {
               txt = txt.Substring(0, txt.Length - 1);
               // The new last character decides the append; a one-character remainder is used
               // whole.
               last = txt.Length > 1 ? txt.Substring(txt.Length - 1) : txt;
            }
         }
         // 進入角區: 已有錯誤時將錯誤旗標降為 50
         if (pathCase == PathCase.Corner && ErrFlag[idx] > 0 && LeftChance > 0)
            SetErrFlag(idx, 50);
         // At touch-down LineBroken is still true, so the character becomes "Z"; starting on a
         // road also records a broken line.
         if (CheckLineBroken(addChar, idx))
            addChar = "Z";
         if (last != addChar)
            txt += addChar;
         // No change means no rescoring.
         if (PathStatus[idx] == txt)
            return;
         PathStatus[idx] = txt;
         ChkPathFinished(idx);
      }

      // 回報出界
      private void SetPathTxtOut(int idx)
      {
         // The first exit since the flag fell below 100 costs a chance unless time is up; further
         // outside points add nothing, and "O" is written once per stay outside.
         if (ErrFlag[idx] < 100)
         {
            if (!RetMsg.Contains("Time is up") && LeftChance > 0)
               LeftChance--;
            SetErrFlag(idx, 100);
         }
         if (!PathStatus[idx].EndsWith("O"))
            PathStatus[idx] += "O";
      }

      // 回報斷線
      private void CheckLineBroken(int idx)
      {
         // Acts only while the finger is up, once per error: a chance is spent only if the finger
         // was not already out of bounds, and the flag becomes 200.
         if (LineBroken[idx] && ErrFlag[idx] < 200)
         {
            if (!RetMsg.Contains("Time is up") && LeftChance > 0 && ErrFlag[idx] < 100)
               LeftChance--;
            SetErrFlag(idx, 200);
         }
      }

      // 回報斷線 (跨方法重載)
      private bool CheckLineBroken(string addChar, int idx)
      {
         // Corner characters never count as a break; the return tells SetPathTxtIn whether the
         // finger is up.
         var match = "123456789ABC".Contains(addChar);
         if (!match)
            CheckLineBroken(idx);
         return LineBroken[idx];
      }

      /// <summary>
      /// Scores finger idx: a path counts when this trace holds it in either direction, the other
      /// finger's trace does not, and this trace minus its last three characters lacks the bunched
      /// partner. Returns count over 8 as percent, two paths giving 25, and stores the mask in
      /// PathFinished1.
      /// </summary>
      private float PathStatusFinished(int idx)
      {
         // 繪圖路線 - 路線完成度
         var txt = PathStatus[idx];
         // Fewer than three characters cannot hold a path.
         if (txt.Length < 3)
            return 0;
         var txtInit = PathStatus[idx].Substring(0, PathStatus[idx].Length - 3);
         var txtFinal = PathStatus[idx].Substring(PathStatus[idx].Length - 3);
         // The other finger's slot, valid for slots 0 and 1.
         var idx1 = idx ^ 1; // idx == 0 ? 1 : 0
         var txt2 = PathStatus[idx1];
         var pathDesc = new string[,]
            {
               {
                  "1U4", "5E6", "7F8", "9DC", "1L9", "2GA", "3HB", "4RC"
               },
               {
                  "4U1", "6E5", "8F7", "CD9", "9L1", "AG2", "BH3", "CR4"
               }
            };
         var pathW1 = new[] {PathTxt1(0), PathTxt1(1), PathTxt1(2), PathTxt1(3), PathTxt1(4), PathTxt1(5), PathTxt1(6), PathTxt1(7)};
         var pathW2 = new[] {PathTxt2(0), PathTxt2(1), PathTxt2(2), PathTxt2(3), PathTxt2(4), PathTxt2(5), PathTxt2(6), PathTxt2(7)};
         var pathDir = new[] {"U", "E", "F", "D", "L", "G", "H", "R"};
         var pathFlag = 1;
         var pathFinish = 0;
         var pathCnt = 0;
         var pathCountMax = pathDesc.GetLength(1);
         for (var i = 0; i < pathCountMax; i++)
         {
            var isPathFin = txt.Contains(pathW1[i])||txt.Contains(pathW2[i]);
            if (isPathFin)
            {
               var isPathFin2 = txt2.Contains(pathW1[i])||txt2.Contains(pathW2[i]);
               var pathIdxOther = PathIdxBunch(i);
               var isPathInit = txtInit.Contains(PathTxt1(pathIdxOther)) || txtInit.Contains(PathTxt2(pathIdxOther));
               var isPathFinTrue = txtFinal.Contains(pathW1[i])||txtFinal.Contains(pathW2[i]);
               // A path that cannot count but was just completed has its road letter replaced by
               // "0", so "0Z1U40R6E5" becomes "0Z1U40R605" and it is no longer found.
               if (!isPathFin2 && !isPathInit)
               {
                  pathFinish |= pathFlag;
                  pathCnt++;
               }
               else if (isPathFinTrue)
               {
                  var dirTxt = pathDir[i];
                  PathStatus[idx] = txt.Replace(dirTxt, "0");
               }
            }
            pathFlag <<= 1;
         }
         PathFinished1[idx] = pathFinish;
         return 100.0f * pathCnt / pathCountMax;
      }

      /// <summary>
      /// ErrFlagAll is the highest flag of either finger, so one finger's error shows as failure
      /// until both are at 50 or less.
      /// </summary>
      private void SetErrFlag(int idx, int value)
      {
         if (ErrFlag[idx] == value)
            return;
         ErrFlag[idx] = value;
         ErrFlagAll = ErrFlag.Max();
      }

      private void ChkPathFinished(int idx)
      {
         // A change over half a percent goes into the shared total: 12.5 to 25 adds 12.5.
         Percent0[idx] = Percent1[idx];
         Percent1[idx] = PathStatusFinished(idx);
         var isPercent = Math.Abs(Percent1[idx] - Percent0[idx]) > 0.5; // 百分比是否有增減
         if (isPercent)
         {
            PercentAll1 += Percent1[idx] - Percent0[idx];
            // Marks where a change was counted. DisplayDrawStatus treats a trailing "0" like the
            // corner before it, so lifting there is no break.
            PathStatus[idx] += "0"; // 區分路線狀態...
            // Refreshes the display at once from a worker thread instead of waiting for the next
            // tick.
            var th = new Thread(ThdDisplayDrawStatus);
            th.Start();
         }
      }

      private void ThdDisplayDrawStatus()
      {
         // Skips if a pass is running; otherwise Invoke runs DisplayDrawStatus on the UI thread
         // and waits for it.
         if (!_timerBusy)
         {
            _timerBusy = true;
            if (InvokeRequired)
               Invoke(new MethodInvoker(DisplayDrawStatus));
            else
               DisplayDrawStatus();
            _timerBusy = false;
         }
      }

      #region IStylusAsyncPlugin Members

      public DataInterestMask DataInterest
      {
         // Range notifications feed the slot lists, down and up feed LineBroken, packets feed
         // drawing; the empty plugin methods are not requested here.
         get { return DataInterestMask.Packets |
                      DataInterestMask.StylusDown |
                      DataInterestMask.StylusUp |
                      DataInterestMask.StylusInRange |
                      DataInterestMask.StylusOutOfRange |
                      DataInterestMask.Error ;
         }
      }

      /// <summary>
      /// Finds the finger's slot through IdLst and IdxLst, ignores unknown or third fingers, then
      /// walks the buffer in steps of PacketPropertyCount, taking the first two values as X and Y.
      /// </summary>
      public void Packets(RealTimeStylus sender, PacketsData data)
      {
         // 判斷設備
         if (_CurrentTablet == null || _TabletKind != TabletDeviceKind.Touch) 
            return;

         int ex;
         var sid = data.Stylus.Id;       //Stylus ID
         var idx = IdLst.FindIndex(0, s => s == sid);  //finger(i)
         if (idx < 0 || idx > Fingers - 1) return;
         ex = IdxLst[idx];               //Pnt(i)
         if (ex < 0 || ex > Fingers - 1) return;
         for (var i = 0; i < data.Count; i += data.PacketPropertyCount) // Unpack and build the packet data
         {
            var p = new Point(data[i], data[i+1]);   //X, Y
            // Repeated raw points are skipped so they do not rerun the path checks.
            if (p == PntRaw1[ex])
               continue;
            PntRaw1[ex] = p;
            var pPrev = Pnt1[ex];
            // The old pixel point starts the line; the new point is judged before drawing so its
            // color shows the result.
            Pnt1[ex] = MappingPoint(p);

            var pen = new Pen(CheckReportPoint(Pnt1[ex].X, Pnt1[ex].Y, ex), PointSize);
            try
            {
               _ThisGraphics.DrawLine(pen, pPrev.X, pPrev.Y, Pnt1[ex].X, Pnt1[ex].Y);
            }
            catch // Prevent any errors
            {
            }
            pen.Dispose();
         }
      }

      private Point MappingPoint(Point p)
      {
         // Ink coordinates are HIMETRIC, 2540 per inch, so multiplying by DPI over 2540 gives
         // pixels: 25400 at 96 DPI is 960.
         var xx = Math.Round(p.X * _ThisGraphics.DpiX / 2540f);          // Do the transform by hand.
         var yy = Math.Round(p.Y * _ThisGraphics.DpiY / 2540f);
         var pn = new Point((int)xx, (int)yy);
         return pn;
      }

      /// <summary>
      /// Records the device kind, gives a new stylus the lowest free slot, judges the touch-down
      /// point and marks an 8-pixel dot; LineBroken is cleared only afterwards so a touch-down is
      /// judged as a resumption.
      /// </summary>
      public void StylusDown(RealTimeStylus sender, StylusDownData data)
      {
         // 判斷設備
         _CurrentTablet = sender.GetTabletFromTabletContextId(data.Stylus.TabletContextId);
         _TabletKind = _CurrentTablet.DeviceKind;
         if (_CurrentTablet == null || _TabletKind != TabletDeviceKind.Touch)
            return;

         var sid = data.Stylus.Id;   //Stylus ID
         var idx = IdLst.FindIndex(0, s => s == sid);  //finger(i)
         if (idx < 0)
         {
            IdLst.Add(sid);
            idx = 0;
            while (IdxLst.Count > 0 && IdxLst.FindIndex(0, s => s == idx) >= 0) idx++;  // Find sequential position
            IdxLst.Add(idx);     //Pnt(i)
         }
         else
            idx = IdxLst[idx];   //Pnt(i)
         // A third finger gets slot 2 and is ignored.
         if (idx > Fingers - 1) return;
         Pnt1[idx] = MappingPoint(new Point(data[0], data[1]));
         var brush = new SolidBrush(CheckReportPoint(Pnt1[idx].X, Pnt1[idx].Y, idx));
         try
         {
            _ThisGraphics.FillEllipse(brush, Pnt1[idx].X - 4, Pnt1[idx].Y - 4, 8, 8);
         }
         catch // Prevent any errors
         {
         }
         brush.Dispose();
         LineBroken[idx] = false;
      }

      public void StylusUp(RealTimeStylus sender, StylusUpData data)
      {
         // 判斷設備
         if (_TabletKind != TabletDeviceKind.Touch)
            return;

         var sid = data.Stylus.Id;       //Stylus ID
         int idx = IdLst.FindIndex(0, s => s == sid);  //finger(i)
         if (idx < 0 || idx > Fingers - 1) return;
         idx = IdxLst[idx];   //Pnt(i)
         if (idx < 0 || idx > Fingers - 1) return;
         // DisplayDrawStatus then treats a trace ending on a road or "O" as a break.
         LineBroken[idx] = true;
      }

      public void Error(RealTimeStylus sender, ErrorData data)
      {
         // Raises an assertion in debug builds showing the data id and inner exception.
         Debug.Assert(false, null, string.Format("An error occurred.  DataId={0}, Exception={1}", data.DataId, data.InnerException));
      }

      public void RealTimeStylusDisabled(RealTimeStylus sender, RealTimeStylusDisabledData data) { }

      public void RealTimeStylusEnabled(RealTimeStylus sender, RealTimeStylusEnabledData data) { }

      public void StylusInRange(RealTimeStylus sender, StylusInRangeData data)
      {
         int sid = data.Stylus.Id;       //Stylus ID
         // Gives a stylus its slot early, by the same lowest-free rule as StylusDown, so packets
         // can be mapped.
         int idx = IdLst.FindIndex(0, s => s == sid);  //finger(i)
         if (idx < 0)
         {
            IdLst.Add(sid);
            idx = 0;
            while (IdxLst.Count > 0 && IdxLst.FindIndex(0, s => s == idx) >= 0) idx++;  // Find sequential position
            IdxLst.Add(idx);     //Pnt(i)
         }
      }

      public void StylusOutOfRange(RealTimeStylus sender, StylusOutOfRangeData data)
      {
         var sid = data.Stylus.Id;       //Stylus ID
         // Frees the stylus id and its slot; slot values are unique, so removing by value drops
         // the paired entry.
         int idx = IdLst.FindIndex(0, s => s == sid);  //finger(i)
         if (idx<0) return;
         idx = IdxLst[idx];   //Pnt(i)
         IdLst.Remove(sid);
         IdxLst.Remove(idx);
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
