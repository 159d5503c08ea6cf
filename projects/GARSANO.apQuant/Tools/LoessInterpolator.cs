// Written for the build (the project's callers name this class but no source of it came with the code):
// LOESS smoothing (Cleveland): for every point a weighted linear regression over the nearest
// bandwidth·n points with tricube distance weights, optionally repeated with bisquare robustness weights.
using System;
using System.Linq;

namespace GARSANO.apQuant
{
    public class LoessInterpolator
    {
        readonly double _bandwidth;
        readonly int _robustnessIters;

        /// <param name="bandwidth">share of the points that every local regression uses (1 or more: all points)</param>
        /// <param name="robustnessIters">number of robustness re-weightings after the first fit</param>
        public LoessInterpolator(double bandwidth, int robustnessIters)
        {
            if (double.IsNaN(bandwidth) || bandwidth <= 0)
                throw new ArgumentOutOfRangeException(nameof(bandwidth), bandwidth, "bandwidth must be positive");
            if (robustnessIters < 0)
                throw new ArgumentOutOfRangeException(nameof(robustnessIters));
            _bandwidth = bandwidth;
            _robustnessIters = robustnessIters;
        }

        /// <summary>Smoothed y at every x; x must be sorted ascending. Windows hold at least 2 points.</summary>
        public double[] Smooth(double[] x, double[] y)
        {
            if (x.Length != y.Length)
                throw new ArgumentException("x and y differ in length");
            var n = x.Length;
            if (n <= 2)
                return (double[])y.Clone();
            for (var i = 1; i < n; i++)
                if (x[i] < x[i - 1])
                    throw new ArgumentException("x must be sorted ascending");

            var window = Math.Min(n, Math.Max(2, (int)(_bandwidth * n)));
            var result = new double[n];
            var residuals = new double[n];
            var robustness = Enumerable.Repeat(1.0, n).ToArray();

            for (var iter = 0; iter <= _robustnessIters; iter++)
            {
                var left = 0;
                for (var i = 0; i < n; i++)
                {
                    // slide the window of `window` points so that it holds the nearest neighbours of x[i]
                    while (left + window < n && x[left + window] - x[i] < x[i] - x[left])
                        left++;
                    var right = left + window - 1;
                    var maxDist = Math.Max(x[i] - x[left], x[right] - x[i]);

                    double sw = 0, sx = 0, sy = 0, sxx = 0, sxy = 0;
                    for (var k = left; k <= right; k++)
                    {
                        var w = (maxDist > 0 ? Tricube(Math.Abs(x[k] - x[i]) / maxDist) : 1.0) * robustness[k];
                        sw += w;
                        sx += w * x[k];
                        sy += w * y[k];
                        sxx += w * x[k] * x[k];
                        sxy += w * x[k] * y[k];
                    }

                    if (sw <= 0)
                    {
                        result[i] = y[i];
                        continue;
                    }
                    var meanX = sx / sw;
                    var meanY = sy / sw;
                    var varX = sxx / sw - meanX * meanX;
                    var beta = Math.Abs(varX) < 1e-12 * Math.Max(1.0, meanX * meanX) ? 0 : (sxy / sw - meanX * meanY) / varX;
                    result[i] = meanY + beta * (x[i] - meanX);
                    residuals[i] = Math.Abs(y[i] - result[i]);
                }

                if (iter == _robustnessIters)
                    break;
                var median = Median(residuals);
                if (median == 0)
                    break;
                for (var i = 0; i < n; i++)
                {
                    var u = residuals[i] / (6 * median);
                    robustness[i] = u >= 1 ? 0 : (1 - u * u) * (1 - u * u);
                }
            }

            return result;
        }

        static double Tricube(double d)
        {
            if (d >= 1)
                return 0;
            var t = 1 - d * d * d;
            return t * t * t;
        }

        static double Median(double[] values)
        {
            var s = values.OrderBy(v => v).ToArray();
            return s.Length % 2 == 1 ? s[s.Length / 2] : (s[s.Length / 2 - 1] + s[s.Length / 2]) / 2;
        }
    }
}
