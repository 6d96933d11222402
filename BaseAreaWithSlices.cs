using System.Drawing;

namespace Drawing
{
    /// <summary>
    /// represent base class for area with slices
    /// provide area opre with class
    /// </summary>
    public abstract class BaseAreaWithSlices
    {
        /// <summary>
        /// Outline of the whole shape, for painting the frame that the slices cover.
        /// </summary>
        public abstract PointF[] AreaByPoints { get; }
        /// <summary>
        /// slices for filly
        /// </summary>
        public abstract BaseSliceArea[] Slices { get; protected set; }
        /// <summary>
        /// mark all class as not filled
        /// </summary>
        public abstract void ClearSliceAreas();
        /// <summary>
        /// check slices array to be full filled complete
        /// </summary>
        /// <returns>true-if rectangle is complite filled</returns>
        public abstract bool AreaComplete();
        /// <summary>
        /// verify point need to disana and fil area 
        /// </summary>
        /// <param name="p">point for draw</param>
        /// <returns>array of pints, if null- filling not nedd</returns>
        public abstract PointF[] GetNeedDrawArea(Point p);
    }
}
