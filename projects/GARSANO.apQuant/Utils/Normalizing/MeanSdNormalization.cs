/*
 * Standardizes values with a mean and spread held in Factors. CalculateFactors fills "mean" and
 * "sd" only if they are absent, so later calls never change them. Normalize must run after it.
 */
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Statistics;
using GARSANO.apQuant.Utils.FileTypes;

namespace GARSANO.apQuant.Utils.Normalizing
{
    public class MeanSdNormalization : NormalizingMethod
    {
        public override void CalculateFactors(List<double> values)
        {
            if (!Factors.ContainsKey("mean"))
            {
                // All-zero or empty input gives 1.0, not NaN.
                var mean = values.All(v => v == 0) ? 1.0 : values.Where(q => !double.IsInfinity(q)).Mean();
                Factors.Add("mean", mean);
            }

            if (!Factors.ContainsKey("sd"))
            {
                var sd = values.All(v => v == 0) ? 1.0 : values.Where(q => !double.IsInfinity(q)).Sd();
                Factors.Add("sd", sd);
            }
        }

        public override double Normalize(double value, double scoreReplVal)
        {
            // Example: mean 10, sd 2 and value 14 give 2; an sd of 0 divides by 1.
            return double.IsInfinity(value) || double.IsNaN(Factors["sd"]) ? scoreReplVal : (value - Factors["mean"]) / (Factors["sd"] == 0 ? 1 : Factors["sd"]);
        }
    }
}
