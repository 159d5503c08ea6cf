/*
 * Turns two point lists and two axis titles into a JSON chart description via Newtonsoft. Every
 * public method ends in PlotToStringChart and returns the same JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using GARSANO.aqQuant.Utils.Models;

namespace GARSANO.apQuant.Utils.Output
{
    public class PlotTools
    {
        #region Methods

        public static string PlotToString(List<Tuple<double, double>> points, List<Tuple<double, double>> linePoints, string file1, string file2)
        {
            return PlotToStringChart(points, linePoints, file1, file2);
        }

        public static string PlotToStringChart(List<Tuple<double, double>> dataPoints, List<Tuple<double, double>> linePoints, string file1, string file2)
        {
            // Item1 becomes X and Item2 becomes Y; file1 titles the X axis and file2 the Y axis. A
            // null point list makes Select throw.
            var chartData = new ChartModel()
            {
                DataPoints = dataPoints.Select(d => new ChartPoint { X = d.Item1, Y = d.Item2 }).ToList(),
                LinePoints = linePoints.Select(d => new ChartPoint { X = d.Item1, Y = d.Item2 }).ToList(),
                TitleX = file1,
                TitleY = file2
            };


            // Property names follow ChartModel and ChartPoint, e.g.
            // {"DataPoints":[{"X":1.0,"Y":2.0}],...}.
            return JsonConvert.SerializeObject(chartData);
        }

        public static string PlotToXMLChart(List<Tuple<double, double>> dataPoints, List<Tuple<double, double>> linePoints, string file1, string file2)
        {
            return PlotToStringChart(dataPoints, linePoints, file1, file2);
        }
        #endregion
    }
}
