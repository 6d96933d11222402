/*
 * Checks program start-up through real processes. FormDraw1 with no input reports a time-out,
 * shows its painted paths before Escape cancels it, and an unknown dialog name or field ends the
 * process with exit code 2 and a message on standard error.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using Xunit;

namespace Drawing.Tests
{
    [Collection("Display")]
    public class StartTests
    {
        private readonly DisplayFixture _x;

        public StartTests(DisplayFixture x)
        {
            _x = x;
        }

        [Fact]
        public void DialogWithNoInputEndsWhenTimeIsUp()
        {
            string output = Station.Run(_x.Display, null, "FormDraw1", "DwPattern=1", "EventType=2", "TpWidth=1280", "TpHeight=800",
                "DwPathWid=60", "DwPathHei=60", "TimeLimit=2", "FailLimit=3", "PointSize=3");
            Assert.Equal("FAIL (Time is up.)", output);
        }

        [Fact]
        public void DialogShowsItsPathsAndEscapeCancelsIt()
        {
            // Escape receives this launch delegate as well as the running process.
            Func<Process> start = () => Station.Start(_x.Display, null, "FormDraw1", "DwPattern=1", "EventType=2", "TpWidth=1280", "TpHeight=800",
                "DwPathWid=60", "DwPathHei=60", "TimeLimit=20", "FailLimit=3", "PointSize=3");
            using (var p = start())
            {
                // Corners in saddle brown, the border bands in gray.
                Func<Bitmap, bool> paths = s => s.GetPixel(30, 30).ToArgb() == Color.SaddleBrown.ToArgb() && s.GetPixel(640, 30).ToArgb() == Color.Gray.ToArgb();
                // The wait ends once the predicate holds, and the assert re-checks the same shot.
                using (Bitmap shot = Station.WaitForScreen(_x.Display, p, paths)) Assert.True(paths(shot));
                using (Process ended = Station.Escape(_x.Display, p, start, "FormDraw"))
                    Assert.Equal("FAIL (User Canceled)", ended.StandardOutput.ReadToEnd().Trim());
            }
        }

        [Fact]
        public void UnknownDialogOrFieldIsRefused()
        {
            // No display is passed, since only the refusal of the name is checked.
            using (var p = Station.Start(null, null, "FormNothing"))
            {
                // WaitForExit must come first because ExitCode cannot be read while the process is
                // still running.
                p.WaitForExit();
                Assert.Equal(2, p.ExitCode);
                Assert.Contains("unknown dialog", p.StandardError.ReadToEnd());
            }
            using (var p = Station.Start(_x.Display, null, "FormDraw1", "NoSuchField=1"))
            {
                p.WaitForExit();
                Assert.Equal(2, p.ExitCode);
                Assert.Contains("unknown field", p.StandardError.ReadToEnd());
            }
        }
    }
}
