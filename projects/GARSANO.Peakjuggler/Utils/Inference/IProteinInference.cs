/*
 * Declares three ways to reduce nested value lists to a list of doubles, by average, median or
 * sum, each bounded by topX and reporting the indices it used through indizesToUse.
 */
using System.Collections.Generic;

namespace GARSANO.Peakjuggler.Utils.Inference
{
    public interface IProteinInference
    {
        List<double> InferProteinValuesAverage(List<List<double>> values, int topX,
            out List<List<int>> indizesToUse);

        List<double> InferProteinValuesMedian(List<List<double>> values, int topX,
            out List<List<int>> indizesToUse);

        List<double> InferProteinValuesSum(List<List<double>> values, int topX,
            out List<List<int>> indizesToUse);
    }
}
