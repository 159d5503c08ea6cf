/*
 * Reduces each inner list of values to one protein value by summing it and dividing by topX. The
 * median and sum entry points delegate here, so all three return the same numbers. If the first
 * inner list is empty, both results stay empty. Otherwise every row is reported as using all
 * indices of the first list.
 */
using System.Collections.Generic;
using System.Linq;

namespace GARSANO.Peakjuggler.Utils.Inference {

    public class IbaqInference : IProteinInference {
        public List<double> InferProteinValuesAverage(List<List<double>> values, int topX,
            out List<List<int>> indizesToUse) {
            indizesToUse = new List<List<int>>();

            var p = new List<double>();

            if (values.First().Any()) {
                indizesToUse =
                    Enumerable.Repeat(Enumerable.Range(0, values.First().Count).ToList(), values.Count).ToList();
                // For example, [2, 4, 6] with topX 2 gives 12 / 2 = 6. A topX of 0 yields infinity
                // or NaN.
                p = values.Select(q => q.Sum()/topX).ToList();
            }
            return p;
        }

        public List<double> InferProteinValuesMedian(List<List<double>> values, int topX,
            out List<List<int>> indizesToUse) {
            return InferProteinValuesAverage(values,topX,out indizesToUse);
        }

        public List<double> InferProteinValuesSum(List<List<double>> values, int topX,
            out List<List<int>> indizesToUse) {
            return InferProteinValuesAverage(values, topX, out indizesToUse);
        }
    }

}
