using System.Collections.Generic;
using System.Linq;
using GARSANO.Peakjuggler.Utils.FileTypes;
using MathNet.Numerics.Statistics;

namespace GARSANO.Peakjuggler.Utils.Normalizing {
    /// <summary>
    /// Class containing two methods for normalization of protein quantities.
    /// All describe the way to calculate normalizing factors.
    /// </summary>
    public static class NormalizingMethods {

        /// <summary>
        /// Subtracts mean from every value in the dictionary and divides the result through sd.
        /// </summary>
        /// <param name="dict">A dictionary which needs to be normalized.</param>
        /// <returns>The normalized dictionary.</returns>
        public static Dictionary<int, double> MeanSdNormalization(Dictionary<int, double> dict) {
            // Mean and sd leave out infinities, while every key, infinite ones included, still
            // appears in the result.
            var mean = Statistics.Mean(dict.Values.Where(q => !double.IsInfinity(q)));
            var sd= Static.Sd(dict.Values.Where(q => !double.IsInfinity(q)));

            // Stateless counterpart of the class with the same name: a new dictionary with the
            // same keys, e.g. 7 with mean 5 and sd 2 gives 1.
            return dict.ToDictionary(
                pair => pair.Key,
                pair => double.IsInfinity(pair.Value) || double.IsNaN(sd) || sd == 0 ? 5 : (pair.Value - mean) / sd); //value === ±infinity || sigma === NaN || sigma == 0 || !sigma
        }

        /// <summary>
        /// Divides every value in the dictionary through sd.
        /// </summary>
        /// <param name="dict">A dictionary which needs to be normalized.</param>
        /// <returns>The normalized dictionary.</returns>
        public static Dictionary<int, double> ZeroSdNormalization(Dictionary<int, double> dict) {

            // No centering, only scaling; an infinite entry or an sd that is zero or NaN maps to
            // 5.
            var sd = Static.Sd(dict.Values.Where(q => !double.IsInfinity(q)));

            return dict.ToDictionary(
                q => q.Key,
                q => double.IsInfinity(q.Value) || double.IsNaN(sd) || sd == 0 ? 5 : q.Value / sd); //value === ±infinity || sigma === NaN || sigma == 0 || !sigma
        }
    }
}
