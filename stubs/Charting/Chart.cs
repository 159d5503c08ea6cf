// Replacement of System.Windows.Forms.DataVisualization.Charting (Mono ships that assembly as an empty shell):
// a small GDI+ chart control with only the members the viewers call. Not the library's code.
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>A chart control: draws its chart areas, with the series, strip lines and titles assigned to them.</summary>
    public class Chart : Control, ISupportInitialize
    {
        public Chart()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
            ChartAreas = new ChartAreaCollection(this);
            Series = new SeriesCollection(this);
            Titles = new TitleCollection(this);
            // Legends are kept but Draw never paints them, whereas the library's Chart draws its
            // legends.
            Legends = new LegendCollection(this);
        }

        public ChartAreaCollection ChartAreas { get; }
        public SeriesCollection Series { get; }
        public TitleCollection Titles { get; }
        public LegendCollection Legends { get; }

        public void BeginInit() { }

        public void EndInit() => Invalidate();

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Draw(e.Graphics, ClientRectangle);
        }

        /// <summary>Draws the whole chart into the given rectangle.</summary>
        public void Draw(Graphics g, Rectangle bounds)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var back = new SolidBrush(BackColor))
                g.FillRectangle(back, bounds);
            // Every title and axis label uses the control's Font, whereas the library draws each
            // Title with its own Font.
            var font = Font;
            float top = bounds.Top;
            // Titles not docked to an area go above everything.
            foreach (var title in Titles.Where(t => string.IsNullOrEmpty(t.DockedToChartArea) || ChartAreas.FindByName(t.DockedToChartArea) == null))
            {
                var size = g.MeasureString(title.Text ?? "", font);
                using (var brush = new SolidBrush(title.ForeColor))
                    g.DrawString(title.Text ?? "", font, brush, bounds.Left + (bounds.Width - size.Width) / 2, top + 2);
                top += size.Height + 4;
            }
            var autoAreas = ChartAreas.Where(a => a.Position.Auto).ToList();
            float autoHeight = autoAreas.Count == 0 ? 0 : (bounds.Bottom - top) / autoAreas.Count;
            int autoIndex = 0;
            foreach (var area in ChartAreas)
            {
                RectangleF rect;
                if (area.Position.Auto)
                    rect = new RectangleF(bounds.Left, top + autoHeight * autoIndex++, bounds.Width, autoHeight);
                else
                    rect = new RectangleF(bounds.Left + bounds.Width * area.Position.X / 100f, bounds.Top + bounds.Height * area.Position.Y / 100f,
                        bounds.Width * area.Position.Width / 100f, bounds.Height * area.Position.Height / 100f);
                DrawArea(g, area, rect, font);
            }
        }

        /// <summary>Series drawn in an area: those naming it, and those naming no existing area go to the first one.</summary>
        public IEnumerable<Series> SeriesOf(ChartArea area) =>
            Series.Where(s => s.ChartArea == area.Name || (ChartAreas.FindByName(s.ChartArea ?? "") == null && ChartAreas.Count > 0 && ChartAreas[0] == area));

        void DrawArea(Graphics g, ChartArea area, RectangleF rect, Font font)
        {
            if (rect.Width < 20 || rect.Height < 20)
                return;
            float lineHeight = font.GetHeight(g);
            float top = rect.Top + 2;
            foreach (var title in Titles.Where(t => t.DockedToChartArea == area.Name))
            {
                var size = g.MeasureString(title.Text ?? "", font);
                using (var brush = new SolidBrush(title.ForeColor))
                    g.DrawString(title.Text ?? "", font, brush, rect.Left + (rect.Width - size.Width) / 2, top);
                top += size.Height + 2;
            }
            var series = SeriesOf(area).ToList();
            var points = series.SelectMany(s => s.Points).Where(p => !double.IsNaN(p.XValue) && !double.IsNaN(p.YValues[0])).ToList();
            var (xMin, xMax) = area.AxisX.Range(points.Select(p => p.XValue));
            var (yMin, yMax) = area.AxisY.Range(points.Select(p => p.YValues[0]));

            float left = rect.Left + 8 + (string.IsNullOrEmpty(area.AxisY.Title) ? 0 : lineHeight + 2)
                + Math.Max(g.MeasureString(area.AxisY.Format(yMin), font).Width, g.MeasureString(area.AxisY.Format(yMax), font).Width);
            float bottom = rect.Bottom - 6 - lineHeight - (string.IsNullOrEmpty(area.AxisX.Title) ? 0 : lineHeight + 2);
            var plot = new RectangleF(left, top + lineHeight / 2, rect.Right - 20 - left, bottom - top - lineHeight / 2);
            if (plot.Width < 4 || plot.Height < 4)
                return;
            float X(double x) => (float)(plot.Left + (x - xMin) / (xMax - xMin) * plot.Width);
            float Y(double y) => (float)(plot.Bottom - (y - yMin) / (yMax - yMin) * plot.Height);

            using (var text = new SolidBrush(ForeColor))
            using (var grid = new Pen(Color.Gainsboro))
            {
                foreach (var x in Axis.Ticks(xMin, xMax))
                {
                    g.DrawLine(grid, X(x), plot.Top, X(x), plot.Bottom);
                    var label = area.AxisX.Format(x);
                    var size = g.MeasureString(label, font);
                    g.DrawString(label, font, text, X(x) - size.Width / 2, plot.Bottom + 3);
                }
                foreach (var y in Axis.Ticks(yMin, yMax))
                {
                    g.DrawLine(grid, plot.Left, Y(y), plot.Right, Y(y));
                    var label = area.AxisY.Format(y);
                    var size = g.MeasureString(label, font);
                    g.DrawString(label, font, text, plot.Left - size.Width - 3, Y(y) - size.Height / 2);
                }
                if (!string.IsNullOrEmpty(area.AxisX.Title))
                {
                    var size = g.MeasureString(area.AxisX.Title, font);
                    g.DrawString(area.AxisX.Title, font, text, plot.Left + (plot.Width - size.Width) / 2, plot.Bottom + lineHeight + 4);
                }
                if (!string.IsNullOrEmpty(area.AxisY.Title))
                {
                    var size = g.MeasureString(area.AxisY.Title, font);
                    var state = g.Save();
                    g.TranslateTransform(rect.Left + 2, plot.Top + (plot.Height + size.Width) / 2);
                    g.RotateTransform(-90);
                    g.DrawString(area.AxisY.Title, font, text, 0, 0);
                    g.Restore(state);
                }
            }

            var clip = g.Clip;
            g.SetClip(plot);
            foreach (var s in series)
            {
                using (var pen = new Pen(s.Color, Math.Max(1, s.BorderWidth)))
                using (var brush = new SolidBrush(s.Color))
                {
                    var run = new List<PointF>();
                    foreach (var p in s.Points.Concat(new[] { (DataPoint)null }))
                    {
                        if (p != null && !double.IsNaN(p.XValue) && !double.IsNaN(p.YValues[0]))
                        {
                            run.Add(new PointF(X(p.XValue), Y(p.YValues[0])));
                            continue;
                        }
                        // Only Line and Point series are painted; any other SeriesChartType draws
                        // nothing, unlike the library, which renders column, area and the other
                        // types.
                        if (s.ChartType == SeriesChartType.Line && run.Count > 1)
                            g.DrawLines(pen, run.ToArray());
                        if (s.ChartType == SeriesChartType.Point)
                            foreach (var q in run)
                                g.FillEllipse(brush, q.X - s.MarkerSize / 2f, q.Y - s.MarkerSize / 2f, s.MarkerSize, s.MarkerSize);
                        run.Clear();
                    }
                }
            }
            // Each strip line is drawn only as a border line at each offset; the library instead
            // fills a band StripWidth wide with the strip's BackColor when StripWidth is set.
            foreach (var strip in area.AxisX.StripLines)
            {
                if (double.IsNaN(strip.IntervalOffset))
                    continue;
                var offsets = new List<double> { strip.IntervalOffset };
                if (strip.Interval > 0)
                    for (double x = strip.IntervalOffset + strip.Interval; x <= xMax; x += strip.Interval)
                        offsets.Add(x);
                foreach (var x in offsets)
                {
                    if (strip.BorderWidth > 0)
                        using (var pen = new Pen(strip.BorderColor, strip.BorderWidth))
                            g.DrawLine(pen, X(x), plot.Top, X(x), plot.Bottom);
                }
            }
            g.Clip = clip;
            using (var frame = new Pen(Color.Black))
                g.DrawRectangle(frame, plot.Left, plot.Top, plot.Width, plot.Height);
        }
    }
}
