using System;
using System.Linq;
using System.Drawing;

namespace Drawing
{
    /// <summary>
    /// represent rectangled slice area  
    /// </summary>
    public class RectangleSliceArea : BaseSliceArea
    {
        /// <summary>
        /// points on rectangle boundaris
        /// </summary>
        public override PointF[] AreaByPoints
        {
            // Builds a new four-corner array on every call, in the order top-left, top-right,
            // bottom-right, bottom-left.
            get
            {
                RectangleF area = this.Area;

                float x = (float)(area.X);
                float y = (float)(area.Y);
                float w = (float)(area.Width);
                float h = (float)(area.Height);
                PointF p1 = new PointF(x, y);
                PointF p2 = new PointF(x + w, y);
                PointF p3 = new PointF(x + w, y + h);
                PointF p4 = new PointF(x, y + h);
                PointF[] rect = { p1, p2, p3, p4 };

                return rect;
            }
        }
        /// <summary>
        /// rectangle represent area and rectangle points
        /// </summary>
        public RectangleF Area { get; private set; }

        /// <summary>
        /// filled or not flag
        /// </summary>
        public override bool Filled { get; protected set; }

        /// <summary>
        /// RectangleSliceArea ctor
        /// </summary>
        /// <param name="area">area represatation</param>
        public RectangleSliceArea(RectangleF area)
        {
            this.Area = area;
            this.Filled = false;
        }

        /// <summary>
        /// mark region as not filled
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
            // Once filled, later points in this slice return false, so the caller paints it only
            // once until ClearArea resets it.
            if (!Filled)
            {
                // The point is moved one pixel up and left before the test; p is a copy, so the
                // caller's point is unchanged.
                p.X--;
                p.Y--;
                // RectangleF.Contains includes the left and top edges but excludes the right and
                // bottom ones, so a point on the far edge belongs to the next slice.
                if (this.Area.Contains(p))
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
