using System.Collections.Generic;
using System.Linq;
using GARSANO.Peakjuggler.Utils.FileTypes;
using MathNet.Numerics.Statistics;


namespace GARSANO.Peakjuggler.Utils.Normalizing {
    /// <summary>
    /// Class to calculate the median and the interquartile range (IQR) of a given protein dictionary.
    /// </summary>
    public class MedianIqrNormalization : NormalizingMethod {

        #region [ Methods ]

        /// <summary>
        /// Calculates all factors necessary for the normalization of a given protein dictionary
        /// using median and IQR and adds them to the factors dictionary.
        /// </summary>
        /// <param name="values"> A List of protein values to be normalized.</param>
        public override void CalculateFactors(List<double> values) {
            // Factors are computed only once; later calls keep the first values even when given
            // new data.
            if (!Factors.ContainsKey("median"))
                Factors.Add("median",Statistics.Median(values.Where(q => !double.IsInfinity(q))));
            if (!Factors.ContainsKey("iqr"))
                Factors.Add("iqr", Static.InterquartileRangeR(values.Where(q => !double.IsInfinity(q))));
        }

        /// <summary>
        /// Normalizes a given protein value using median and IQR.
        /// </summary>
        /// <param name="value">The value to be normalized.</param>
        /// <returns>A normalized value.</returns>
        public override double Normalize(double value) {
            // Falls back to 1.35 when the value is infinite or the IQR is NaN or zero, e.g. value
            // 10, median 4, IQR 2 gives 3.
            return !double.IsInfinity(value) && !double.IsNaN(Factors["iqr"]) && Factors["iqr"] != 0 ? //value === ±infinity || sigma === NaN || sigma == 0 || !sigma
                (value - Factors["median"]) / Factors["iqr"] : 1.35;
        }
        #endregion

    }
}
