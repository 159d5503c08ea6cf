/*
 * Contract for reducing each inner list of values to one number by average, median or sum, bounded
 * by topX. Each method also returns index lists through indizesToUse.
 */
namespace GARSANO.apQuant.Utils.Inference
{
    using System.Collections.Generic;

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
