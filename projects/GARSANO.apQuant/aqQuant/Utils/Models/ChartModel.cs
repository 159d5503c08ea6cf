/*
 * JSON shape for a chart: data points, line points, and the titles of the X and Y axes.
 */
using System;
using System.Collections.Generic;

namespace GARSANO.aqQuant.Utils.Models
{
   public class ChartModel{
        public List<ChartPoint> DataPoints { get; set; }

        public List<ChartPoint> LinePoints { get; set; }

        public String TitleX { get; set; }

        public String TitleY { get; set; }
    }
}
