/*
 * Turns per-run peptide intensities into one protein value per run by summing each run's
 * intensities and dividing by topX. The median and sum variants delegate to the same calculation.
 * Every run is given the full list of peptide indices as used.
 */
using System.Collections.Generic;
using System.Linq;

namespace GARSANO.apQuant.Utils.Inference
{
    public class IbaqInference : IProteinInference
    {
        #region Methods

        public List<double> InferProteinValuesAverage(List<List<double>> values, int topX, out List<List<int>> indizesToUse)
        {
            indizesToUse = new List<List<int>>();
            var returnValue = new List<double>();
            // values is indexed by run and then by peptide, so First is the first run; an empty
            // outer list makes First throw.
            if (values.First().Any())
            {
                indizesToUse = Enumerable.Repeat(Enumerable.Range(0, values.First().Count).ToList(), values.Count()).ToList();
                // topX is an int divided into a double sum, so a topX of zero yields infinity or
                // NaN rather than an exception.
                returnValue = values.Select(q => q.Sum() / topX).ToList();
            }
            return returnValue;
        }

        public List<double> InferProteinValuesMedian(List<List<double>> values, int topX, out List<List<int>> indizesToUse)
        {
            return InferProteinValuesAverage(values, topX, out indizesToUse);
        }

        public List<double> InferProteinValuesSum(List<List<double>> values, int topX, out List<List<int>> indizesToUse)
        {
            return InferProteinValuesAverage(values, topX, out indizesToUse);
        }

        #endregion Methods
    }
}
