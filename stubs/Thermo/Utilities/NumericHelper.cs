// Stand-in of the host SDK (not the host's code): comparison of floating point values.
using System;

namespace Thermo.Magellan.Utilities
{
    public static partial class NumericHelper
    {
        /// <summary>True when the two values differ by at most epsilon.</summary>
        public static bool AreAproximatelyEqual(double value1, double value2, double epsilon)
        {
            return Math.Abs(value1 - value2) <= epsilon;
        }
    }
}
