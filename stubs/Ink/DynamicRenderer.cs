// Stand-in for Windows Ink's dynamic renderer (see README): a sync plugin that draws each
// contact's packets as connected lines on the control. Not part of Windows.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Ink;
using Microsoft.StylusInput.PluginData;

namespace Microsoft.StylusInput
{
    public sealed class DynamicRenderer : IStylusSyncPlugin, IDisposable
    {
        private readonly Control _control;
        private readonly List<List<Point>> _strokes = new List<List<Point>>();
        private readonly Dictionary<int, List<Point>> _open = new Dictionary<int, List<Point>>();

        public bool Enabled { get; set; }
        public DrawingAttributes DrawingAttributes { get; set; }

        public DataInterestMask DataInterest
        {
            get { return DataInterestMask.StylusDown | DataInterestMask.Packets | DataInterestMask.StylusUp; }
        }

        public DynamicRenderer(Control control)
        {
            _control = control;
            DrawingAttributes = new DrawingAttributes();
        }

        /// <summary>
        /// Draws the strokes rendered so far onto g.
        /// </summary>
        public void Draw(Graphics g)
        {
            foreach (List<Point> stroke in _strokes)
                for (int i = 1; i < stroke.Count; i++)
                    DrawSegment(g, stroke[i - 1], stroke[i]);
        }

        public void StylusDown(RealTimeStylus sender, StylusDownData data)
        {
            if (!Enabled) return;
            List<Point> stroke = new List<Point>();
            _strokes.Add(stroke);
            _open[data.Stylus.Id] = stroke;
            AddPoints(stroke, data);
        }

        public void Packets(RealTimeStylus sender, PacketsData data)
        {
            List<Point> stroke;
            if (Enabled && _open.TryGetValue(data.Stylus.Id, out stroke)) AddPoints(stroke, data);
        }

        public void StylusUp(RealTimeStylus sender, StylusUpData data)
        {
            _open.Remove(data.Stylus.Id);
        }

        public void StylusInRange(RealTimeStylus sender, StylusInRangeData data) { }

        public void StylusOutOfRange(RealTimeStylus sender, StylusOutOfRangeData data) { }

        public void Dispose()
        {
            Enabled = false;
        }

        private void AddPoints(List<Point> stroke, StylusDataBase data)
        {
            using (Graphics g = _control.CreateGraphics())
            {
                for (int i = 0; i < data.Count; i += data.PacketPropertyCount)
                {
                    Point p = new Point((int)Math.Round(data[i] * g.DpiX / 2540), (int)Math.Round(data[i + 1] * g.DpiY / 2540));
                    if (stroke.Count > 0) DrawSegment(g, stroke[stroke.Count - 1], p);
                    stroke.Add(p);
                }
            }
        }

        private void DrawSegment(Graphics g, Point from, Point to)
        {
            using (Pen pen = new Pen(DrawingAttributes.Color, 2))
                g.DrawLine(pen, from, to);
        }
    }
}
