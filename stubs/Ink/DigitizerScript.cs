// Stand-in for Windows Ink (see README): reads what the stand-in digitizer senses from the script
// named by DIGITIZER_SCRIPT (format: ../shared/digitizer-script.md). Not part of Windows.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace Microsoft.StylusInput
{
    /// <summary>
    /// One line of the script: a wait, a touch frame (Touches holds the contacts in position
    /// order, empty when all are lifted) or a pen frame (Pen is null when the tip is lifted).
    /// </summary>
    internal sealed class DigitizerFrame
    {
        public int WaitMs;
        public bool IsTouch;
        public bool IsPen;
        public Point[] Touches = new Point[0];
        public Point? Pen;
        public float Pressure = 0.5f;
    }

    internal static class DigitizerScript
    {
        /// <summary>
        /// Frames of the script, or none when DIGITIZER_SCRIPT is not set.
        /// </summary>
        public static List<DigitizerFrame> Load()
        {
            List<DigitizerFrame> frames = new List<DigitizerFrame>();
            string path = Environment.GetEnvironmentVariable("DIGITIZER_SCRIPT");
            if (string.IsNullOrEmpty(path)) return frames;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line == "" || line.StartsWith("#")) continue;
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                DigitizerFrame frame = new DigitizerFrame();
                switch (words[0])
                {
                    case "wait":
                        frame.WaitMs = int.Parse(words[1], CultureInfo.InvariantCulture);
                        break;
                    case "touch":
                        frame.IsTouch = true;
                        frame.Touches = new Point[words.Length - 1];
                        for (int i = 1; i < words.Length; i++)
                        {
                            string[] xy = words[i].Split(',');
                            frame.Touches[i - 1] = new Point(int.Parse(xy[0], CultureInfo.InvariantCulture), int.Parse(xy[1], CultureInfo.InvariantCulture));
                        }
                        break;
                    case "pen":
                        frame.IsPen = true;
                        if (words.Length > 1)
                        {
                            string[] xyp = words[1].Split(',');
                            frame.Pen = new Point(int.Parse(xyp[0], CultureInfo.InvariantCulture), int.Parse(xyp[1], CultureInfo.InvariantCulture));
                            if (xyp.Length > 2) frame.Pressure = float.Parse(xyp[2], CultureInfo.InvariantCulture);
                        }
                        break;
                    default:
                        throw new FormatException("digitizer script: unknown line '" + line + "'");
                }
                frames.Add(frame);
            }
            return frames;
        }
    }
}
