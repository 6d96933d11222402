/*
 * Splits a rectangle into a fixed number of equal strips, side by side along X or stacked along Y,
 * and tracks which strips a pointer has covered. The constructor builds every strip at once, so
 * Slices is ready before any other call. Each GetNeedDrawArea call marks at most one unfilled
 * strip holding the point as filled and returns its corners, or null. AreaComplete and
 * ClearSliceAreas then check and reset the fill marks for another pass.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Drawing
{
    /// <summary>
    /// represent array of slices
    /// </summary>
    public class RectangleWithSlices : BaseAreaWithSlices
    {
        /// <summary>
        /// Corners of the whole rectangle in the order (x,y), (x+w,y), (x+w,y+h), (x,y+h), built as
        /// a new array on each read.
        /// </summary>
        public override PointF[] AreaByPoints
        {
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
        /// area represent rectangle
        /// </summary>
        public RectangleF Area { get; private set; }
        /// <summary>
        /// make it possape to find distribution is or or Y axis
        /// </summary>
        public enum BarDirection { Vertical = 0, Horizontal = 1 }
        /// <summary>
        /// slices for filly
        /// </summary>
        public override BaseSliceArea[] Slices { get; protected set; }
        /// <summary>
        /// direction of drawing
        /// </summary>
        public BarDirection Direction { get; private set; }

        /// <summary>
        /// RectangleWithSlices ctor
        /// </summary>
        /// <param name="area">area to be partition by slices</param>
        /// <param name="direction">direction of drawing</param>
        /// <param name="sliceSize">number of slices</param>
        public RectangleWithSlices(RectangleF area, BarDirection direction, int sliceSize)
        {
            this.Area = area;
            this.Direction = direction;
            // A negative sliceSize throws here; zero leaves no strips, so AreaComplete returns
            // true and GetNeedDrawArea always returns null.
            this.Slices = new RectangleSliceArea[sliceSize];
            InitSliceAreas();
        }

        private void InitSliceAreasByX()
        {
            float x = this.Area.X;
            float y = this.Area.Y;
            // Each strip advances by Width / n but is built one unit wider, so neighbours overlap
            // by one unit; e.g. X=0, Width=100, n=4 gives strips starting at 0, 25, 50, 75, each
            // 26 wide, the last ending at 101.
            float w = (float)(Area.Width) / Slices.Length;
            float h = (float)(Area.Height);

            for (int i = 0; i < Slices.Length; i++)
            {
                RectangleF v = new RectangleF(x, y, w + 1, h);
                Slices[i] = new RectangleSliceArea(v);
                x += w;
            }
        }

        private void InitSliceAreasByY()
        {
            float x = this.Area.X;
            float y = this.Area.Y;
            float w = (float)(this.Area.Width);
            // Same scheme along Y: each strip steps by Height / n and is one unit taller than its
            // step.
            float h = (float)(Area.Height) / Slices.Length;

            for (int i = 0; i < Slices.Length; i++)
            {

                RectangleF v = new RectangleF(x, y, w, h + 1);
                Slices[i] = new RectangleSliceArea(v);
                y += h;
            }
        }

        private void InitSliceAreas()
        {
            // Horizontal cuts the width into columns; any other value, Vertical included, cuts the
            // height into rows.
            if (Direction == BarDirection.Horizontal)
                InitSliceAreasByX();
            else
                InitSliceAreasByY();
        }

        /// <summary>
        /// rewind fill marker to not filled
        /// </summary>
        public override void ClearSliceAreas()
        {
            for (int i = 0; i < Slices.Length; i++)
                Slices[i].ClearArea();
        }

        /// <summary>
        /// check all areas is filled
        /// </summary>
        /// <returns>true- if bar is filled</returns>
        public override bool AreaComplete()
        {
            if (Slices == null)
            {
                throw new Exception("Slices are null");
            }

            bool barCompleted = true;
            // Stops at the first unfilled slice; with no slices the result stays true.
            foreach (var value in Slices)
            {
                if (!value.Filled)
                {
                    barCompleted = false;
                    break;
                }
            }

            return barCompleted;
        }

        /// <summary>
        /// get area, where need to draw the bar
        /// </summary>
        /// <param name="p">point for filly</param>
        /// <returns>rectangle which neet to be filled</returns>
        public RectangleF? GetNeedDrawRectangleArea(Point p)
        {
            if (Slices == null)
            {
                throw new Exception("Slices are null");
            }

            RectangleF? area = null;
            // Order decides overlaps: earlier strips are asked first and NeedDrawTheArea marks a
            // strip filled as it accepts the point. With X=0, Width=100, n=4, a point at X 26 is
            // tested as 25 and lands in the first strip while it is unfilled, otherwise in the
            // second.
            foreach (RectangleSliceArea value in Slices)
            {
                if (value.NeedDrawTheArea(p))
                {
                    area = value.Area;
                    break;
                }
            }

            return area;
        }

        public override PointF[] GetNeedDrawArea(Point p)
        {
            RectangleF? area = GetNeedDrawRectangleArea(p);
            // Null also covers a point whose strips are all filled already.
            if (!area.HasValue)
                return null;
            // The HasValue check above guarantees these float? casts succeed; corners follow the
            // same order as AreaByPoints.
            float x = (float)(area?.X);
            float y = (float)(area?.Y);
            float w = (float)(area?.Width);
            float h = (float)(area?.Height);
            PointF p1 = new PointF(x, y);
            PointF p2 = new PointF(x + w, y);
            PointF p3 = new PointF(x + w, y + h);
            PointF p4 = new PointF(x, y + h);
            PointF[] rect = { p1, p2, p3, p4 };

            return rect;
        }
    }
}
