/*
 * Shared numeric helpers for the peak code: ppm widths, index lookup, sample standard deviation,
 * median absolute deviation, and per-key SD, median and interquartile range over lists of
 * dictionaries, the range being computed by the R engine.
 */
using GARSANO.Tools.Csv;
using MathNet.Numerics.Statistics;
using RDotNet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARSANO.Peakjuggler.Utils.FileTypes
{
    public static class Static
    {
        public enum Isotope { M, M1, M2 };
        public const string ScoreColumnGuid = "55BA83C4-6D82-4FD6-B32D-F36262E78CE2";

        public static double Proton = 1.00727647;
        public static double Neutron = 1.0033548;

        public static IEnumerable<int> FindIndices<T>(this IList<T> source, IEnumerable<T> values)
        {
            // Each value maps to its first position in source, or -1 when absent.
            return values.Select(source.IndexOf);
        }

        public static double CalculatePpm(this double source, double ppm)
        {
            // Converts a ppm tolerance to an absolute width around source: 500.0 at 10 ppm gives
            // 0.005.
            return source / 1000000 * ppm;
        }
        /// <summary>
        /// Calculates the Sd2008, Normal Distribution unbiased Standard Deviation.
        /// </summary>
        /// <param name="doubleList">The double collection.</param>
        /// <returns></returns>
        public static double Sd(this List<double> doubleList)
        {
            var ret = 0.0;
            if (doubleList.Any())
            {
                try
                {
                    double avg = doubleList.Average();
                    double sum = doubleList.Sum(value => value * value);
                    // N-1
                    ret = Math.Sqrt((sum - doubleList.Count * avg * avg) / (doubleList.Count - 1));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message + ex.StackTrace);
                }
            }
            return ret;
        }

        public static double Sd(this IEnumerable<double> values)
        {
            return Sd(values.ToList());
        }

        public static double Mad(this List<double> source)
        {
            double median = source.Median();
            // Median of the absolute deviations from the median: for 1, 2, 10 the median is 2, the
            // deviations are 1, 0, 8, and the result is 1.
            return source.Select(q => Math.Abs(q - median)).Median();
        }

        /// <summary>
        /// Calculates SD of every key value in a list of dictionaries.
        /// </summary>
        /// <param name="dics">The dictionaries.</param>
        /// <returns></returns>
        public static Dictionary<string, double> CalculateSdForDictionaries(this IEnumerable<Dictionary<string, double>> dics)
        {
            // Keys come from the first dictionary, so an empty sequence throws, and every other
            // dictionary must hold each of those keys or the indexer throws.
            var keys = dics.First().Keys;
            return keys.ToDictionary(key => key, key => Sd(dics.Select(q => q[key])));
        }

        public static Dictionary<Column, double> CalculateIqrForDictionaries(
            this IEnumerable<Dictionary<Column, double>> dics)
        {
            Dictionary<Column, double>.KeyCollection keys = dics.First().Keys;
            return keys.ToDictionary(key => key,
                key => dics.Select(q => q[key]).Where(q => !double.IsInfinity(q)).InterquartileRangeR());
        }

        public static Dictionary<Column, Tuple<double, double>> CalculateMedianAndIqrForDictionaries(
            this IEnumerable<Dictionary<Column, double>> dics)
        {
            Dictionary<Column, double>.KeyCollection keys = dics.First().Keys;
            return keys.ToDictionary(key => key,
                key => new Tuple<double, double>(dics.Select(q => q[key]).Where(q => !double.IsInfinity(q)).Median(),
                    dics.Select(q => q[key]).Where(q => !double.IsInfinity(q)).InterquartileRangeR()));
        }

        public static double InterquartileRangeR(this IEnumerable<double> values)
        {
            // Binds the values to the symbol x in the one shared R engine, overwriting it on each
            // call, and returns R's IQR of that vector.
            REngine.SetEnvironmentVariables();
            REngine engine = REngine.GetInstance();
            NumericVector numericVector = engine.CreateNumericVector(values);
            engine.SetSymbol("x", numericVector);
            return engine.Evaluate("IQR(x)").AsNumeric().First();
        }
    }
}
