using System.Drawing;

namespace Drawing
{
    /// <summary>
    /// represent slash slice area  
    /// </summary>
    public class SlashSliceArea : BaseSliceArea
    {
        public override PointF[] AreaByPoints
        {
            get
            {
                // Returns the same array the slice was built with, not a copy.
                return this.Area;
            }
        }

        /// <summary>
        /// poins of slash slice
        /// order is 
        /// 1     2
        /// 
        /// 4     3
        /// </summary>
        public PointF[] Area { get; private set; }

        /// <summary>
        /// filled or not flag
        /// </summary>
        public override bool Filled { get; protected set; }

        /// <summary>
        /// SlashSliceArea ctor
        /// </summary>
        /// <param name="area">area of slash</param>
        public SlashSliceArea(PointF[] area)
        {
            this.Area = area;
            this.Filled = false;
        }

        /// <summary>
        /// change fitting flag to not filled
        /// </summary>
        public override void ClearArea()
        {
            this.Filled = false;
        }

        /// <summary>
        /// verify if point is in perimeter of slice
        /// </summary>
        /// <param name="p">point for covering area</param>
        /// <returns>true if need to fill this area</returns>
        public override bool NeedDrawTheArea(Point p)
        {
            // A filled slice ignores further points until ClearArea is called.
            if (!Filled)
            {
                // Shifts the point one pixel up and left before testing, as RectangleSliceArea
                // does; p is a copy.
                p.X--;
                p.Y--;
                // Point-in-polygon test against the four corners; the corner order 1, 2, 3, 4 must
                // trace the outline.
                if (PositionAlgorithmHelper.PositionPnpoly(Area, p, 4))
                {
                    this.Filled = true;
                    return true;
                }
                else
                    return false;
            }
            else
                return false;
        }
    }
}
