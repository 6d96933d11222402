using System.Collections.Generic;
using System.Drawing;

namespace Drawing
{
    /// <summary>
    /// One finger's line in the vertical-lines test: its points in order and whether it was lifted
    /// or broken, judged against the bars' start and end areas.
    /// </summary>
    public class LineHistory
    {
        public Rectangle[] StartAreas { get; set; }
        public Rectangle[] EndAreas { get; set; }
        public List<Point> PointsHistories { get; private set; }
        /// <summary>
        /// Set once the finger has been lifted.
        /// </summary>
        public bool TipOff { get; set; }
        public bool LineBroken { get; set; }
        /// <summary>
        /// The bar the line was drawn along; valid after Judge passes.
        /// </summary>
        public int BarIndex { get; private set; }

        public LineHistory()
        {
            PointsHistories = new List<Point>();
            BarIndex = -1;
        }

        /// <summary>
        /// Passes when the line is not broken, starts in the start area of a bar and ends in the
        /// end area of the same bar.
        /// </summary>
        public bool Judge()
        {
            if (LineBroken || PointsHistories.Count == 0) return false;
            Point first = PointsHistories[0];
            Point last = PointsHistories[PointsHistories.Count - 1];
            for (int k = 0; k < StartAreas.Length && k < EndAreas.Length; k++)
            {
                if (StartAreas[k].Contains(first) && EndAreas[k].Contains(last))
                {
                    BarIndex = k;
                    return true;
                }
            }
            return false;
        }
    }
}
