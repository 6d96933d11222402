/*
 * Runs the FormDraw1 and FormDraw2 dialogs as a separate program on the display from
 * DisplayFixture. It feeds them scripted touch and pen input built with Script and checks the
 * verdict the program prints or, for drawing, the pixels on screen. Run appends a test's fields
 * after the dialog's base settings, so a key such as FailLimit can appear twice. FormDraw1 asks
 * for strokes along its 60-pixel bands, or for free drawing; FormDraw2 asks for pairs of paths
 * traced by two fingers at once. Tests in the Display collection never run at the same time.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using Xunit;

namespace Drawing.Tests
{
    /// <summary>
    /// FormDraw1 and FormDraw2 run from the start on the Windows Ink stand-in, 1280x800.
    /// </summary>
    [Collection("Display")]
    public class InkDialogTests
    {
        // Corners of FormDraw1's 60-pixel bands, and FormDraw2's squares.
        private static readonly Point C1 = new Point(30, 30), C2 = new Point(1240, 30), C3 = new Point(1240, 760), C4 = new Point(30, 760);
        /// <summary>
        /// Base settings for a 1280x800 panel; each test adds the pattern, event type and time
        /// limit.
        /// </summary>
        private static readonly string[] Draw1 = { "FormDraw1", "TpWidth=1280", "TpHeight=800", "DwPathWid=60", "DwPathHei=60", "FailLimit=3", "PointSize=3" };
        private static readonly string[] Draw2 =
        {
            "FormDraw2", "Dw2PathWidA=20", "Dw2PathWidB=60", "Dw2PathWidC=100", "Dw2PathHeiA=20", "Dw2PathHeiB=60", "Dw2PathHeiC=100",
            "TpWidth=1280", "TpHeight=800", "FailLimit=3", "PointSize=3",
        };

        private readonly DisplayFixture _x;

        public InkDialogTests(DisplayFixture x)
        {
            _x = x;
        }

        private string Run(string[] dialog, System.Collections.Generic.List<string> script, params string[] fields)
        {
            string[] args = new string[dialog.Length + fields.Length];
            dialog.CopyTo(args, 0);
            fields.CopyTo(args, dialog.Length);
            return Station.Run(_x.Display, script, args);
        }

        [Fact]
        public void TouchStrokeAroundTheBorderPasses()
        {
            Assert.Equal("PASS", Run(Draw1, Script.Of(Script.Stroke("touch", C1, C2, C3, C4, C1)), "DwPattern=1", "EventType=2", "TimeLimit=10"));
            // The same stroke must also pass over the grid background.
            Assert.Equal("PASS", Run(Draw1, Script.Of(Script.Stroke("touch", C1, C2, C3, C4, C1)), "DwPattern=1", "EventType=2", "TimeLimit=10", "GridBkgnd=true"));
            // The top edge is lifted on the first point in the corner that completes it.
            var liftedOnArrival = Script.Stroke("touch", C1, C2);
            // Removes two of the last three script lines and keeps the final one.
            liftedOnArrival.RemoveRange(liftedOnArrival.Count - 3, 2);
            // The 700 ms wait separates the shortened stroke from the next one, which starts at
            // C2.
            var rest = Script.Of(liftedOnArrival, new[] { "wait 700" }, Script.Stroke("touch", C2, C3, C4, C1));
            // With FailLimit=1 a single failed edge would fail the run, so PASS shows that the
            // early lift still completes the top edge.
            Assert.Equal("PASS", Run(Draw1, rest, "DwPattern=1", "EventType=2", "TimeLimit=10", "FailLimit=1"));

            // Two fingers go around together; a third touches the first corner and leaves before
            // them, which costs each of the two a chance.
            var extraFinger = Script.Of(new[] { "touch 30,30 20,20 40,40", "touch 30,30 20,20 40,40", "touch 30,30 20,20" },
                Script.Pair(new[] { C1, C2, C3, C4, C1 }, new[] { new Point(20, 20), new Point(1250, 20), new Point(1250, 770), new Point(20, 770), new Point(20, 20) }));
            // Fingers=2 asks for two fingers. The third finger costs two chances, which stays
            // under the base FailLimit of 3.
            Assert.Equal("PASS (Fail Counts: 2)", Run(Draw1, extraFinger, "DwPattern=1", "EventType=2", "Fingers=2", "TimeLimit=10"));
        }

        [Fact]
        public void TouchStrokeLeavingTheBandsUsesUpTheChances()
        {
            // Cutting through (640, 400) leaves the bands, and with FailLimit=1 the first failure
            // ends the run.
            Assert.Equal("FAIL (Fail Counts: 1)",
                Run(Draw1, Script.Of(Script.Stroke("touch", C1, new Point(640, 400), C3)), "DwPattern=1", "EventType=2", "TimeLimit=10", "FailLimit=1"));
        }

        [Fact]
        public void PenStrokesPassBorderAndDiagonalsWhileTouchIsIgnored()
        {
            var script = Script.Of(Script.Stroke("touch", C1, new Point(640, 400), C3),
                Script.Stroke("pen", C1, C2, C3, C4, C1), Script.Stroke("pen", C1, C3), Script.Stroke("pen", C2, C4));
            // With EventType=1, the touch stroke through the center costs nothing even with
            // FailLimit=1. The pen then draws the border and both diagonals.
            Assert.Equal("PASS", Run(Draw1, script, "DwPattern=3", "EventType=1", "TimeLimit=15", "FailLimit=1"));
        }

        [Fact]
        public void TouchFreeDrawingShowsTheStrokeAndPasses()
        {
            var script = Script.Of(Script.Stroke("touch", new Point(200, 400), new Point(1000, 400)));
            using (var p = Station.Start(_x.Display, script, "FormDraw1", "DwPattern=0", "EventType=2", "TimeLimit=5", "PointSize=5", "TpWidth=1280", "TpHeight=800"))
            {
                // (600, 400) lies on the stroke from (200, 400) to (1000, 400), so the screenshot
                // waits until that pixel turns red.
                using (Bitmap shot = Station.WaitForScreen(_x.Display, p, s => s.GetPixel(600, 400).ToArgb() == Color.Red.ToArgb()))
                    Assert.Equal(Color.Red.ToArgb(), shot.GetPixel(600, 400).ToArgb());
                Assert.Equal("PASS (Touch Free Drawing)", p.StandardOutput.ReadToEnd().Trim());
            }
        }

        [Fact]
        public void TouchFreeDrawingWithoutTouchFails()
        {
            // With no script, nothing is drawn within 2 seconds, so free drawing fails.
            Assert.Equal("FAIL (Touch Free Drawing)", Station.Run(_x.Display, null, "FormDraw1", "DwPattern=0", "EventType=2", "TimeLimit=2", "TpWidth=1280", "TpHeight=800"));
        }

        [Fact]
        public void DynamicRendererDrawsTheStrokes()
        {
            var script = Script.Of(Script.Stroke("touch", new Point(200, 300), new Point(1000, 300)));
            Func<Process> start = () => Station.Start(_x.Display, script, "FormDraw1", "DwPattern=0", "EventType=0", "TpWidth=1280", "TpHeight=800");
            using (var p = start())
            {
                // With EventType=0 the stroke shows in cyan, and (600, 300) lies on it.
                using (Bitmap shot = Station.WaitForScreen(_x.Display, p, s => s.GetPixel(600, 300).ToArgb() == Color.Cyan.ToArgb()))
                    Assert.Equal(Color.Cyan.ToArgb(), shot.GetPixel(600, 300).ToArgb());
                // No TimeLimit is given, so the test ends through Station.Escape instead of
                // waiting for a verdict.
                Station.Escape(_x.Display, p, start, "FormDraw").Dispose();
            }
        }

        // FormDraw2's squares: corners 1..4 on the top row, 5/6 and 7/8 on the inner rows, 9..C at the bottom.
        private static readonly Point S1 = new Point(50, 50), S2 = new Point(210, 50), S3 = new Point(1070, 50), S4 = new Point(1230, 50),
            S5 = new Point(50, 210), S6 = new Point(1230, 210), S7 = new Point(50, 590), S8 = new Point(1230, 590),
            S9 = new Point(50, 750), SA = new Point(210, 750), SB = new Point(1070, 750), SC = new Point(1230, 750);

        [Fact]
        public void TwoFingersTracingThePairedPathsPass()
        {
            // Four pairs, one path per finger. First come the two horizontal pairs (y 50 with 210,
            // then 590 with 750), then the two vertical pairs (x 50 with 210, then 1070 with
            // 1230).
            var script = Script.Of(Script.Pair(new[] { S1, S4 }, new[] { S5, S6 }), Script.Pair(new[] { S7, S8 }, new[] { S9, SC }),
                Script.Pair(new[] { S1, S9 }, new[] { S2, SA }), Script.Pair(new[] { S3, SB }, new[] { S4, SC }));
            Assert.Equal("PASS", Run(Draw2, script, "TimeLimit=15"));

            // The first pair is lifted on the first point in the corners that complete it.
            var liftedOnArrival = Script.Pair(new[] { S1, S4 }, new[] { S5, S6 });
            // Same trimming as in FormDraw1, applied to the first pair.
            liftedOnArrival.RemoveRange(liftedOnArrival.Count - 3, 2);
            script = Script.Of(liftedOnArrival, new[] { "wait 700" }, Script.Pair(new[] { S7, S8 }, new[] { S9, SC }),
                Script.Pair(new[] { S1, S9 }, new[] { S2, SA }), Script.Pair(new[] { S3, SB }, new[] { S4, SC }));
            // FailLimit=1 again makes any failed pair fail the run.
            Assert.Equal("PASS", Run(Draw2, script, "TimeLimit=15", "FailLimit=1"));

            // A third finger touches the first corner and leaves before the other two.
            script = Script.Of(new[] { "touch 40,40 50,50 60,60", "touch 40,40 50,50", "touch" }, Script.Pair(new[] { S1, S4 }, new[] { S5, S6 }),
                Script.Pair(new[] { S7, S8 }, new[] { S9, SC }), Script.Pair(new[] { S1, S9 }, new[] { S2, SA }), Script.Pair(new[] { S3, SB }, new[] { S4, SC }));
            Assert.Equal("PASS", Run(Draw2, script, "TimeLimit=15"));
        }

        [Fact]
        public void OneFingerAloneNeverPasses()
        {
            // Each path is traced alone, and with no second finger at the same time no pair
            // completes, so the 6-second limit runs out.
            var script = Script.Of(Script.Stroke("touch", S1, S4), Script.Stroke("touch", S5, S6), Script.Stroke("touch", S7, S8),
                Script.Stroke("touch", S9, SC), Script.Stroke("touch", S1, S9), Script.Stroke("touch", S2, SA),
                Script.Stroke("touch", S3, SB), Script.Stroke("touch", S4, SC));
            Assert.Equal("FAIL (Time is up.)", Run(Draw2, script, "TimeLimit=6"));
        }
    }
}
