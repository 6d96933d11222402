// Stand-in for Windows Ink's real-time stylus (see README): replays the digitizer script to the
// attached control's plugins. Only the members the program uses; not part of Windows.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Ink;
using Microsoft.StylusInput.PluginData;

namespace Microsoft.StylusInput
{
    [Flags]
    public enum DataInterestMask
    {
        None = 0,
        StylusInRange = 0x01,
        StylusOutOfRange = 0x02,
        StylusDown = 0x04,
        StylusUp = 0x08,
        Packets = 0x10,
        Error = 0x20,
    }

    public interface IStylusPlugin
    {
        DataInterestMask DataInterest { get; }
        void StylusInRange(RealTimeStylus sender, StylusInRangeData data);
        void StylusDown(RealTimeStylus sender, StylusDownData data);
        void Packets(RealTimeStylus sender, PacketsData data);
        void StylusUp(RealTimeStylus sender, StylusUpData data);
        void StylusOutOfRange(RealTimeStylus sender, StylusOutOfRangeData data);
    }

    public interface IStylusSyncPlugin : IStylusPlugin { }

    public interface IStylusAsyncPlugin : IStylusPlugin { }

    /// <summary>
    /// One contact or the pen. Touch contacts take their position in the script line as Id; the
    /// pen is Id PenId.
    /// </summary>
    public class Stylus
    {
        public int Id { get; private set; }
        public int TabletContextId { get; private set; }

        internal Stylus(int id, int tabletContextId)
        {
            Id = id;
            TabletContextId = tabletContextId;
        }
    }

    public sealed class RealTimeStylus : IDisposable
    {
        private const int TouchContextId = 1;
        private const int PenContextId = 2;
        private const int PenId = 11;
        private const int FrameMs = 15;

        private readonly Control _control;
        private readonly Tablet _touchTablet = new Tablet(TabletDeviceKind.Touch);
        private readonly Tablet _penTablet = new Tablet(TabletDeviceKind.Stylus);
        private Thread _replay;
        private volatile bool _enabled;
        private volatile bool _disposed;
        private float _dpiX, _dpiY;

        public List<IStylusSyncPlugin> SyncPluginCollection { get; private set; }
        public List<IStylusAsyncPlugin> AsyncPluginCollection { get; private set; }
        public bool MultiTouchEnabled { get; set; }
        public bool AllTouchEnabled { get; set; }

        public RealTimeStylus(Control attachedControl, bool useMouseForInput)
        {
            _control = attachedControl;
            SyncPluginCollection = new List<IStylusSyncPlugin>();
            AsyncPluginCollection = new List<IStylusAsyncPlugin>();
        }

        /// <summary>
        /// The first enable starts the script's replay; while disabled nothing is delivered.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                if (value && _replay == null && !_disposed)
                {
                    using (Graphics g = _control.CreateGraphics())
                    {
                        _dpiX = g.DpiX;
                        _dpiY = g.DpiY;
                    }
                    _replay = new Thread(Replay) { IsBackground = true };
                    _replay.Start();
                }
            }
        }

        public Tablet GetTabletFromTabletContextId(int tabletContextId)
        {
            if (tabletContextId == TouchContextId) return _touchTablet;
            if (tabletContextId == PenContextId) return _penTablet;
            return null;
        }

        public void Dispose()
        {
            _disposed = true;
            _enabled = false;
        }

        private void Replay()
        {
            Dictionary<int, Point> contacts = new Dictionary<int, Point>();
            Point? pen = null;
            foreach (DigitizerFrame frame in DigitizerScript.Load())
            {
                if (_disposed) return;
                if (!frame.IsTouch && !frame.IsPen)
                {
                    Thread.Sleep(frame.WaitMs);
                    continue;
                }
                List<Action> calls = new List<Action>();
                if (frame.IsTouch)
                {
                    foreach (int id in new List<int>(contacts.Keys))
                    {
                        if (id <= frame.Touches.Length) continue;
                        Lift(calls, new Stylus(id, TouchContextId), contacts[id], 0f);
                        contacts.Remove(id);
                    }
                    for (int i = 0; i < frame.Touches.Length; i++)
                    {
                        if (i > 0 && !MultiTouchEnabled) break;
                        Move(calls, new Stylus(i + 1, TouchContextId), frame.Touches[i], 0f, contacts.ContainsKey(i + 1));
                        contacts[i + 1] = frame.Touches[i];
                    }
                }
                else if (frame.Pen.HasValue)
                {
                    Move(calls, new Stylus(PenId, PenContextId), frame.Pen.Value, frame.Pressure, pen.HasValue);
                    pen = frame.Pen;
                }
                else if (pen.HasValue)
                {
                    Lift(calls, new Stylus(PenId, PenContextId), pen.Value, 0f);
                    pen = null;
                }
                if (calls.Count > 0 && !Deliver(calls)) return;
                Thread.Sleep(FrameMs);
            }
        }

        private void Move(List<Action> calls, Stylus stylus, Point p, float pressure, bool down)
        {
            int[] packet = ToPacket(p, pressure);
            if (down)
            {
                calls.Add(() => Notify(DataInterestMask.Packets, plugin => plugin.Packets(this, new PacketsData(stylus, packet))));
                return;
            }
            calls.Add(() => Notify(DataInterestMask.StylusInRange, plugin => plugin.StylusInRange(this, new StylusInRangeData(stylus))));
            calls.Add(() => Notify(DataInterestMask.StylusDown, plugin => plugin.StylusDown(this, new StylusDownData(stylus, packet))));
        }

        private void Lift(List<Action> calls, Stylus stylus, Point p, float pressure)
        {
            int[] packet = ToPacket(p, pressure);
            calls.Add(() => Notify(DataInterestMask.StylusUp, plugin => plugin.StylusUp(this, new StylusUpData(stylus, packet))));
            calls.Add(() => Notify(DataInterestMask.StylusOutOfRange, plugin => plugin.StylusOutOfRange(this, new StylusOutOfRangeData(stylus))));
        }

        /// <summary>
        /// Ink space is HIMETRIC: 2540 units an inch at the control's resolution.
        /// </summary>
        private int[] ToPacket(Point p, float pressure)
        {
            return new[]
            {
                (int)Math.Round(p.X * 2540f / _dpiX),
                (int)Math.Round(p.Y * 2540f / _dpiY),
                (int)Math.Round(pressure * 1023),
            };
        }

        /// <summary>
        /// Runs the frame's notifications on the control's thread; false once the control is gone.
        /// </summary>
        private bool Deliver(List<Action> calls)
        {
            try
            {
                _control.Invoke((MethodInvoker)delegate
                {
                    foreach (Action call in calls) call();
                });
                return true;
            }
            catch (Exception) when (_control.IsDisposed || !_control.IsHandleCreated)
            {
                return false;
            }
        }

        /// <summary>
        /// Sync plugins first, then async ones; each only for what it asked for.
        /// </summary>
        private void Notify(DataInterestMask kind, Action<IStylusPlugin> call)
        {
            if (!_enabled) return;
            foreach (IStylusPlugin plugin in SyncPluginCollection.ToArray())
                if ((plugin.DataInterest & kind) != 0) call(plugin);
            foreach (IStylusPlugin plugin in AsyncPluginCollection.ToArray())
                if ((plugin.DataInterest & kind) != 0) call(plugin);
        }
    }
}
