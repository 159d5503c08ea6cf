/*
 * Balances classes by duplicating randomly chosen rows of each smaller class until every class is
 * as large as the largest one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Random over sampler
/// </summary>
namespace GARSANO.apQuant.FeatureScorer
{
    public class RandomOversampler
    {
        /// <summary>
        /// The output holds each class's original rows followed by its extra draws, with classes in
        /// order of first label appearance. For example, 10 targets and 4 decoys yield 20 rows, 6
        /// of them repeated decoys. Rows are appended by reference, so the duplicates share their
        /// feature arrays with x.
        /// </summary>
        public (double[][], int[]) FitResample(double[][] x, int[] y, Random random = null)
        {
            random = random != null ? random : new Random();

            var xOut = new List<double[]>();
            var yOut = new List<int>();

            var classes = x.Zip(y, (a, b) => (values: a, label: b)).GroupBy(e => e.label).ToArray();

            var classMax = classes.Max(v => v.Count());

            foreach (var values in classes)
            {
                foreach (var v in values)
                {
                    xOut.Add(v.values);
                    yOut.Add(v.label);
                }

                if (values.Count() < classMax)
                {
                    var arr = values.ToArray();
                    var samples = classMax - arr.Count();

                    foreach (var v in ResampleWithReplacement(arr, samples, random))
                    {
                        xOut.Add(v.Item1);
                        yOut.Add(v.Item2);
                    }
                }
            }

            return (xOut.ToArray(), yOut.ToArray());
        }

        /// <summary>
        /// Draws count items uniformly with replacement, so the same row can repeat.
        /// </summary>
        private IEnumerable<T> ResampleWithReplacement<T>(T[] values, int count, Random random = null)
        {
            random = random != null ? random : new Random();

            for (var i = 0; i < count; i++)
            {
                yield return values[random.Next(values.Length)];
            }
        }
    }
}
