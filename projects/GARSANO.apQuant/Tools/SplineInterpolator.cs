// Written for the build (the project's caller names this class but no source of it came with the code):
// a natural cubic spline through (x, y) points, handed on to MathNet.Numerics.
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Interpolation;

namespace GARSANO.apQuant
{
    public class SplineInterpolator
    {
        readonly CubicSpline _spline;

        public SplineInterpolator(Dictionary<double, double> points)
        {
            var ordered = points.OrderBy(p => p.Key).ToArray();
            _spline = CubicSpline.InterpolateNatural(ordered.Select(p => p.Key), ordered.Select(p => p.Value));
        }

        public double GetValue(double x) => _spline.Interpolate(x);
    }
}
