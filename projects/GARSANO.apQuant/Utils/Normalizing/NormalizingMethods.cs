/*
 * Stateless helpers that standardize a whole id-to-value map at once. They compute statistics over
 * finite values only and return a new dictionary with the same keys.
 */
using System.Collections.Generic;
using System.Linq;
using GARSANO.apQuant.Utils.FileTypes;
using MathNet.Numerics.Statistics;

namespace GARSANO.apQuant.Utils.Normalizing
{
    public static class NormalizingMethods
    {
        public static Dictionary<int, double> MeanSdNormalization(Dictionary<int, double> dict)
        {
            var mean = dict.Values.Where(q => !double.IsInfinity(q)).Mean();
            var sd = dict.Values.Where(q => !double.IsInfinity(q)).Sd();

            // Infinite values become 5, and so does every value when sd is NaN or 0. Example: mean
            // 4, sd 2 and value 8 give 2.
            return dict.ToDictionary(pair => pair.Key, pair => (double.IsInfinity(pair.Value) || double.IsNaN(sd) || sd == 0) ? 5 : (pair.Value - mean) / sd);
        }


        public static Dictionary<int, double> ZeroSdNormalization(Dictionary<int, double> dict)
        {
            var sd = dict.Values.Where(q => !double.IsInfinity(q)).Sd();

            return dict.ToDictionary(q => q.Key, q => (double.IsInfinity(q.Value) || double.IsNaN(sd) || sd == 0 ? 5 : q.Value / sd));
        }
    }
}
