/*
 * Reduces each inner list of values to one number. Only positive entries are kept, sorted
 * descending, cut to the topX largest and then averaged, medianed or summed, with 0 for a list
 * that has no positive entry. indizesToUse receives, for each inner list, the result of
 * FindIndices on the values chosen from it. The three methods differ in the reducer, and only the
 * average variant catches exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARSANO.apQuant.Utils.FileTypes;
using MathNet.Numerics.Statistics;

namespace GARSANO.apQuant.Utils.Inference
{
    public class Top3ColsumInference : IProteinInference
    {
        public List<double> InferProteinValuesAverage(List<List<double>> values, int topX, out List<List<int>> indizesToUse)
        {
            var tmp = new List<double>();
            indizesToUse = new List<List<int>>();
            try
            {
                // Only the first inner list is checked: if it is empty the result is empty even
                // when other lists hold values, and an empty outer list makes First throw.
                if (!values.First().Any())
                {
                    tmp = new List<double>();
                }
                else if (values.First().Count > topX)
                {
                    // Example with topX 3: the list 5, 0, 9, 3, 7 keeps 9, 7 and 5, giving an
                    // average of 7, a median of 7 and a sum of 21.
                    var topXCols = values.Select(q => q.Where(w => w > 0).OrderByDescending(w => w).Take(topX)).ToList();
                    // The filter above already dropped non-positive entries, so this test catches
                    // an empty list, which would make Average throw, and yields 0 instead.
                    tmp = topXCols.Select(q => !q.Any(w => w > 0) ? 0 : q.Average()).ToList();
                    indizesToUse.AddRange(values.Select((t, i) => t.FindIndices(topXCols[i]).ToList()));
                }
                else
                {
                    var topXCols = values.Select(q => q.Where(w => w > 0).OrderByDescending(w => w)).ToList();
                    tmp = topXCols.Select(q => !q.Any(w => w > 0) ? 0 : q.Average()).ToList();
                    indizesToUse.AddRange(values.Select((t, i) => t.FindIndices(topXCols[i]).ToList()));
                }
            }
            catch (Exception e)
            {
                // Exceptions are only printed, so the result and indizesToUse can come back empty
                // or partly filled; an empty outer list, for instance, returns an empty result.
                Console.WriteLine(e.Message);
            }
            return tmp;
        }

        /// <summary>
        /// Unlike the average variant, exceptions here reach the caller, including First on an
        /// empty outer list.
        /// </summary>
        public List<double> InferProteinValuesMedian(List<List<double>> values, int topX, out List<List<int>> indizesToUse)
        {
            indizesToUse = new List<List<int>>();
            List<double> tmp;
            if (!values.First().Any())
            {
                tmp = new List<double>();
            }
            else if (values.First().Count > topX)
            {
                var topXCols = values.Select(q => q.Where(w => w > 0).OrderByDescending(w => w).Take(topX)).ToList();
                // With an even count the median lies between the two middle values, so kept values
                // 9 and 7 give 8.
                tmp = topXCols.Select(q => !q.Any(w => w > 0) ? 0 : q.Median()).ToList();
                indizesToUse.AddRange(values.Select((t, i) => t.FindIndices(topXCols[i]).ToList()));
            }
            else
            {
                var topXCols = values.Select(q => q.Where(w => w > 0).OrderByDescending(w => w)).ToList();
                tmp = topXCols.Select(q => !q.Any(w => w > 0) ? 0 : q.Median()).ToList();
                indizesToUse.AddRange(values.Select((t, i) => t.FindIndices(topXCols[i]).ToList()));
            }

            return tmp;
        }

        public List<double> InferProteinValuesSum(List<List<double>> values, int topX, out List<List<int>> indizesToUse)
        {
            indizesToUse = new List<List<int>>();
            List<double> tmp;
            if (!values.First().Any())
            {
                tmp = new List<double>();
            }
            else if (values.First().Count > topX)
            {
                var topXCols = values.Select(q => q.Where(w => w > 0).OrderByDescending(w => w).Take(topX)).ToList();
                tmp = topXCols.Select(q => !q.Any(w => w > 0) ? 0 : q.Sum()).ToList();
                indizesToUse.AddRange(values.Select((t, i) => t.FindIndices(topXCols[i]).ToList()));
            }
            else
            {
                var topXCols = values.Select(q => q.Where(w => w > 0).OrderByDescending(w => w)).ToList();
                tmp = topXCols.Select(q => !q.Any(w => w > 0) ? 0 : q.Sum()).ToList();
                indizesToUse.AddRange(values.Select((t, i) => t.FindIndices(topXCols[i]).ToList()));
            }

            return tmp;
        }
    }
}
