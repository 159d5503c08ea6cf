// Replacement of System.Windows.Forms.DataVisualization.Charting (Mono ships that assembly as an empty shell):
// the chart elements and their collections, with only the members the viewers call. Not the library's code.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>
    /// Only the Point and Line chart types are defined in this stub; the library's enum has many
    /// more, such as Column, Bar and Area.
    /// </summary>
    public enum SeriesChartType { Point, Line }

    /// <summary>
    /// Only Top is defined here; the library's Docking also has Right, Bottom and Left.
    /// </summary>
    public enum Docking { Top }

    public abstract class ChartNamedElement
    {
        public string Name { get; set; } = "";
    }

    /// <summary>A list of named elements; adding a second element with a name already in the list throws.</summary>
    public class ChartNamedElementCollection<T> : Collection<T> where T : ChartNamedElement
    {
        readonly Chart _chart;

        internal ChartNamedElementCollection(Chart chart) => _chart = chart;

        public T FindByName(string name) => this.FirstOrDefault(e => e.Name == name);

        public T this[string name] => FindByName(name) ?? throw new ArgumentException("No chart element named '" + name + "'.");

        protected override void InsertItem(int index, T item)
        {
            // An element with an empty name is inserted as it is, and several elements may share
            // the empty name. The library instead gives an unnamed element a generated unique
            // name, such as Series1, when it is added. Only a duplicate non-empty name throws, as
            // in the library.
            if (!string.IsNullOrEmpty(item.Name) && FindByName(item.Name) != null)
                throw new ArgumentException("A chart element with the name '" + item.Name + "' already exists in the '" + GetType().Name + "'.");
            base.InsertItem(index, item);
            _chart.Invalidate();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            _chart.Invalidate();
        }
    }

    public class ChartAreaCollection : ChartNamedElementCollection<ChartArea> { internal ChartAreaCollection(Chart c) : base(c) { } }
    public class SeriesCollection : ChartNamedElementCollection<Series> { internal SeriesCollection(Chart c) : base(c) { } }
    public class TitleCollection : ChartNamedElementCollection<Title> { internal TitleCollection(Chart c) : base(c) { } }
    public class LegendCollection : ChartNamedElementCollection<Legend> { internal LegendCollection(Chart c) : base(c) { } }

    public class ChartArea : ChartNamedElement
    {
        public ChartArea() { }

        public ChartArea(string name) => Name = name;

        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
        public Cursor CursorX { get; } = new Cursor();
        public ElementPosition Position { get; set; } = new ElementPosition();
    }

    /// <summary>Position and size in percent of the chart; ignored while Auto is set.</summary>
    public class ElementPosition
    {
        public ElementPosition() { }

        public ElementPosition(float x, float y, float width, float height)
        {
            X = x; Y = y; Width = width; Height = height;
        }

        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public bool Auto { get; set; } = true;
    }

    public class Axis
    {
        /// <summary>NaN: taken from the data.</summary>
        public double Minimum { get; set; } = double.NaN;
        public double Maximum { get; set; } = double.NaN;
        public string Title { get; set; } = "";
        public AxisScaleView ScaleView { get; } = new AxisScaleView();
        public AxisScrollBar ScrollBar { get; } = new AxisScrollBar();
        public LabelStyle LabelStyle { get; } = new LabelStyle();
        public StripLinesCollection StripLines { get; } = new StripLinesCollection();

        /// <summary>The shown range: the zoomed view, else Minimum/Maximum, else the data's range.</summary>
        internal (double, double) Range(IEnumerable<double> values)
        {
            double min = ScaleView.IsZoomed ? ScaleView.ViewMinimum : Minimum;
            double max = ScaleView.IsZoomed ? ScaleView.ViewMaximum : Maximum;
            var list = values.ToList();
            if (double.IsNaN(min))
                min = list.Count > 0 ? list.Min() : 0;
            if (double.IsNaN(max))
            {
                max = list.Count > 0 ? list.Max() : 1;
                max += (max - min) * 0.05;
            }
            if (!(max > min))
                max = min + 1;
            return (min, max);
        }

        internal string Format(double value) => value.ToString(string.IsNullOrEmpty(LabelStyle.Format) ? "G4" : LabelStyle.Format, CultureInfo.InvariantCulture);

        /// <summary>About five round tick values between min and max.</summary>
        internal static IEnumerable<double> Ticks(double min, double max)
        {
            double raw = (max - min) / 5;
            double power = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double step = new[] { 1, 2, 2.5, 5, 10 }.Select(f => f * power).First(s => s >= raw);
            for (double t = Math.Ceiling(min / step) * step; t <= max + step * 1e-9; t += step)
                yield return Math.Abs(t) < step * 1e-9 ? 0 : t;
        }
    }

    public class AxisScaleView
    {
        internal bool IsZoomed;
        internal double ViewMinimum = double.NaN, ViewMaximum = double.NaN;

        public void Zoom(double viewStart, double viewEnd)
        {
            ViewMinimum = viewStart;
            ViewMaximum = viewEnd;
            IsZoomed = true;
        }

        public double SmallScrollSize { get; set; } = double.NaN;
        public double MinSize { get; set; } = double.NaN;
        public bool Zoomable { get; set; } = true;
    }

    public class AxisScrollBar
    {
        public bool IsPositionedInside { get; set; } = true;
    }

    public class LabelStyle
    {
        public string Format { get; set; } = "";
    }

    /// <summary>User cursor and selection settings (kept; this chart does not track the mouse).</summary>
    public class Cursor
    {
        public bool IsUserEnabled { get; set; }
        public bool IsUserSelectionEnabled { get; set; }
        public double Interval { get; set; } = 1;
    }

    public class StripLinesCollection : Collection<StripLine> { }

    /// <summary>A vertical line at IntervalOffset, repeated every Interval when Interval &gt; 0.</summary>
    public class StripLine
    {
        public double Interval { get; set; }
        public double IntervalOffset { get; set; }
        public double StripWidth { get; set; }
        public Color BorderColor { get; set; } = Color.Black;
        public int BorderWidth { get; set; } = 1;
        public Color ForeColor { get; set; } = Color.Black;
    }

    public class Series : ChartNamedElement
    {
        public Series() { }

        public Series(string name) => Name = name;

        /// <summary>
        /// This stub's default chart type is Point; the library's default is Column.
        /// </summary>
        public SeriesChartType ChartType { get; set; } = SeriesChartType.Point;
        public int BorderWidth { get; set; } = 1;
        /// <summary>
        /// This stub's default color is SteelBlue. The library's default is Color.Empty, which
        /// leaves the color to the chart's palette.
        /// </summary>
        public Color Color { get; set; } = Color.SteelBlue;
        public Color BorderColor { get; set; } = Color.Empty;
        public int MarkerSize { get; set; } = 5;
        public string ChartArea { get; set; } = "";
        public string Legend { get; set; } = "";
        public DataPointCollection Points { get; } = new DataPointCollection();
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        public int AddXY(double xValue, double yValue)
        {
            Add(new DataPoint(xValue, yValue));
            return Count - 1;
        }
    }

    public class DataPoint
    {
        public DataPoint(double xValue, double yValue)
        {
            XValue = xValue;
            YValues = new[] { yValue };
        }

        public double XValue { get; set; }
        public double[] YValues { get; set; }
    }

    public class Title : ChartNamedElement
    {
        public Title(string text, Docking docking)
        {
            Text = text;
            Docking = docking;
        }

        public string Text { get; set; } = "";
        public Docking Docking { get; set; } = Docking.Top;
        public string DockedToChartArea { get; set; } = "";
        public bool IsDockedInsideChartArea { get; set; } = true;
        public Color ForeColor { get; set; } = Color.Black;
    }

    public class Legend : ChartNamedElement
    {
        public bool Enabled { get; set; } = true;
    }
}
