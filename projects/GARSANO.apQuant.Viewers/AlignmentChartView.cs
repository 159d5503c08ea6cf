/*
 * Plots an alignment chart given as JSON. SetChart deserializes a ChartModel and rebuilds the
 * chart with one area. It adds a point series from DataPoints, then a line series from LinePoints,
 * so the line is drawn over the points. The chart is built when SetChart is called, not on Load,
 * so SetChart must be called with the JSON before the chart is expected to show anything.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using GARSANO.aqQuant.Utils.Models;
using Newtonsoft.Json;

namespace GARSANO.apQuant.Utils.Forms
{
    /// <summary>
    /// Shows an alignment: the JSON of a ChartModel (retention times of one raw file against another, and
    /// the fitted line) as a scatter plot with the line drawn over it.
    /// </summary>
    public class AlignmentChartView : Form
    {
        readonly Chart chart1 = new Chart { Dock = DockStyle.Fill };

        public AlignmentChartView()
        {
            Text = "Alignment";
            ClientSize = new Size(700, 600);
            ShowIcon = false;
            ShowInTaskbar = false;
            Controls.Add(chart1);
        }

        public void SetChart(string chartJson)
        {
            var model = JsonConvert.DeserializeObject<ChartModel>(chartJson);
            chart1.Series.Clear();
            chart1.ChartAreas.Clear();
            var area = new ChartArea("Alignment");
            area.AxisX.Title = model.TitleX;
            area.AxisY.Title = model.TitleY;
            area.AxisX.LabelStyle.Format = "N1";
            area.AxisY.LabelStyle.Format = "N1";
            chart1.ChartAreas.Add(area);

            // Both series name the area explicitly, so they draw on the area created just above.
            var points = new Series("DataPoints") { ChartType = SeriesChartType.Point, Color = Color.SteelBlue, MarkerSize = 6, ChartArea = area.Name };
            // If DataPoints or LinePoints is missing from the JSON, the series is left empty
            // instead of the loop failing on a null list.
            foreach (var p in model.DataPoints ?? new System.Collections.Generic.List<ChartPoint>())
                points.Points.AddXY(p.X, p.Y);
            chart1.Series.Add(points);

            var line = new Series("LinePoints") { ChartType = SeriesChartType.Line, Color = Color.Firebrick, BorderWidth = 2, ChartArea = area.Name };
            foreach (var p in model.LinePoints ?? new System.Collections.Generic.List<ChartPoint>())
                line.Points.AddXY(p.X, p.Y);
            chart1.Series.Add(line);
        }
    }
}
