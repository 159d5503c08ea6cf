// Replacement of the Accord.NET library (not served here): Accord.Math extension methods the built code calls.
using System.Linq;

namespace Accord.Math
{
    public static class Matrix
    {
        /// <summary>Each integer as a double.</summary>
        public static double[] ToDouble(this int[] values)
        {
            return values.Select(v => (double)v).ToArray();
        }

        /// <summary>true → 1, false → 0.</summary>
        public static int[] ToZeroOne(this bool[] values)
        {
            return values.Select(v => v ? 1 : 0).ToArray();
        }
    }
}
