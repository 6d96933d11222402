/*
 * Splits a four-point outline into a fixed number of four-point strips by cutting the edge from
 * Area[0] to Area[1] and the edge from Area[3] to Area[2] into equal steps, and tracks which
 * strips a pointer has covered. The constructor builds every strip at once, so Slices is ready
 * before any other call. GetNeedDrawArea marks at most one unfilled strip holding the point as
 * filled and returns its points, or null; AreaComplete and ClearSliceAreas check and reset the
 * fill marks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.Remoting;

namespace Drawing
{
    /// <summary>
    /// represent array of slash slaces
    /// </summary>
    public class SlashWithSlices : BaseAreaWithSlices
    {
        /// <summary>
        /// Returns the stored outline array itself, so changing its points through this property
        /// alters Area.
        /// </summary>
        public override PointF[] AreaByPoints
        {
            get
            {
                return this.Area;
            }
        }

        /// <summary>
        /// area of slash to filly
        /// </summary>
        public PointF[] Area { get; private set; }
        /// <summary>
        /// slices for filly
        /// </summary>
        public override BaseSliceArea[] Slices { get; protected set; }
        /// <summary>
        /// direction for slashing
        /// </summary>
        public enum SlashType { BackSlash = 0, Slash = 1 }
        /// <summary>
        /// type of slashing
        /// </summary>
        public SlashType Direction { get; private set; }


        /// <summary>
        /// SlashWithSlices ctor
        /// </summary>
        /// <param name="area">area to filly</param>
        /// <param name="direction">direxction for filling</param>
        /// <param name="sliceSize">number of slices</param>
        public SlashWithSlices(PointF[] area, SlashType direction, int sliceSize)
        {
            this.Area = area;
            this.Direction = direction;
            // The init methods read Area[0] to Area[3], so Area needs at least four points; a
            // negative sliceSize throws here, and zero leaves no slices, so AreaComplete returns
            // true and GetNeedDrawArea returns null.
            this.Slices = new SlashSliceArea[sliceSize];
            InitSliceAreas();
        }

        private void InitBackSlashSliceAreas()
        {
            PointF beforePoint1 = new PointF(Area[0].X, Area[0].Y);
            PointF point1;
            PointF beforePoint4 = new PointF(Area[3].X, Area[3].Y);
            PointF point4;

            // Per-slice steps along the two cut edges; e.g. Area (0,0),(40,0),(50,10),(10,10) with
            // n=4 steps by (10,0) on both, so slice 0 is (0,0),(10,0),(20,10),(10,10) and the
            // strips follow the slant.
            float xOffsetPoint1 = (Area[1].X - Area[0].X) / (float)Slices.Length;
            float yOffsetPoint1 = (Area[1].Y - Area[0].Y) / (float)Slices.Length;
            float xOffsetPoint4 = (Area[2].X - Area[3].X) / (float)Slices.Length;
            float yOffsetPoint4 = (Area[2].Y - Area[3].Y) / (float)Slices.Length;

            for (int i = 0; i < Slices.Length; i++)
            {
                point1 = new PointF(beforePoint1.X + xOffsetPoint1, beforePoint1.Y + yOffsetPoint1);
                point4 = new PointF(beforePoint4.X + xOffsetPoint4, beforePoint4.Y + yOffsetPoint4);

                // Each slice starts at the previous slice's far corners, so neighbours share an
                // edge without overlap and the last one ends at Area[1] and Area[2] up to float
                // rounding.
                PointF[] area = { beforePoint1, point1, point4, beforePoint4 };
                Slices[i] = new SlashSliceArea(area);

                beforePoint1 = point1;
                beforePoint4 = point4;
            }

        }

        private void InitSlashSliceAreas()
        {
            PointF beforePoint1 = new PointF(Area[0].X, Area[0].Y);
            PointF point1;
            PointF beforePoint4 = new PointF(Area[3].X, Area[3].Y);
            PointF point4;

            // The X offsets are taken from Area[1] toward Area[0] and subtracted below, so
            // together with the added Y offsets each step still moves from Area[0] toward Area[1]
            // and from Area[3] toward Area[2].
            float xOffsetPoint1 = (Area[0].X - Area[1].X) / (float)Slices.Length;
            float yOffsetPoint1 = (Area[1].Y - Area[0].Y) / (float)Slices.Length;
            float xOffsetPoint4 = (Area[3].X - Area[2].X) / (float)Slices.Length;
            float yOffsetPoint4 = (Area[2].Y - Area[3].Y) / (float)Slices.Length;
            for (int i = 0; i < Slices.Length; i++)
            {
                point1 = new PointF(beforePoint1.X - xOffsetPoint1, beforePoint1.Y + yOffsetPoint1);
                point4 = new PointF(beforePoint4.X - xOffsetPoint4, beforePoint4.Y + yOffsetPoint4);

                PointF[] area = { beforePoint1, point1, point4, beforePoint4 };
                Slices[i] = new SlashSliceArea(area);

                beforePoint1 = point1;
                beforePoint4 = point4;
            }
        }

        private void InitSliceAreas()
        {
            // BackSlash uses the first builder; any other value, Slash included, uses the second.
            if (Direction == SlashType.BackSlash)
                InitBackSlashSliceAreas();
            else
                InitSlashSliceAreas();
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
        /// get area, where need to draw the slash
        /// </summary>
        /// <param name="p">point for filly</param>
        /// <returns>points of area which neet to be filled</returns>
        public override PointF[] GetNeedDrawArea(Point p)
        {
            if (Slices == null)
            {
                throw new Exception("Slices are null");
            }

            PointF[] area = null;
            // Slices are asked in order and NeedDrawTheArea marks a slice filled as it accepts the
            // point, so a point already covered yields null; the cast relies on the init methods
            // having created every slice as a SlashSliceArea.
            foreach (SlashSliceArea value in Slices)
            {
                if (value.NeedDrawTheArea(p))
                {
                    area = value.Area;
                    break;
                }
            }

            return area;
        }
    }
}
