/*
 * Checks the geometry and touch-frame rules directly, without a display: point-in-polygon tests,
 * slice filling of straight and slanted bars, merging of multi-touch frames, and LineHistory's
 * start-to-end judgment of a traced line.
 */
using System.Drawing;
using Drawing.SelsaTia;
using Xunit;

namespace Drawing.Tests
{
    public class ShapeRuleTests
    {
        private static readonly PointF[] Square = { new PointF(0, 0), new PointF(10, 0), new PointF(10, 10), new PointF(0, 10) };

        [Fact]
        public void PositionPnpolyTellsInsideFromOutside()
        {
            Assert.True(PositionAlgorithmHelper.PositionPnpoly(Square, new Point(5, 5)));
            Assert.False(PositionAlgorithmHelper.PositionPnpoly(Square, new Point(15, 5)));
            // (5,-1) lies one unit above the top edge of the square.
            Assert.False(PositionAlgorithmHelper.PositionPnpoly(Square, new Point(5, -1)));
        }

        [Fact]
        public void HorizontalBarFillsEachColumnOnceUntilComplete()
        {
            // A 100x20 horizontal bar in 4 slices gives 25-unit columns. first[2] being (26,20)
            // shows that slice 0 reaches x 26.
            RectangleWithSlices bar = new RectangleWithSlices(new RectangleF(0, 0, 100, 20), RectangleWithSlices.BarDirection.Horizontal, 4);

            // A point in the one-unit overlap fills only the earlier column: x 26 shifts to 25.
            PointF[] first = bar.GetNeedDrawArea(new Point(26, 10));
            Assert.Equal(new PointF(0, 0), first[0]);
            Assert.Equal(new PointF(26, 20), first[2]);
            Assert.False(bar.Slices[1].Filled);
            // x 12 falls in slice 0, which is already filled, so it returns null. Each slice is
            // handed out once.
            Assert.Null(bar.GetNeedDrawArea(new Point(12, 10)));

            // x 40, 60 and 90 fill slices 1 to 3, so all four slices are filled.
            foreach (int x in new[] { 40, 60, 90 }) Assert.NotNull(bar.GetNeedDrawArea(new Point(x, 10)));
            Assert.True(bar.AreaComplete());

            // Clearing resets every slice, after which a point in slice 0 returns its area again.
            bar.ClearSliceAreas();
            Assert.False(bar.AreaComplete());
            Assert.NotNull(bar.GetNeedDrawArea(new Point(10, 10)));
        }

        [Fact]
        public void VerticalBarStacksRowsAndIgnoresPointsOutside()
        {
            // A 20x60 vertical bar in 3 slices gives 20-unit rows. y 50 is in row 2, and x 40 lies
            // outside the 20-unit width.
            RectangleWithSlices bar = new RectangleWithSlices(new RectangleF(0, 0, 20, 60), RectangleWithSlices.BarDirection.Vertical, 3);

            Assert.Null(bar.GetNeedDrawArea(new Point(40, 10)));
            Assert.NotNull(bar.GetNeedDrawArea(new Point(10, 50)));
            Assert.True(bar.Slices[2].Filled);
            Assert.False(bar.Slices[0].Filled);
        }

        [Fact]
        public void SlashBandsSliceAlongTheirLengthInEitherDirection()
        {
            // The top edge rises 8 over a length of 40. Cut into 4 slices of 10, the first slice's
            // corner sits at (10, 8*10/40)=(10,2).
            PointF[] band = { new PointF(0, 0), new PointF(40, 8), new PointF(40, 18), new PointF(0, 10) };
            SlashWithSlices back = new SlashWithSlices(band, SlashWithSlices.SlashType.BackSlash, 4);
            SlashWithSlices slash = new SlashWithSlices(band, SlashWithSlices.SlashType.Slash, 4);

            Assert.Equal(new PointF(10, 2), back.Slices[0].AreaByPoints[1]);
            Assert.Equal(back.Slices[3].AreaByPoints, slash.Slices[3].AreaByPoints);
            // Neighbouring slices share an edge.
            Assert.Equal(back.Slices[0].AreaByPoints[1], back.Slices[1].AreaByPoints[0]);

            // Assert.Same shows the method returns the slice's own point array. x 26 falls in the
            // third slice, 20 to 30.
            Assert.Same(back.Slices[2].AreaByPoints, back.GetNeedDrawArea(new Point(26, 10)));
            Assert.Null(back.GetNeedDrawArea(new Point(26, 10)));
            // A second hit on the same slice returns null, and (20,30) lies below the band.
            Assert.Null(back.GetNeedDrawArea(new Point(20, 30)));
            Assert.False(back.AreaComplete());
        }

        [Fact]
        public void MergeAppendsContactsAfterTheFirstEmptySlotUntilFull()
        {
            // The frame has slot 0 filled and slots 1 and 2 empty. rest has its slot 0 empty and
            // slots 1 to 3 filled.
            TouchReport frame = new TouchReport(3, 3);
            frame.Points[0] = new TouchPoint(5, 1, 1, 1, 10, 10);
            TouchReport rest = new TouchReport(0, 4);
            rest.Points[1] = new TouchPoint(6, 2, 2, 1, 10, 10);
            rest.Points[2] = new TouchPoint(7, 3, 3, 1, 10, 10);
            rest.Points[3] = new TouchPoint(8, 4, 4, 1, 10, 10);

            frame.Merge(rest);

            // Ids 6 and 7 fill the two empty slots. Id 8 is dropped because the three slots are
            // full.
            Assert.Equal(new[] { 5, 6, 7 }, new[] { frame.Points[0].id, frame.Points[1].id, frame.Points[2].id });
            Assert.Equal(3, frame.FindPointById(7).Value.x);
            Assert.Null(frame.FindPointById(8));
            // 0.2 is x 2 divided by the 10 passed with that point.
            Assert.Equal(0.2f, frame.Points[1].Normalized.X);
        }

        [Fact]
        public void FindPointByIdZeroGivesTheFirstEmptySlot()
        {
            TouchReport frame = new TouchReport(1, 2);
            frame.Points[0] = new TouchPoint(4, 9, 9, 1, 10, 10);
            // Slot 1 is still empty, so id 0 matches it and its x is 0.
            Assert.Equal(0, frame.FindPointById(0).Value.x);
        }
    }

    public class LineHistoryTests
    {
        /// <summary>
        /// Two 10x10 start areas at x 0 and x 50 along the top, with end areas under them at y 90.
        /// </summary>
        private static readonly Rectangle[] Starts = { new Rectangle(0, 0, 10, 10), new Rectangle(50, 0, 10, 10) };
        private static readonly Rectangle[] Ends = { new Rectangle(0, 90, 10, 10), new Rectangle(50, 90, 10, 10) };

        private static LineHistory Line(params Point[] points)
        {
            LineHistory line = new LineHistory { StartAreas = Starts, EndAreas = Ends };
            line.PointsHistories.AddRange(points);
            return line;
        }

        [Fact]
        public void PassesFromStartToEndAreaOfTheSameBar()
        {
            // (55,5) lies in start area 1 and (55,95) in end area 1, so the line passes and is
            // assigned bar 1.
            LineHistory line = Line(new Point(55, 5), new Point(55, 50), new Point(55, 95));
            Assert.True(line.Judge());
            Assert.Equal(1, line.BarIndex);
        }

        [Fact]
        public void FailsWhenBrokenEmptyOrEndingAtAnotherBar()
        {
            LineHistory broken = Line(new Point(5, 5), new Point(5, 95));
            broken.LineBroken = true;
            Assert.False(broken.Judge());
            Assert.False(Line().Judge());
            // Starts in bar 0's start area but ends in bar 1's end area, so it fails.
            Assert.False(Line(new Point(5, 5), new Point(55, 95)).Judge());
            // (5,50) is in no start area, so the line fails even though it ends in bar 0's end
            // area.
            Assert.False(Line(new Point(5, 50), new Point(5, 95)).Judge());
        }
    }
}
