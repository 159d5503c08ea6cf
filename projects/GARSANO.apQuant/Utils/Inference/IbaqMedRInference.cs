/*
 * Splits a protein's total intensity across runs by the median share each run holds of its
 * peptides. Each peptide's intensities are summed over all runs, and each value is turned into
 * that peptide's share per run. The per-run medians of those shares are then rescaled to sum to
 * one. Each run receives its rescaled median times the grand total, divided by topX. The median
 * and sum variants delegate here.
 */
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Statistics;

namespace GARSANO.apQuant.Utils.Inference
{
    public class IbaqMedRInference : IProteinInference
    {
        #region Methods

        public List<double> InferProteinValuesAverage(List<List<double>> values, int topX, out List<List<int>> indizesToUse)
        {
            indizesToUse = new List<List<int>>();
            var returnValue = new List<double>();
            if (values.First().Any())
            {
                indizesToUse = Enumerable.Repeat(Enumerable.Range(0, values.First().Count).ToList(), values.Count()).ToList();
                //1. calc intensity for each feature
                var absolute = new double[values[0].Count];
                for (var actValue = 0; actValue < values[0].Count; actValue++)
                {
                    for (var actRun = 0; actRun < values.Count; actRun++)
                    {
                        absolute[actValue] += values[actRun][actValue];
                    }
                }
                // The grand total over all peptides and runs is what the rescaled medians later
                // divide up.
                var cummulatedIntensity = absolute.Sum();

                //2. calc relation to feature inteniity for each intensity!
                var rel = new double[values[0].Count, values.Count];
                for (var actValue = 0; actValue < values[0].Count; actValue++)
                {
                    for (var actRun = 0; actRun < values.Count; actRun++)
                    {
                        // A peptide whose total over all runs is zero keeps zero shares and is
                        // skipped in the per-run medians.
                        if (absolute[actValue] > 0)
                        {
                            rel[actValue, actRun] = values[actRun][actValue] / absolute[actValue];
                        }
                    }
                }

                //3. calc the medians per run
                var mediansForRuns = new double[values.Count];
                for (var actRun = 0; actRun < values.Count; actRun++)
                {
                    var l = new List<double>();
                    for (var actValue = 0; actValue < values[0].Count; actValue++)
                    {
                        if (absolute[actValue] > 0)
                        {
                            l.Add(rel[actValue, actRun]);
                        }
                    }
                    // A run with no counted peptides keeps a median of 0. Example: shares 0.2, 0.5
                    // and 0.3 give a median of 0.3.
                    if (l.Count > 0)
                    {
                        mediansForRuns[actRun] = l.Median();
                    }
                }
                //4. correct this medians, since they do not represent 100%
                var sum = mediansForRuns.Sum();
                // If every median is zero, the rescaling is skipped, so every run returns zero.
                if (sum > 0)
                {
                    for (var actRun = 0; actRun < values.Count; actRun++)
                    {
                        // Medians of raw shares need not sum to one. Example: 0.3 and 0.6 sum to
                        // 0.9 and become 0.333 and 0.667.
                        mediansForRuns[actRun] = mediansForRuns[actRun] / sum;
                    }
                }

                //5. final norming with calculated factors and by plausability with this three steps we also correct for shared peptides
                for (var actRun = 0; actRun < values.Count; actRun++)
                {
                    // Because the rescaled medians sum to one, the outputs sum to the grand total
                    // divided by topX. Example: 0.333 × 900 / 3 ≈ 100.
                    returnValue.Add(mediansForRuns[actRun] * cummulatedIntensity / topX); //a value close to cummulatedIntensity indicates a high abundance for this protein
                }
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
