// Stand-in for Windows Ink's Microsoft.Ink types (see README): the tablets of the stand-in
// digitizer and the drawing attributes. Only the members the program uses; not part of Windows.
using System.Drawing;

namespace Microsoft.Ink
{
    public enum TabletDeviceKind
    {
        Mouse = 0,
        Stylus = 1,
        Touch = 2,
    }

    public class Tablet
    {
        public TabletDeviceKind DeviceKind { get; private set; }

        internal Tablet(TabletDeviceKind kind)
        {
            DeviceKind = kind;
        }
    }

    public class DrawingAttributes
    {
        public Color Color { get; set; }

        public DrawingAttributes()
        {
            Color = Color.Black;
        }
    }
}
