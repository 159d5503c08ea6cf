using System.Collections.Generic;
using System.Linq;
using GARSANO.Peakjuggler.Utils.FileTypes;
using MathNet.Numerics.Statistics;


namespace GARSANO.Peakjuggler.Utils.Normalizing {
    /// <summary>
    /// Class to calculate the mean and the standard deviation (sd) of a given protein dictionary.
    /// </summary>
    public class MeanSdNormalization : NormalizingMethod {

        #region [ Methods ]

        /// <summary>
        /// Calculates all factors necessary for the normalization of a given protein dictionary
        /// using mean and sd and adds them to the factors dictionary.
        /// </summary>
        /// <param name="values"> A List of protein values to be normalized.</param>
        public override void CalculateFactors(List<double> values) {
            // Factors are kept from the first call; reusing an instance on new data normalizes
            // with the old mean and sd.
            if (!Factors.ContainsKey("mean"))
                Factors.Add("mean",Statistics.Mean(values.Where(q => !double.IsInfinity(q))));
            if (!Factors.ContainsKey("sd"))
                Factors.Add("sd", Static.Sd(values.Where(q => !double.IsInfinity(q))));
        }

        /// <summary>
        /// Normalizes a given protein value using mean and sd.
        /// </summary>
        /// <param name="value">The value to be normalized.</param>
        /// <returns>A normalized value.</returns>
        public override double Normalize(double value) {
            // Example: value 8, mean 5, sd 1.5 gives 2. Infinite values or an sd that is zero or
            // NaN give 5.
            return !double.IsInfinity(value) && !double.IsNaN(Factors["sd"]) && Factors["sd"] != 0 ? //value === ±infinity || sigma === NaN || sigma == 0 || !sigma
                (value - Factors["mean"]) / Factors["sd"] : 5;
        }
        #endregion
        
    }



}
