/*
 * Renders a scatter of data points plus a fitted line as a base64 PNG or as chart XML. The main
 * path builds a Windows Forms chart in CreateChart, then either saves it as an image or serializes
 * it. A second path sends the same data to an R session, draws it with ggplot2 through a Cairo
 * device, and reads back PNG bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;
using RDotNet;

namespace GARSANO.Peakjuggler.Utils.Output
{
    public class PlotTools
    {
        public static string PlotToString(List<Tuple<double, double>> points, List<Tuple<double, double>> linePoints, string file1, string file2)
        {
            // Only the chart-based renderer is used here; the two file names become the axis
            // titles.
            return PlotToStringChart(points, linePoints, file1, file2);
        }

        public static string PlotToStringR(List<Tuple<double, double>> points, List<Tuple<double, double>> linePoints)
        {
            var data = string.Empty;

            // The R engine is a process-wide instance, so the symbols set below stay in that
            // session between calls.
            var engine = REngine.GetInstance();
            
            var xp = engine.CreateNumericVector(from q in points
                                                select q.Item1);
            // The script reads the names px, py, lx and ly, so these SetSymbol names must match
            // it.
            engine.SetSymbol("px", xp);
            var yp = engine.CreateNumericVector(from q in points
                                                select q.Item2);
            engine.SetSymbol("py", yp);

            var xLine = engine.CreateNumericVector(from q in linePoints
                                                   select q.Item1);
            engine.SetSymbol("lx", xLine);
            var yLine = engine.CreateNumericVector(from q in linePoints
                                                   select q.Item2);
            engine.SetSymbol("ly", yLine);

            // The script's last line stores the PNG bytes in p, which the code after this call
            // reads.
            engine.Evaluate(@"
if (!require(""pacman"")) install.packages(""pacman"")
pacman::p_load(Cairo,png,Rcpp,ggplot2)

Cairo(file = '/dev/null')
pd <- data.frame(x=px,y=py)
ld <- data.frame(x=lx,y=ly)

ggplot(pd, aes(x,y),width=800,height=600) + geom_point(col='black') + geom_line(data=ld, aes(x,y), col='orange')

# hidden stuff in Cairo
i = Cairo:::.image(dev.cur())
r = Cairo:::.ptr.to.raw(i$ref, 0, i$width * i$height * 4)
dim(r) = c(4, i$width, i$height) # RGBA planes
# have to swap the red & blue components for some reason
r[c(1, 3),,] = r[c(3, 1),,]
# now use the png library
p = writePNG(r, raw()) # raw PNG bytes");
            var bitmap = engine.GetSymbol("p").AsRaw();
            data =  Convert.ToBase64String(bitmap.ToArray());

            return data;
        }

        public static string PlotToStringChart(List<Tuple<double, double>> dataPoints, List<Tuple<double, double>> linePoints, string file1, string file2)
        {
            var chart = CreateChart(dataPoints, linePoints, file1, file2);
            using (var chartImage = new MemoryStream())
            {
                chart.SaveImage(chartImage, ChartImageFormat.Png);
                return Convert.ToBase64String(chartImage.GetBuffer());
            }
        }

        public static string PlotToXMLChart(List<Tuple<double, double>> dataPoints, List<Tuple<double, double>> linePoints, string file1, string file2)
        {
            var chart = CreateChart(dataPoints, linePoints, file1, file2);
            using (var chartImage = new MemoryStream())
            {
                // Saving leaves the stream at its end, so the seek back to the start is needed or
                // the reader would return an empty string.
                chart.Serializer.Save(chartImage);
                chartImage.Seek(0, SeekOrigin.Begin);
                return new StreamReader(chartImage).ReadToEnd();
            }
        }

        /// <summary>
        /// With no data points or no line points, the chart comes back with a single empty area and
        /// its default size.
        /// </summary>
        private static Chart CreateChart(List<Tuple<double, double>> dataPoints, List<Tuple<double, double>> linePoints, string file1, string file2)
        {
            var chart = new Chart();
            var area = new ChartArea();
            chart.ChartAreas.Add(area);

            if (dataPoints.Any() && linePoints.Any())
            {
                // Axis limits come only from the data points and are rounded up, so a largest x of
                // 3.2 makes the x axis span 0 to 4. Line points beyond that range fall outside the
                // initial view.
                var maxX = Math.Ceiling(dataPoints.Max(q => q.Item1));
                var maxy = Math.Ceiling(dataPoints.Max(q => q.Item2));
                area.AxisX.Maximum = maxX;
                // Each axis uses its own rounded maximum and zooms over 0 to that maximum.
                area.AxisX.ScaleView.Zoom(0, maxX);
                area.AxisY.Maximum = maxy;
                area.AxisY.ScaleView.Zoom(0, maxy);

                area.AxisX.Title = file1;
                area.AxisY.Title = file2;

                area.AxisX.ScaleView.SmallScrollSize = 0.01;
                area.AxisX.ScaleView.MinSize = 0.01;

                // Cursor interval 0 lets a user select a zoom range at any position, not only on
                // grid steps.
                area.CursorX.IsUserEnabled = true;
                area.CursorX.IsUserSelectionEnabled = true;
                area.CursorX.Interval = 0;
                area.CursorY.IsUserEnabled = true;
                area.CursorY.IsUserSelectionEnabled = true;
                area.CursorY.Interval = 0;

                area.AxisX.ScaleView.Zoomable = true;
                area.AxisY.ScaleView.Zoomable = true;

                area.AxisX.ScrollBar.IsPositionedInside = true;
                area.AxisY.ScrollBar.IsPositionedInside = true;
                area.AxisX.ScaleView.SmallScrollSize = 0.01;
                area.AxisX.ScaleView.MinSize = 0.01;
                area.AxisY.ScaleView.SmallScrollSize = 0.01;
                area.AxisY.ScaleView.MinSize = 0.01;
                area.AxisX.Minimum = 0;
                area.AxisY.Minimum = 0;

                area.AxisY.LabelStyle.Format = "N1";
                area.AxisX.LabelStyle.Format = "N1";

                // The line series is added first, and the point series is added after it.
                var line = new Series("Line")
                               {
                                   ChartType = SeriesChartType.Line,
                                   BorderWidth = 3,
                                   Color = System.Drawing.Color.DarkGoldenrod,
                                   BorderColor = System.Drawing.Color.DarkGoldenrod
                               };

                foreach (var point in linePoints)
                {
                    line.Points.AddXY(point.Item1, point.Item2);
                }
                chart.Series.Add(line);
                // add data series
                var points = new Series("Points")
                                 {
                                     ChartType = SeriesChartType.Point, 
                                     BorderWidth = 3, 
                                     Color = System.Drawing.Color.Black,
                                     BorderColor = System.Drawing.Color.Black
                                 };

                foreach (var point in dataPoints)
                {
                    points.Points.AddXY(point.Item1, point.Item2);
                }
                chart.Series.Add(points);

                chart.Invalidate();
                // The 800 by 600 size sets the pixel dimensions of the saved image.
                chart.Size = new System.Drawing.Size(800, 600);
            }
            return chart;
        }
    }
}
