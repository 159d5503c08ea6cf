/*
 * Divides values by their standard deviation, which is computed once and cached under the key
 * "sd". CalculateFactors has to run before Normalize, which reads that entry.
 */
using GARSANO.apQuant.Utils.FileTypes;
using System.Collections.Generic;
using System.Linq;

namespace GARSANO.apQuant.Utils.Normalizing
{
    public class ZeroSdNormalization : NormalizingMethod
    {
        #region Methods

        public override void CalculateFactors(List<double> values)
        {
            if (!Factors.ContainsKey("sd"))
            {
                // All-zero input gets factor 1; otherwise infinite values are excluded before the
                // deviation is taken.
                var factor = values.All(v => v == 0.0) ? 1 : values.Where(q => !double.IsInfinity(q)).ToList().Sd();
                Factors.Add("sd", factor);
            }
        }

        public override double Normalize(double value, double scoreReplVal)
        {
            if (!(double.IsInfinity(value) || double.IsNaN(Factors["sd"])))
                return value / (Factors["sd"] == 0.0 ? 1 : Factors["sd"]);
            return scoreReplVal;
        }

        #endregion Methods
    }
}
