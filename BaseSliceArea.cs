using System.Drawing;

namespace Drawing
{
    /// <summary>
    /// base class for area slice
    /// each slice represent filly dependent area
    /// </summary>
    public abstract class BaseSliceArea
    {
        /// <summary>
        /// Corners in drawing order: top-left, top-right, bottom-right, bottom-left, so the array
        /// can be painted as one polygon.
        /// </summary>
        public abstract PointF[] AreaByPoints { get; }
        /// <summary>
        /// check area is filled or not
        /// </summary>
        public abstract bool Filled { get; protected set; }
        /// <summary>
        /// mark area as not filled
        /// </summary>
        public abstract void ClearArea();
        /// <summary>
        /// verify is need to draw point by area coordinates and fil it
        /// </summary>
        /// <param name="p">point to draw</param>
        /// <returns>true- if point draw is correct</returns>
        public abstract bool NeedDrawTheArea(Point p);
    }
}
