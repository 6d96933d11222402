/*
 * Runs the raw-input drawing dialogs end to end. Each test feeds a scripted sequence of touch or
 * pen frames through Station on the shared DisplayFixture, then compares the single result line
 * the dialog reports. Each dialog's name and fixed geometry live in a field array, and Run appends
 * the fields specific to a test after them. Bars, BarPairs and SixLines build the frame lists, and
 * Script.Of joins them into one script. Being in the "Display" xUnit collection keeps these tests
 * from running in parallel with other tests that use the same display.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace Drawing.Tests
{
    /// <summary>
    /// The five raw-input dialogs run from the start on the HID / Raw Input stand-ins, 1280x800.
    /// </summary>
    [Collection("Display")]
    public class RawInputDialogTests
    {
        /// <summary>
        /// The first entry is the dialog name and the rest are name=value fields. The screen is
        /// 1280x800 with 80-pixel paths, so the bar centres used by Bars are 40 pixels in from each
        /// edge.
        /// </summary>
        private static readonly string[] FillBars =
            { "FormDrawFillBars", "SliceSizeOfBar=8", "TpWidth=1280", "TpHeight=800", "DwPathWid=80", "DwPathHei=80" };
        /// <summary>
        /// A 10-pixel frame plus 60-pixel paths 60 apart puts the first bar's centre at 10+30=40
        /// and the second's at 10+60+60+30=160, the y values used in BarPairs.
        /// </summary>
        private static readonly string[] TwoBars =
            { "FormDrawOneStageFillTwoBars", "PatternType=0", "SliceSizeOfBar=8", "TpWidth=1280", "TpHeight=800", "FrameWid=10", "PathWid=60", "FingersInt=60" };
        /// <summary>
        /// Geometry for six vertical bars with start and end areas at their ends. FailLimit=1 lets
        /// a single bad line end the run with FAIL.
        /// </summary>
        private static readonly string[] VerticalLines =
        {
            "FormDrawVerticalLines", "FingerIntervalW=60", "MiddleSpaceW=100", "PathW=60", "PathH=500", "StartEndAreaH=60",
            "TpWidth=1280", "TpHeight=800", "TimeLimit=10", "FailLimit=1", "PointSize=3",
        };

        private readonly DisplayFixture _x;

        public RawInputDialogTests(DisplayFixture x)
        {
            _x = x;
        }

        /// <summary>
        /// The dialog's own fields come first and the extra fields follow them in one argument
        /// list. The returned string is compared with the dialog's result line.
        /// </summary>
        private string Run(string[] dialog, List<string> script, params string[] fields)
        {
            return Station.Run(_x.Display, script, dialog.Concat(fields).ToArray());
        }

        private static Point P(int x, int y)
        {
            return new Point(x, y);
        }

        // The four 80-pixel border bars in fill order (top, right, bottom, left), then the two diagonals.
        private static List<string> Bars(string kind, bool border, bool diagonals)
        {
            // Every stroke runs across the full screen, from 10 to 1270 or 790, so it passes
            // through every slice of its bar.
            List<string> lines = new List<string>();
            if (border)
            {
                lines.AddRange(Script.Stroke(kind, P(10, 40), P(1270, 40)));
                lines.AddRange(Script.Stroke(kind, P(1240, 10), P(1240, 790)));
                lines.AddRange(Script.Stroke(kind, P(1270, 760), P(10, 760)));
                lines.AddRange(Script.Stroke(kind, P(40, 790), P(40, 10)));
            }
            if (diagonals)
            {
                // The diagonals join the inner corners at (40,40) and (1240,760), crossing the
                // frame from corner to corner.
                lines.AddRange(Script.Stroke(kind, P(40, 40), P(1240, 760)));
                lines.AddRange(Script.Stroke(kind, P(1240, 40), P(40, 760)));
            }
            return lines;
        }

        [Fact]
        public void TouchFillsBorderAndDiagonalBarsInTurn()
        {
            // As these three tests pair them, PatternType=2 needs both the border and the
            // diagonals, 1 only the diagonals and 0 only the border.
            Assert.Equal("PASS", Run(FillBars, Script.Of(Bars("touch", true, true)), "EventType=2", "PatternType=2", "TimeLimit=15"));
        }

        [Fact]
        public void PenFillsTheDiagonalBars()
        {
            Assert.Equal("PASS", Run(FillBars, Script.Of(Bars("pen", false, true)), "EventType=1", "PatternType=1", "TimeLimit=10"));
        }

        [Fact]
        public void PenFillsTheBorderBars()
        {
            Assert.Equal("PASS", Run(FillBars, Script.Of(Bars("pen", true, false)), "EventType=1", "PatternType=0", "TimeLimit=10"));
        }

        [Fact]
        public void SecondFingerOrPointOutsideClearsTheBar()
        {
            // Five touches 160 pixels apart fill the top bar only up to its middle at x 640.
            string[] leftHalf = { "touch 10,40", "touch 170,40", "touch 330,40", "touch 490,40", "touch 640,40" };
            List<string> rest = Script.Stroke("touch", P(700, 40), P(1270, 40));
            // Finishes the top bar from x 700, then appends the other three border bars by
            // skipping as many lines of Bars as the top-bar stroke has.
            rest.AddRange(Bars("touch", true, false).Skip(Script.Stroke("touch", P(10, 40), P(1270, 40)).Count));

            // One frame adds a second contact at (640,400) before the lift. The half-filled top
            // bar is cleared, and the remaining strokes cannot refill it within 8 seconds.
            List<string> secondFinger = Script.Of(leftHalf, new[] { "touch 640,40 640,400", "touch" }, rest);
            Assert.Equal("FAIL (Time is up.)", Run(FillBars, secondFinger, "EventType=2", "PatternType=0", "TimeLimit=8"));

            // A lone touch at (640,400), outside every bar, only clears the bar when
            // EraseIfOutOfBar=true. Without that field the same script passes.
            List<string> outside = Script.Of(leftHalf, new[] { "touch 640,400", "touch" }, rest);
            Assert.Equal("FAIL (Time is up.)", Run(FillBars, outside, "EventType=2", "PatternType=0", "TimeLimit=8", "EraseIfOutOfBar=true"));
            Assert.Equal("PASS", Run(FillBars, outside, "EventType=2", "PatternType=0", "TimeLimit=8"));
        }

        // Pairs of 60-pixel bars with a 60-pixel gap inside a 10-pixel frame: top, right, bottom, left.
        private static List<string> BarPairs(int extraFingers)
        {
            // Consecutive points form the two bars filled together: y 40 and 160 at the top, x
            // 1240 and 1120 (1240-120) at the right, and likewise at the bottom and left.
            Point[][] pairs =
            {
                new[] { P(20, 40), P(1260, 40) }, new[] { P(20, 160), P(1260, 160) },
                new[] { P(1240, 20), P(1240, 780) }, new[] { P(1120, 20), P(1120, 780) },
                new[] { P(20, 760), P(1260, 760) }, new[] { P(20, 640), P(1260, 640) },
                new[] { P(40, 20), P(40, 780) }, new[] { P(160, 20), P(160, 780) },
            };
            List<string> lines = new List<string>();
            // The loop steps by two because each iteration strokes one pair of bars at the same
            // time.
            for (int k = 0; k < pairs.Length; k += 2)
            {
                List<string> pair = Script.Pair(pairs[k], pairs[k + 1]);
                // Any nonzero extraFingers adds exactly one more contact at (640,400) to each
                // frame that has contacts. Bare lift frames stay unchanged.
                lines.AddRange(extraFingers == 0 ? pair : pair.Select(l => l == "touch" ? l : l + " 640,400"));
            }
            return lines;
        }

        [Fact]
        public void TwoFingersFillTheBarPairs()
        {
            Assert.Equal("PASS", Run(TwoBars, Script.Of(BarPairs(0)), "TimeLimit=15"));
        }

        [Fact]
        public void OneOrThreeFingersFillNothing()
        {
            Assert.Equal("FAIL (Time is up.)", Run(TwoBars, Script.Of(BarPairs(1)), "TimeLimit=5"));
            // Keeping only the first two tokens leaves "touch x,y", a single contact per frame. A
            // bare "touch" lift passes through as it is.
            List<string> oneFinger = Script.Of(BarPairs(0).Select(l => string.Join(" ", l.Split(' ').Take(2))));
            Assert.Equal("FAIL (Time is up.)", Run(TwoBars, oneFinger, "TimeLimit=5"));
        }

        // Six fingers from the start areas (two rows) to the end areas of their bars.
        private static readonly int[] BarX = { 320, 440, 560, 720, 840, 960 };
        /// <summary>
        /// Fingers 1 and 4 start one row higher at 163 and the rest at 223, matching the two rows
        /// of start areas.
        /// </summary>
        private static readonly int[] StartY = { 223, 163, 223, 223, 163, 223 };

        /// <summary>
        /// Builds 21 frames in which each finger moves down 22 pixels per frame. Finger 0 goes from
        /// 223 to 223+22*20=663.
        /// </summary>
        private static List<string> SixLines(int firstStartY = -1, bool liftLast = false)
        {
            List<string> lines = new List<string>();
            for (int i = 0; i <= 20; i++)
            {
                // At frame 10 the sixth finger is left out, so it is lifted and then touches down
                // again in frame 11.
                if (liftLast && i == 10) lines.Add("touch " + string.Join(" ", Enumerable.Range(0, 5).Select(k => BarX[k] + "," + (StartY[k] + 22 * i))));
                else lines.Add("touch " + string.Join(" ", Enumerable.Range(0, 6).Select(k =>
                    BarX[k] + "," + ((k == 0 && firstStartY >= 0 ? firstStartY : StartY[k]) + 22 * i))));
            }
            // A final bare "touch" lifts every finger, which ends the lines.
            lines.Add("touch");
            return lines;
        }

        [Fact]
        public void SixFingersTracingTheirBarsPass()
        {
            Assert.Equal("PASS", Run(VerticalLines, Script.Of(SixLines())));
        }

        [Fact]
        public void StartingOutsideOrTouchingAgainCostsTheChance()
        {
            // Starting finger 0 at y 300 puts it outside its start area. With FailLimit=1 the
            // result is a plain FAIL, with no time-out text.
            Assert.Equal("FAIL", Run(VerticalLines, Script.Of(SixLines(firstStartY: 300))));
            Assert.Equal("FAIL", Run(VerticalLines, Script.Of(SixLines(liftLast: true))));
        }

        [Fact]
        public void PenFreeDrawingDrawsDotsSizedByPressure()
        {
            // Pen frames carry "x,y,pressure", and a bare "pen" lifts the pen. This script makes
            // one dot at full pressure and one at zero.
            List<string> script = Script.Of(new[] { "pen 400,400,1.0", "pen", "pen 800,400,0", "pen" });
            using (var p = Station.Start(_x.Display, script, "FormFreePenDrawing", "EventType=1", "TimeLimit=4"))
            {
                // Radius 5 at full pressure, 1 at none.
                using (Bitmap shot = Station.WaitForScreen(_x.Display, p, s => s.GetPixel(800, 400).R > 100))
                {
                    // The screenshot is taken only after the second dot is red enough, so both
                    // dots are drawn. (403,400) is 3 pixels from the first centre, inside radius
                    // 5, so it is painted.
                    Assert.Equal(Color.White.ToArgb(), shot.GetPixel(403, 400).ToArgb());
                    Assert.True(shot.GetPixel(800, 400).R > 100);
                    // (803,400) is also 3 pixels from its centre, but that is outside radius 1, so
                    // it keeps the black background.
                    Assert.Equal(Color.Black.ToArgb(), shot.GetPixel(803, 400).ToArgb());
                }
                // The standard output is read only after the screen check. This dialog reports
                // with its own suffix.
                Assert.Equal("PASS (Pen Free Drawing)", p.StandardOutput.ReadToEnd().Trim());
            }
        }

        [Fact]
        public void PenFreeDrawingWithoutPenFails()
        {
            // A null script sends no pen input. This dialog spells its failure as "Fail", unlike
            // the other dialogs' "FAIL".
            Assert.Equal("Fail (Pen Free Drawing)", Station.Run(_x.Display, null, "FormFreePenDrawing", "EventType=1", "TimeLimit=2"));
        }

        [Fact]
        public void FingerCountPassesOnceTheAskedNumberIsReached()
        {
            // Three contacts are held over two frames and then lifted.
            List<string> three = Script.Of(new[] { "touch 100,300 300,300 500,300", "touch 110,310 310,310 510,310", "touch" });
            Assert.Equal("PASS", Station.Run(_x.Display, three, "FormNumberOfSupportFingersTest", "CheckFingers=3", "TimeLimit=5"));
            // Asking for 2 still passes with three contacts, so reaching at least the asked number
            // is enough.
            Assert.Equal("PASS", Station.Run(_x.Display, three, "FormNumberOfSupportFingersTest", "CheckFingers=2", "TimeLimit=5"));
            Assert.Equal("FAIL (Time is up.)", Station.Run(_x.Display, three, "FormNumberOfSupportFingersTest", "CheckFingers=4", "TimeLimit=3"));
        }

        [Fact]
        public void FingerCountOpensTheGivenDevicePathOrScansWhenItDoesNotOpen()
        {
            List<string> two = Script.Of(new[] { "touch 100,300 300,300", "touch" });
            // The device path is upper-cased yet still expected to pass.
            Assert.Equal("PASS", Station.Run(_x.Display, two, "FormNumberOfSupportFingersTest", "CheckFingers=2", "TimeLimit=5",
                "devPath=" + HidStandInTests.TouchPath.ToUpperInvariant()));
            // A path that opens no device still passes, per the test name by scanning for one.
            Assert.Equal("PASS", Station.Run(_x.Display, two, "FormNumberOfSupportFingersTest", "CheckFingers=2", "TimeLimit=5",
                @"devPath=\\?\hid#nothing"));
        }
    }
}
