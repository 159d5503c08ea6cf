/*
 * Scales values by median and interquartile range. CalculateFactors stores "median" and "iqr"
 * once, skipping keys already present, and Normalize maps a value to (value - median) / iqr.
 */
using System.Collections.Generic;
using System.Linq;
using GARSANO.apQuant.Utils.FileTypes;
using MathNet.Numerics.Statistics;

namespace GARSANO.apQuant.Utils.Normalizing
{
    public class MedianIqrNormalization : NormalizingMethod
    {
        public override void CalculateFactors(List<double> values)
        {
            if (!Factors.ContainsKey("median"))
            {
                // Infinities are dropped before the median is taken; empty or all-zero input gives
                // 1.0.
                var median = values.All(v => v == 0) ? 1.0 : values.Where(q => !double.IsInfinity(q)).Median();
                Factors.Add("median", median);
            }

            if (!Factors.ContainsKey("iqr"))
            {
                var iqr = values.All(v => v == 0) ? 1.0 : Static.InterquartileRange(values.Where(q => !double.IsInfinity(q)));
                Factors.Add("iqr", iqr);
            }
        }

        public override double Normalize(double value, double scoreReplVal)
        {
            // An infinite value or a NaN iqr yields scoreReplVal. A zero iqr divides by 1, so
            // value 7 with median 5 gives 2.
            return double.IsInfinity(value) || double.IsNaN(Factors["iqr"]) ? scoreReplVal : (value - Factors["median"]) / (Factors["iqr"] == 0 ? 1 : Factors["iqr"]);
        }
    }
}
