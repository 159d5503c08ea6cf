/*
 * Resamples a time–intensity trace onto fixed-width time bins. The first and last input points are
 * kept as they are. Between them, each bin gets one point at its centre holding the mean intensity
 * of the samples inside it. Samples are consumed in input order, so times must be ascending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARSANO.aqQuant.Utils.Xic;

namespace GARSANO.apQuant.Utils.Xic.Xic
{
    public static class LeSmoother
    {
        // Smooth Le-data (xic) from peak detection by binning time and mean pooling

        public static IReadOnlyList<Tuple<double, double>> SmoothItSoThatSyvilinLikesIt(
            IReadOnlyCollection<Tuple<double, double>> input, double? boxSizeInput = null)
        {
            // input tuples: time, intensity

            if (!input.Any() || !(input.Count > 3))
                return new List<Tuple<double, double>>();

            var result = new List<Tuple<double, double>>();

            var xArray = input.Select(x => x.Item1).ToArray();
            var yArray = input.Select(x => x.Item2).ToArray();

            double boxSize;
            // A positive box size is used as given. Otherwise it is three times the smallest
            // positive gap between neighbouring times, and if all times are equal an empty list is
            // returned.
            if (boxSizeInput is > 0)
            {
                boxSize = boxSizeInput.Value;
            }
            else
            {
                var deltas = xArray.Zip(xArray.Skip(1).Append(xArray.Last()),
                    (x, y) => Math.Abs(y - x)).Where(x => x > 0).ToArray();
                if (!deltas.Any()) return result;

                var minDelta = deltas.Min();
                boxSize = 3 * minDelta; // default
            }

            var minX = xArray.First();
            var maxX = xArray.Last();

            var upperThreshold = minX;
            var lowerThreshold = upperThreshold + boxSize;

            result.Add(new Tuple<double, double>(minX, yArray[0]));

            var arrayI = 0;

            // Times 0..9 with box size 3 give centres 1.5 and 4.5; the bin [6,9] is not produced
            // because its end is not below 9.
            while (lowerThreshold < maxX)
            {
                var yIn = new List<double>();

                // A time lying on a bin edge goes to the earlier bin, and a bin with no samples
                // gets intensity 0.
                while (arrayI < xArray.Length &&
                       xArray[arrayI] <= lowerThreshold && xArray[arrayI] >= upperThreshold)
                {
                    var itemY = yArray[arrayI];
                    yIn.Add(itemY);
                    arrayI += 1;
                }

                var xValue = upperThreshold + boxSize / 2;

                var yValue = yIn.Any() ? yIn.Average() : 0;

                result.Add(new Tuple<double, double>(xValue, yValue));

                upperThreshold = lowerThreshold;
                lowerThreshold = upperThreshold + boxSize;
            }

            result.Add(new Tuple<double, double>(xArray[xArray.Length - 1], yArray[yArray.Length - 1]));

            return result;
        }
    }
}
