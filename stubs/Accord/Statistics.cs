// Replacement of the Accord.NET library (not served here): Accord.Statistics members the built code calls
// (Measures.Median/StandardDeviation, Tools.Determination, QuantileMethod), handed on to MathNet.Numerics.
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics;
using MathNet.Numerics.Statistics;

namespace Accord.Statistics
{
    /// <summary>Sample quantile definitions (Hyndman and Fan), as in R's quantile(type = n); the one the built code uses.</summary>
    public enum QuantileMethod
    {
        Default = 0,
        R6 = 6
    }

    public static class Measures
    {
        /// <summary>Median of the values by the given quantile definition (R6 if Default).</summary>
        public static double Median(double[] values, bool alreadySorted = false, QuantileMethod type = QuantileMethod.Default, bool inPlace = false)
        {
            var definition = type == QuantileMethod.Default ? QuantileDefinition.R6 : (QuantileDefinition)System.Enum.Parse(typeof(QuantileDefinition), type.ToString());
            return alreadySorted
                ? SortedArrayStatistics.QuantileCustom(values, 0.5, definition)
                : MathNet.Numerics.Statistics.Statistics.QuantileCustom(values, 0.5, definition);
        }

        /// <summary>Sample standard deviation (n - 1) around the given mean.</summary>
        public static double StandardDeviation(double[] values, double mean)
        {
            return System.Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / (values.Length - 1));
        }
    }

    public static class Tools
    {
        /// <summary>Coefficient of determination R² of the estimated against the actual values.</summary>
        public static double Determination(double[] actual, double[] estimated)
        {
            return GoodnessOfFit.CoefficientOfDetermination(estimated, actual);
        }
    }
}
