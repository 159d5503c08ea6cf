/*
 * Base for normalizers that learn named factors from a sample and then rescale single values with
 * them.
 */
using System.Collections.Generic;
using System.Linq;

namespace GARSANO.apQuant.Utils.Normalizing
{
    public abstract class NormalizingMethod
    {
        protected readonly Dictionary<string, double> Factors;

        protected NormalizingMethod()
        {
            Factors = new Dictionary<string, double>();
        }

        public abstract void CalculateFactors(List<double> values);

        public abstract double Normalize(double value, double scoreReplVal);

        public string GetFactors()
        {
            // Formats "key: value" pairs joined by ";", e.g. "mean: 10;sd: 2", in the current
            // culture.
            return string.Join(";", Factors.Select(q => string.Format("{0}: {1}", q.Key, q.Value)));
        }
    }
}
