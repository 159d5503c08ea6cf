/*
 * Scales values by their interquartile range alone, without centering: CalculateFactors stores
 * "iqr" once, and Normalize returns value / iqr.
 */
using System.Collections.Generic;
using System.Linq;
using GARSANO.apQuant.Utils.FileTypes;
using MathNet.Numerics.Statistics;

namespace GARSANO.apQuant.Utils.Normalizing
{
    public class ZeroIqrNormalization : NormalizingMethod
    {
        public override void CalculateFactors(List<double> values)
        {
            if (!Factors.ContainsKey("iqr"))
            {
                var iqr = values.All(v => v == 0) ? 1.0 : Static.InterquartileRange(values.Where(q => !double.IsInfinity(q)));
                Factors.Add("iqr", iqr);
            }
        }


        public override double Normalize(double value, double scoreReplVal)
        {
            // Example: iqr 4 and value 10 give 2.5. An infinite value or a NaN iqr gives
            // scoreReplVal, and an iqr of 0 divides by 1.
            return double.IsInfinity(value) || double.IsNaN(Factors["iqr"]) ? scoreReplVal : value / (Factors["iqr"] == 0 ? 1 : Factors["iqr"]);
        }
    }
}
