using System.Collections.Generic;
using System.Linq;

namespace GARSANO.Peakjuggler.Utils.Normalizing {

    /// <summary>
    /// Abstract class for the normalization of protein data sets.
    /// </summary>
    public abstract class NormalizingMethod {
        /// <summary>
        /// A dictionary mapping calculated factors onto names.
        /// </summary>
        protected readonly Dictionary<string, double> Factors;

        /// <summary>
        /// A method to calculate all factors needed for the protein normalization.
        /// </summary>
        /// <param name="values">A List of protein values that are to be normalized.</param>
        public abstract void CalculateFactors(List<double> values);

        /// <summary>
        /// Constructor.
        /// </summary>
        protected NormalizingMethod() {
            Factors =  new Dictionary<string, double>();
        }

        /// <summary>
        /// A method to normalize a given protein value using the calculated factors.
        /// </summary>
        /// <param name="value">A protein value.</param>
        /// <returns>The normalized value.</returns>
        public abstract double Normalize(double value);

        /// <summary>
        /// A method to receive all factors needed for the normalization.
        /// </summary>
        /// <returns>A string containing all factors used for normalization.
        /// Is not needed to construct a working dictionary.</returns>
        public string GetFactors() {
            // Lists the factors as "name: value" pairs joined by ";", e.g. "mean: 3;sd: 1.5";
            // values use the current culture.
            return string.Join(";", Factors.Select(q => $@"{q.Key}: {q.Value}"));
        }

    }
}
