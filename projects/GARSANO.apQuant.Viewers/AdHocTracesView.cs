/*
 * Windows Forms window that shows one chart area per ion trace, each with the raw trace, a
 * smoothed overlay and vertical marker lines. Callers add traces one at a time with AddSeries,
 * which widens a shared x range kept in minimumValue and maximumValue and reapplies it to every
 * area so all plots line up. AdjustChartSize counts the areas present when it is called, so it
 * belongs after the last AddSeries. It lays the areas out in a grid sized to the screen, enlarging
 * the chart and scrolling it inside panel1 when the areas would not fit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

using GARSANO.apQuant.Utils.Xic;

namespace GARSANO.apQuant.Quantifier.CustomValueEditors
{
    /// <summary>
    /// Tworzy aplikację okienkową wyświetlającą wszystkie ion tracey dla danego PSM-a
    /// </summary>
    public partial class AdHocTracesView : Form
    {
        /// <summary>
        /// Starts at positive infinity so the first AddSeries takes its floor directly.
        /// maximumValue starts at the default 0, so the shared upper bound never falls below 0.
        /// </summary>
        double minimumValue = double.PositiveInfinity;
        double maximumValue;

        /// <summary>
        /// Tworzy okienko i usuwa z niego wykresy.
        /// </summary>
        public AdHocTracesView()
        {
            InitializeComponent();
            // Removing the designer's placeholder area and series keeps only AddSeries areas in
            // the count AdjustChartSize uses and in the shared axis loop.
            chart1.Series.Clear();
            chart1.ChartAreas.Clear();
        }

        /// <summary>
        /// Stworz subwykresu z funkcją peakList-a. Zaznaczy wszystkie punkty czasowe podane w liście.
        /// </summary>
        /// <param name="peakList">Ton mnie Intensywność ionu</param>
        /// <param name="times">Czasy którie tu sie zmaczajom.</param>
        public void AddSeries(List<Tuple<double, double>> peakList, List<double> times, List<double> psms, List <double> clusterpsms, double apex, string title)
        {
            // The title names the chart area, its docked heading and the raw series, and with
            // "smooth" appended it names the smoothed series; this naming is how each series is
            // bound to its area.
            var chartArea = new ChartArea(title);
            chart1.ChartAreas.Add(chartArea);
            var s = new Title(title, Docking.Top)
            {
                DockedToChartArea = title,
                IsDockedInsideChartArea = false
            };
            
            chart1.Titles.Add(s);
            
            // peakList must not be empty, or Min and Max throw. Example: a first trace spanning
            // 12.3 to 15.7 sets the range to 12..16. A second trace spanning 10.6 to 14.2 widens
            // it to 10..16, and the loop below rezooms the earlier areas to match.
            minimumValue = Math.Min(Math.Floor(peakList.Min(q => q.Item1)), minimumValue);
            maximumValue = Math.Max(Math.Ceiling(peakList.Max(q => q.Item1)), maximumValue);

            foreach (ChartArea ca in chart1.ChartAreas)
            {
                ca.AxisX.Minimum = minimumValue;
                ca.AxisX.Maximum = maximumValue;
                ca.AxisX.ScaleView.Zoom(minimumValue, maximumValue);
            }
            chartArea.AxisX.Minimum = minimumValue;
            chartArea.AxisX.Maximum = maximumValue;
            chartArea.AxisX.ScaleView.Zoom(minimumValue, maximumValue);
            chartArea.AxisX.ScaleView.SmallScrollSize = 0.01;
            chartArea.AxisX.ScaleView.MinSize = 0.01;
            chartArea.CursorX.IsUserEnabled = true;
            chartArea.CursorX.IsUserSelectionEnabled = true;
            chartArea.CursorX.Interval = 0;
            chartArea.AxisX.ScaleView.Zoomable = true;
            chartArea.AxisX.ScrollBar.IsPositionedInside = true;
            chartArea.AxisY.ScrollBar.IsPositionedInside = true;
            chartArea.AxisX.ScaleView.SmallScrollSize = 0.01;
            chartArea.AxisX.ScaleView.MinSize = 0.01;
            // Intensities use a fixed zero baseline with scientific labels, and times use one
            // decimal.
            chartArea.AxisY.Minimum = 0;
            chartArea.AxisY.LabelStyle.Format = "0.0e0";
            chartArea.AxisX.LabelStyle.Format = "N1";
            var series = new Series(title)
            {
                ChartType = SeriesChartType.Line,
                BorderWidth = 3,
                Color = Color.DarkGray,
                BorderColor = Color.DarkGray
            };
            foreach ((double x, double y) in peakList)
            {
                series.Points.AddXY(x, y);
            }

            series.ChartArea = title;
            chart1.Series.Add(series);

            Series lseries = new Series(title + "smooth")
            {
                ChartType = SeriesChartType.Line,
                BorderWidth = 1,
                Color = Color.Black,
                BorderColor = Color.Black,
            };
            try
            {
                foreach ((double x, double y) in Utils.Xic.Xic.LeSmoother.SmoothItSoThatSyvilinLikesIt(peakList))
                {
                    lseries.Points.AddXY(x, y);
                }
                lseries.ChartArea = title;
                chart1.Series.Add(lseries);
            }catch
            {
                // This functionality is just pretty but unnecessary. Don't crash on errors.
            }
            
            // times needs at least two entries. When its first two are equal, neither the coral
            // boundary lines nor the apex line are drawn. Otherwise each time gets a zero-width
            // coral line, and a DodgerBlue apex line is added alongside it.
            if (times[0] != times[1])
            {
                foreach (var time in times)
                {
                    StripLine sl = new StripLine
                    {
                        Interval = 0,
                        ForeColor = Color.Coral,
                        IntervalOffset = time,
                        StripWidth = 0,
                        BorderColor = Color.Coral,
                        BorderWidth = 3
                    };
                    chartArea.AxisX.StripLines.Add(sl);
                    StripLine sl2 = new StripLine
                    {
                        Interval = 0,
                        ForeColor = Color.DodgerBlue,
                        BorderColor = Color.DodgerBlue,
                        BorderWidth = 3,
                        IntervalOffset = apex,
                    };
                    chartArea.AxisX.StripLines.Add(sl2);
                }
            }

            // Firebrick lines mark psms and Plum lines mark clusterpsms, both drawn whatever times
            // holds.
            foreach (var time in psms) 
            {
                StripLine sl = new StripLine
                {
                    Interval = 0,
                    ForeColor = Color.Firebrick,
                    IntervalOffset = time,
                    StripWidth = 0,
                    BorderColor = Color.Firebrick,
                    BorderWidth = 3
                };
                chartArea.AxisX.StripLines.Add(sl);
            }

            foreach (var time in clusterpsms)
            {
                StripLine sl = new StripLine
                {
                    Interval = 0,
                    ForeColor = Color.Plum,
                    IntervalOffset = time,
                    StripWidth = 0,
                    BorderColor = Color.Plum,
                    BorderWidth = 3
                };
                chartArea.AxisX.StripLines.Add(sl);
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void AdHocSpectrumView_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Ustala rozmiar wykresów
        /// </summary>
        public void AdjustChartSize()
        {
            // Cells are 400 by 300, and the grid uses 90% of the screen's working area. Example: a
            // 1920 by 1040 area gives 4 columns and 3 rows, so numberOfRows holds the capacity 12;
            // up to 12 areas keep the designer layout.
            int chartAreaCount = chart1.ChartAreas.Count;
            var bounds = Screen.FromControl(this).WorkingArea;
            const double desiredWidth = 400;
            const double desiredHeight = 300;
            double totalWidth = bounds.Width * 0.9;
            double totalHeight = bounds.Height * 0.9;

            int numberOfColumns = (int)Math.Round(totalWidth / desiredWidth);
            int numberOfRows = (int)Math.Round(totalHeight / desiredHeight) * numberOfColumns;
            if (chartAreaCount <= numberOfRows)
                return;
            // Beyond that capacity, the chart stops filling the panel and takes a fixed size that
            // panel1 scrolls. With 14 areas and 4 columns, 1 + 13 / 4 gives 4 rows and a 1600 by
            // 1200 chart.
            panel1.AutoScroll = true;
            chart1.Dock = DockStyle.Top;
            chart1.AutoSize = false;

            int numberOfColumn = numberOfColumns;
            int numberOfRow = 1 + (chartAreaCount - 1) / numberOfColumn;

            int newWidth = (int)(numberOfColumn * desiredWidth);
            int newHeight = (int)(numberOfRow * desiredHeight);

            chart1.Size = new Size(newWidth, newHeight);

            int chartAreaID = 0;
            // Converts 40 pixels into a fraction of the chart height: 40 / 1200 is about 0.033,
            // which moves each area down by 3.3% of the chart height.
            float legendHeightPercentange = 40f / newHeight; //% height to remove off chart for legend - experimentally fit to legend with my chart sizes. Change as you see fit
            // The outer loop runs over columns, so areas fill each column top to bottom first.
            // With 14 areas and 4 rows, column 0 takes areas 0 to 3 and the last column takes
            // areas 12 and 13. The break only ends the current column, and any later column breaks
            // at once.
            for (int i = 0; i < numberOfColumn; i++)    // Loop through Columns
            {
                for (int j = 0; j < numberOfRow; j++)   // Loop through Rows
                {
                    if (chartAreaID >= chartAreaCount)
                    {
                        break;
                    }
                    var area = chart1.ChartAreas[chartAreaID];
                    // Positions are percentages of the chart. Area 5 here sits in column 1, row 1:
                    // x 25%, y 25% plus the offset, 25% wide and 25% tall.
                    var position = new ElementPosition(
                        100f * i / numberOfColumn,
                        100f * j / numberOfRow + 100f * legendHeightPercentange,
                        100f / numberOfColumn,
                        100f / numberOfRow);
                    position.Auto = false;
                    area.Position = position;
                    chartAreaID ++;
                }
            }
        }
    }
}
