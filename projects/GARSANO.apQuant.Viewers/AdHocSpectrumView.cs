/*
 * Draws the trace of one feature in a Windows Forms chart. Callers fill PeakList, Psms and Apex
 * before showing the form, because the chart is built only in the Load handler. Values set after
 * the form has loaded are not drawn. PeakList supplies the (retention time, intensity) points of a
 * single line series. Each time in Psms, and Apex, becomes a vertical strip line on the X axis.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace GARSANO.apQuant.Quantifier.CustomValueEditors
{
    /// <summary>
    /// Shows the trace of one feature: the XIC, a firebrick line at each time in Psms (peak start and end
    /// in the legacy callers, PSM retention times in the v2024_09 ones) and a blue line at the apex.
    /// </summary>
    public class AdHocSpectrumView : Form
    {
        readonly Chart chart1 = new Chart { Dock = DockStyle.Fill };

        public List<Tuple<double, double>> PeakList { get; set; } = new List<Tuple<double, double>>();

        public List<double> Psms { get; set; } = new List<double>();

        public double Apex { get; set; } = double.NaN;

        public AdHocSpectrumView()
        {
            Text = "XIC Viewer";
            ClientSize = new Size(800, 400);
            ShowIcon = false;
            ShowInTaskbar = false;
            Controls.Add(chart1);
            Load += AdHocSpectrumView_Load;
        }

        private void AdHocSpectrumView_Load(object sender, EventArgs e)
        {
            // Clearing first leaves exactly one area and one series, whatever the chart held
            // before.
            chart1.Series.Clear();
            chart1.ChartAreas.Clear();
            var chartArea = new ChartArea("XIC");
            chartArea.AxisY.Minimum = 0;
            chartArea.AxisY.LabelStyle.Format = "0.0e0";
            chartArea.AxisX.LabelStyle.Format = "N1";
            chartArea.AxisX.Title = "Retention time";
            chartArea.AxisY.Title = "Intensity";
            chart1.ChartAreas.Add(chartArea);

            var series = new Series("XIC") { ChartType = SeriesChartType.Line, BorderWidth = 2, Color = Color.DimGray, ChartArea = "XIC" };
            foreach (var (x, y) in PeakList)
                series.Points.AddXY(x, y);
            chart1.Series.Add(series);

            // A strip line with no interval or width is drawn once, at IntervalOffset. For
            // example, Psms = [12.5, 13.1] with Apex 12.8 gives two firebrick lines and one blue
            // line.
            foreach (var time in Psms)
                chartArea.AxisX.StripLines.Add(new StripLine { IntervalOffset = time, BorderColor = Color.Firebrick, ForeColor = Color.Firebrick, BorderWidth = 2 });
            chartArea.AxisX.StripLines.Add(new StripLine { IntervalOffset = Apex, BorderColor = Color.DodgerBlue, ForeColor = Color.DodgerBlue, BorderWidth = 2 });
        }
    }
}
