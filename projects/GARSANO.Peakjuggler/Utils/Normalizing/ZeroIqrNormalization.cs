using System.Collections.Generic;
using System.Linq;
using GARSANO.Peakjuggler.Utils.FileTypes;

namespace GARSANO.Peakjuggler.Utils.Normalizing {
    /// <summary>
    /// Class to calculate the interquartile range (IQR) of a given protein dictionary.
    /// </summary>
    public class ZeroIqrNormalization : NormalizingMethod {

        #region [ Methods ]

        /// <summary>
        /// Calculates all factors necessary for the normalization of a given protein dictionary
        /// using IQR and adds them to the factors dictionary.
        /// </summary>
        /// <param name="values"> A List of protein values to be normalized.</param>
        public override void CalculateFactors(List<double> values) {
            // Computed only on the first call; later calls keep the stored IQR.
            if (!Factors.ContainsKey("iqr"))
                Factors.Add("iqr", Static.InterquartileRangeR(values.Where(q => !double.IsInfinity(q))));
        }

        /// <summary>
        /// Normalizes a given protein value using IQR.
        /// </summary>
        /// <param name="value">The value to be normalized.</param>
        /// <returns>A normalized value.</returns>
        public override double Normalize(double value) {
            // Scale-only: the center is not subtracted, e.g. value 6 with IQR 2 gives 3; invalid
            // inputs give 1.35.
            return !double.IsInfinity(value) && !double.IsNaN(Factors["iqr"]) && Factors["iqr"] != 0 ? //value === ±infinity || sigma === NaN || sigma == 0 || !sigma
                value / Factors["iqr"] : 1.35;
        }
        #endregion

    }

}
