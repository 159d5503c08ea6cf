/*
 * Picks the same columns for every row. Columns are ranked by their sum over all rows, the topX
 * highest are kept, and each row's positive values in those columns are passed to the average,
 * median or sum reducer.
 */
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Statistics;

namespace GARSANO.apQuant.Utils.Inference
{
    public class Top3RowsumInference : IProteinInference
    {
        private List<double> InferProteinValues(List<List<double>> values, int topX, out List<List<int>> indizesToUse,
            System.Func<IEnumerable<double>, double> reducer)
        {
            var nRows = values.Count;
            // The column count comes from the first row, so every row needs at least that many
            // entries or indexing throws; an empty outer list makes First throw.
            var nCols = values.First().Count;
            var ret = Enumerable.Repeat(0.0, nRows).ToList();
            var ds = new List<System.Tuple<int, double>>();
            for (var i = 0; i < nCols; ++i)
            {
                // Column sums include zero and negative entries, unlike the per-row filter below.
                ds.Add(new System.Tuple<int, double>(i, values.Sum(q => q[i])));
            }
            // Example with topX 2: column sums 10, 30, 20, 5 keep columns 1 and 2, in that order,
            // and ties keep the lower index first because OrderByDescending is stable.
            var sortedIndices = (nCols > topX
                ? ds.OrderByDescending(q => q.Item2).Take(topX).Select(q => q.Item1)
                : ds.Select(q => q.Item1)).ToList();

            for (var i = 0; i < nRows; ++i)
            {
                // Within the chosen columns only positive entries reach the reducer; a row with
                // none gives 0 (as in Top3ColsumInference).
                ret[i] = reducer(sortedIndices.Where(j => values[i][j] > 0).Select(j => values[i][j]).DefaultIfEmpty());
            }

            // Every row receives the same list instance, so changing the index list of one row
            // changes it for all of them.
            indizesToUse = Enumerable.Repeat(sortedIndices, nRows).ToList();
            return ret;
        }

        
        /// <summary>
        /// The three public methods differ only in the reducer passed to InferProteinValues.
        /// </summary>
        public List<double> InferProteinValuesAverage(List<List<double>> values, int topX, out List<List<int>> indizesToUse)
        {
            return InferProteinValues(values, topX, out indizesToUse, x => x.Average());
        }
        public List<double> InferProteinValuesMedian(List<List<double>> values, int topX, out List<List<int>> indizesToUse)
        {
            return InferProteinValues(values, topX, out indizesToUse, x => x.Median());
        }
        public List<double> InferProteinValuesSum(List<List<double>> values, int topX, out List<List<int>> indizesToUse)
        {
            return InferProteinValues(values, topX, out indizesToUse, x => x.Sum());
        }
    }
}
