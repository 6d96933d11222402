// Stand-in for Windows Ink's plugin data (see README): the notifications the stand-in
// real-time stylus hands to plugins. Only the members the program uses; not part of Windows.
using System;

namespace Microsoft.StylusInput.PluginData
{
    /// <summary>
    /// Packet values in order: X and Y in ink space, then the normal pressure, for each packet.
    /// </summary>
    public abstract class StylusDataBase
    {
        private readonly int[] _packets;

        public Stylus Stylus { get; private set; }
        public int Count { get { return _packets.Length; } }
        public int PacketPropertyCount { get { return 3; } }
        public int this[int index] { get { return _packets[index]; } }

        protected StylusDataBase(Stylus stylus, int[] packets)
        {
            Stylus = stylus;
            _packets = packets;
        }
    }

    public class PacketsData : StylusDataBase
    {
        internal PacketsData(Stylus stylus, int[] packets) : base(stylus, packets) { }
    }

    public class StylusDownData : StylusDataBase
    {
        internal StylusDownData(Stylus stylus, int[] packets) : base(stylus, packets) { }
    }

    public class StylusUpData : StylusDataBase
    {
        internal StylusUpData(Stylus stylus, int[] packets) : base(stylus, packets) { }
    }

    public class StylusInRangeData
    {
        public Stylus Stylus { get; private set; }
        internal StylusInRangeData(Stylus stylus) { Stylus = stylus; }
    }

    public class StylusOutOfRangeData
    {
        public Stylus Stylus { get; private set; }
        internal StylusOutOfRangeData(Stylus stylus) { Stylus = stylus; }
    }

    public class ErrorData
    {
        public int DataId { get; private set; }
        public Exception InnerException { get; private set; }
    }

    public class RealTimeStylusEnabledData { }
    public class RealTimeStylusDisabledData { }
    public class StylusButtonDownData { }
    public class StylusButtonUpData { }
    public class CustomStylusData { }
    public class SystemGestureData { }
    public class InAirPacketsData { }
    public class TabletAddedData { }
    public class TabletRemovedData { }
}
