/*
 * Lays out and paints the six-path touch drawing test and holds the state of each attempt.
 * SetCoordinate turns the scaled sizes into column edges and row heights. SetArea turns those into
 * start areas, end areas and bars, which DrawBkgnd fills on the form's Graphics. ClearDrawing
 * resets the per-finger LineHistory list for a new attempt, DisplayDrawStatus shows the countdown
 * and flags a timeout, and CheckReportPoint records touch points. SetCoordinate must run before
 * SetArea, and SetArea before the histories are built, since they take its area arrays.
 */
using System;
using System.Drawing;

namespace Drawing
{
    partial class FormDrawVerticalLines
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblFillStatus = new System.Windows.Forms.Label();
            this.timerCheck = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // lblFillStatus
            // 
            this.lblFillStatus.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblFillStatus.ForeColor = System.Drawing.Color.Yellow;
            this.lblFillStatus.Location = new System.Drawing.Point(0, 0);
            this.lblFillStatus.Name = "lblFillStatus";
            this.lblFillStatus.Size = new System.Drawing.Size(330, 65);
            this.lblFillStatus.TabIndex = 1;
            this.lblFillStatus.Text = "Text";
            this.lblFillStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // timerCheck
            // 
            this.timerCheck.Interval = 333;
            this.timerCheck.Tick += new System.EventHandler(this.timerCheck_Tick);
            // 
            // FormDrawVerticalLines
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(782, 496);
            this.Controls.Add(this.lblFillStatus);
            this.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "FormDrawVerticalLines";
            this.Text = "FormDrawVerticalLines";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormDrawVerticalLines_FormClosed);
            this.Load += new System.EventHandler(this.FormDrawVerticalLines_Load);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.FormDrawVerticalLines_Paint);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.FormDraw_KeyPress);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label lblFillStatus;
        /// <summary>
        /// Ticks every 333 ms to refresh the countdown and, once _closeForm is set, to close the
        /// form.
        /// </summary>
        private System.Windows.Forms.Timer timerCheck;




        /// <summary>
        /// Seconds left use integer division: with TimeLimit 30 and 12,700 ms elapsed, 12,700 /
        /// 1000 = 12, so 18 is shown.
        /// </summary>
        private void DisplayDrawStatus()
        {
            long diffSecs = TimeLimit - TimeStart.ElapsedMilliseconds / 1000;
            if (diffSecs < 0) diffSecs = 0;

            string msg_ = "";
            // A timeout only sets _closeForm; the next timer tick closes the form. RetMsg then
            // contains "Time is up", which also stops ClearDrawing from starting another attempt.
            if (diffSecs <= 0)
            {
                lblFillStatus.ForeColor = Color.White;
                lblFillStatus.BackColor = Color.DarkRed;
                RetMsg = "FAIL (Time is up.)";
                msg_ = "Time is up !! Press [ESC] key to exit.\r\n";
                _closeForm = true;
            }
            var text = msg_ + "Drawing Test:  Time Left : " + diffSecs + " sec\r\n"
                      + "(Fail Counts: " + (FailLimit - LeftChance) + ")";
            lblFillStatus.Text = text;
        }

        /// <summary>
        /// Does nothing once the chances or the time have run out, so the last drawing stays on
        /// screen.
        /// </summary>
        private void ClearDrawing(bool timerRestart = true)
        {
            if (LeftChance > 0 && !RetMsg.Contains("Time is up"))
            {
                // Each finger gets a fresh history, and every history shares the same start and
                // end area arrays, where index i names column i in both.
                _pointsHistories.Clear();
                for (int i = 0; i < Fingers; i++)
                {
                    _pointsHistories.Add(new LineHistory());
                    _pointsHistories[i].StartAreas = _startAreas;
                    _pointsHistories[i].EndAreas = _endAreas;
                }

                lblFillStatus.Text = "";
                lblFillStatus.ForeColor = Color.Yellow;
                lblFillStatus.BackColor = Color.Black;
                PntRaw1 = new Point[Fingers];
                Pnt1 = new Point[Fingers];
                RetMsg = "";

                // Refresh wipes the strokes drawn straight onto the window Graphics. DrawBkgnd
                // then redraws the paths directly, because the Paint handler skips them until
                // _formLoad is set.
                Refresh();
                DrawBkgnd();

                // The space key and a failed judgement pass false, so the countdown runs on across
                // attempts.
                if (timerRestart)
                    TimeStart.Restart();
            }
        }

        private void DrawBkgnd()
        {
            DrawVerticalBars(Color.Gray);
            DrawStartEndArea(Color.SaddleBrown);
        }

        /// <summary>
        /// Columns sit symmetrically about the middle, with even x values as left edges and odd
        /// ones as right edges. With Width 1920, gap 100, path 60 and interval 80, _x0 = 570, _x2 =
        /// 710, _x4 = 850, _x6 = 1010, _x8 = 1150, _x10 = 1290 and _x11 = 1350. Both outer edges
        /// are 390 from 960.
        /// </summary>
        private void SetCoordinate()
        {
            var totalWidth = Width;
            var middleX = totalWidth / 2;
            _x5 = middleX - _middleSpaceW / 2;
            _x4 = _x5 - _testPathW;
            _x3 = _x4 - _intervalOfEachFingerW;
            _x2 = _x3 - _testPathW;
            _x1 = _x2 - _intervalOfEachFingerW;
            _x0 = _x1 - _testPathW;
            _x6 = middleX + _middleSpaceW / 2;
            _x7 = _x6 + _testPathW;
            _x8 = _x7 + _intervalOfEachFingerW;
            _x9 = _x8 + _testPathW;
            _x10 = _x9 + _intervalOfEachFingerW;
            _x11 = _x10 + _testPathW;

            // The columns at _x2 and _x8 run from _y0 to _y2; the other four start one area height
            // lower, at _y1, and end at _y3.
            _y0 = Height / 6;
            _y1 = _y0 + _testStartEndAreaH;
            _y2 = _y0 + _testPathH;
            _y3 = _y1 + _testPathH;
        }

        /// <summary>
        /// Each column becomes a start area on top, a bar, and an end area at the bottom. The areas
        /// are as wide as the paths, because Load sets both widths from PathW.
        /// </summary>
        private void SetArea()
        {
            Area0 = new Rectangle(_x0, _y1,
                _testStartEndAreaW, _testStartEndAreaH);
            Area1 = new Rectangle(_x2, _y0,
                _testStartEndAreaW, _testStartEndAreaH);
            Area2 = new Rectangle(_x4, _y1,
                _testStartEndAreaW, _testStartEndAreaH);
            Area3 = new Rectangle(_x6, _y1,
                _testStartEndAreaW, _testStartEndAreaH);
            Area4 = new Rectangle(_x8, _y0,
                _testStartEndAreaW, _testStartEndAreaH);
            Area5 = new Rectangle(_x10, _y1,
                _testStartEndAreaW, _testStartEndAreaH);

            _startAreas = new Rectangle[]
            {
                Area0,
                Area1,
                Area2,
                Area3,
                Area4,
                Area5,
            };

            Area6 = new Rectangle(_x0, _y3 - _testStartEndAreaH,
                _testStartEndAreaW, _testStartEndAreaH);
            Area7 = new Rectangle(_x2, _y2 - _testStartEndAreaH,
                _testStartEndAreaW, _testStartEndAreaH);
            Area8 = new Rectangle(_x4,
                _y3 - _testStartEndAreaH,
                _testStartEndAreaW, _testStartEndAreaH);
            Area9 = new Rectangle(_x6, _y3 - _testStartEndAreaH,
                _testStartEndAreaW, _testStartEndAreaH);
            Area10 = new Rectangle(_x8,
                _y2 - _testStartEndAreaH,
                _testStartEndAreaW, _testStartEndAreaH);
            Area11 = new Rectangle(_x10, _y3 - _testStartEndAreaH,
                _testStartEndAreaW, _testStartEndAreaH);

            _endAreas = new Rectangle[]
            {
                Area6,
                Area7,
                Area8,
                Area9,
                Area10,
                Area11,
            };

            // A bar fills the space between its column's two areas: with path height 600 and area
            // height 50, it is 500 tall and starts 50 below the column top.
            Bar0 = new Rectangle(_x0, _y1 + _testStartEndAreaH,
                _testPathW, _testPathH - (2 * _testStartEndAreaH));
            Bar1 = new Rectangle(_x2, _y0 + _testStartEndAreaH,
                _testPathW, _testPathH - (2 * _testStartEndAreaH));
            Bar2 = new Rectangle(_x4, _y1 + _testStartEndAreaH,
                _testPathW, _testPathH - (2 * _testStartEndAreaH));
            Bar3 = new Rectangle(_x6, _y1 + _testStartEndAreaH,
                _testPathW, _testPathH - (2 * _testStartEndAreaH));
            Bar4 = new Rectangle(_x8, _y0 + _testStartEndAreaH,
                _testPathW, _testPathH - (2 * _testStartEndAreaH));
            Bar5 = new Rectangle(_x10, _y1 + _testStartEndAreaH,
                _testPathW, _testPathH - (2 * _testStartEndAreaH));
        }

        //佈置六條直線
        private void DrawVerticalBars(Color color)
        {
            var aryBar = new Rectangle[]
            {
                Bar0,
                Bar1,
                Bar2,
                Bar3,
                Bar4,
                Bar5
            };
            // Drawn on the Graphics from CreateGraphics, so nothing is kept; Paint and
            // ClearDrawing draw it again.
            using (SolidBrush transGraphicsBrush = new SolidBrush(color))
                _ThisGraphics.FillRectangles(transGraphicsBrush, aryBar);
        }

        //佈置起終區
        private void DrawStartEndArea(Color color)
        {
            var areaAry = new Rectangle[]
            {
                Area0,
                Area1,
                Area2,
                Area3,
                Area4,
                Area5,
                Area6,
                Area7,
                Area8,
                Area9,
                Area10,
                Area11,
            };
            using (SolidBrush transGraphicsBrush = new SolidBrush(color))
                _ThisGraphics.FillRectangles(transGraphicsBrush, areaAry);
        }

        /// <summary>
        /// Appends the point to the finger's history. If that finger has already lifted (TipOff),
        /// touching again marks its line broken. Returns Cyan in every case, and DrawLine uses it
        /// as the pen colour.
        /// </summary>
        private Color CheckReportPoint(int x, int y, int idx)
        {
            _pointsHistories[idx].PointsHistories.Add(new Point(x, y));
            if (_pointsHistories[idx].TipOff)
                _pointsHistories[idx].LineBroken = true;

            Color color = Color.Cyan;
            return color;
        }
    }
}
