/*
 * Holds the shared mass constants, an isotope enum and extension helpers for ppm tolerances, index
 * lookup and summary statistics. The dictionary helpers compute one statistic per key across a
 * sequence of dictionaries. They take their keys from the first dictionary.
 */
namespace GARSANO.apQuant.Utils.FileTypes
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using GARSANO.Tools.Csv;
    using MathNet.Numerics.Statistics;

    public static class Static
    {
        public const string ScoreColumnGuid = "55BA83C4-6D82-4FD6-B32D-F36262E78CE2";

        public enum Isotope
        {
            M,
            M1,
            M2
        }

        public static double Proton = 1.00727647;
        public static double Neutron = 1.0033548;

        public static IEnumerable<int> FindIndices<T>(this IList<T> source, IEnumerable<T> values)
        {
            // Evaluated lazily, and values missing from the source map to -1 through
            // IList.IndexOf.
            return values.Select(source.IndexOf);
        }

        public static double CalculatePpm(this double source, double ppm)
        {
            // Turns a ppm tolerance into an absolute one: 500 with 10 ppm gives 0.005.
            return source / 1000000.0 * ppm;
        }

        public static double Sd(this List<double> doubleList)
        {
            if (!doubleList.Any()) return 0;
            double avg;
            double result;
            try
            {
                avg = doubleList.Average();
                // This is the sample SD from the sum of squares minus n times the mean squared,
                // over n-1: {2,4} gives (20-18)/1 = 2 and sqrt about 1.414. Max clamps small
                // negatives caused by rounding.
                result = Math.Sqrt(Math.Max(0,
                    (doubleList.Sum(value => value * value) - doubleList.Count * avg * avg) / (doubleList.Count - 1)));
            }
            catch (Exception e)
            {
                // Any exception is written to the console and the result is 0.
                Console.WriteLine(e.Message + e.StackTrace);
                return 0;
            }

            return result;
        }

        public static double Sd(this IEnumerable<double> values)
        {
            return Sd(values.ToList());
        }

        public static double Mad(this List<double> source)
        {
            // An unscaled median absolute deviation: {1,2,9} has median 2, deviations 1,0,7, and
            // result 1.
            var median = source.Median();
            var result = source.Select(q => Math.Abs(q - median)).Median();

            return result;
        }

        public static Dictionary<string, double> CalculateSdForDictionaries(
            this IEnumerable<Dictionary<string, double>> dics)
        {
            // Every dictionary must contain the first one's keys, or the indexer throws, and an
            // empty sequence makes First throw.
            var keys = dics.First().Keys;

            return keys.ToDictionary(key => key,
                key => Sd(dics.Select(q => q[key])));
        }

        public static Dictionary<Column, double> CalculateIqrForDictionaries(
            this IEnumerable<Dictionary<Column, double>> dics)
        {
            var keys = dics.First().Keys;

            return keys.ToDictionary(key => key,
                key =>
                {
                    // Infinite values are dropped before the IQR, but NaN values are kept.
                    var data = dics.Select(q => q[key]).Where(q => !double.IsInfinity(q));
                    return InterquartileRange(data);
                });
        }

        public static Dictionary<Column, Tuple<double, double>> CalculateMedianAndIqrForDictionaries(
            this IEnumerable<Dictionary<Column, double>> dics)
        {
            var keys = dics.First().Keys;

            return keys.ToDictionary(key => key,
                key =>
                {
                    var data = dics.Select(q => q[key]).Where(q => !double.IsInfinity(q));
                    // The filtered sequence is lazy, so it is enumerated separately for the median
                    // and for the IQR.
                    return new Tuple<double, double>(data.Median(), InterquartileRange(data));
                }
            );
        }

        public static double InterquartileRange(this IEnumerable<double> values)
        {
            return MathNet.Numerics.Statistics.Statistics.InterquartileRange(values);
        }
    }
}
