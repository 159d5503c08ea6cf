using System.Collections.Generic;
using System.Linq;
using GARSANO.Peakjuggler.Utils.FileTypes;

namespace GARSANO.Peakjuggler.Utils.Normalizing {
    /// <summary>
    /// Class to calculate the standard deviation (sd) of a given protein dictionary.
    /// </summary>
    public class ZeroSdNormalization : NormalizingMethod {

        #region [ Methods ]

        /// <summary>
        /// Calculates all factors necessary for the normalization of a given protein dictionary
        /// using sd and adds them to the factors dictionary.
        /// </summary>
        /// <param name="values"> A List of protein values to be normalized.</param>
        public override void CalculateFactors(List<double> values) {
            // Computed only on the first call, ignoring infinities; later data does not change the
            // stored sd.
            if (!Factors.ContainsKey("sd"))
                Factors.Add("sd",
                    Static.Sd(values.Where(q=>!double.IsInfinity(q))));
        }

        /// <summary>
        /// Normalizes a given protein value using sd.
        /// </summary>
        /// <param name="value">The value to be normalized.</param>
        /// <returns>A normalized value.</returns>
        public override double Normalize(double value) {
            // Scale-only: value 10 with sd 4 gives 2.5; an infinite value or an sd that is zero or
            // NaN gives the fixed value 5.
            return !double.IsInfinity(value) && !double.IsNaN(Factors["sd"]) && Factors["sd"] != 0 ? //value === ±infinity || sigma === NaN || sigma == 0 || !sigma
                value / Factors["sd"] : 5;
        }
        #endregion
        
    }
}
