/*
 * Estimates each run's share of a protein's intensity from pairwise log ratios solved by robust
 * least squares. For each pair of runs, the median of peptide-wise ratios becomes one equation,
 * log10(ratio) = w1 − w2. When no peptide is nonzero in both runs, the ratio of run sums is used
 * instead. The fitted weights are raised back to linear factors and normalized to sum to one. They
 * are then applied to the grand total divided by topX, and runs holding only zeros get weight 0.
 * The median and sum variants delegate here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Accord.Math;
using Accord.Statistics;
using Accord.Statistics.Models.Regression.Linear;

namespace GARSANO.apQuant.Utils.Inference
{
    public class IbaqRobustInference : IProteinInference
    {
        #region Methods

        public List<double> InferProteinValuesAverage(List<List<double>> values, int topX, out List<List<int>> indizesToUse)
        {
            indizesToUse = new List<List<int>>();
            var returnValue = new List<double>();
            if (values.First().Any())
            {
                indizesToUse = Enumerable.Repeat(Enumerable.Range(0, values.First().Count).ToList(), values.Count()).ToList();
                var runIdxBase = values.Count;
                var peptideIdxBase = values[0].Count;
                var logRatios = new List<double[]>();
                var ys = new List<double>();
                for (int runIdx1 = 0; runIdx1 < runIdxBase - 1; runIdx1++)
                {
                    for (int runIdx2 = runIdx1 + 1; runIdx2 < runIdxBase; runIdx2++)
                    {
                        var values_here = new List<double>();
                        for (int peptideIdx = 0; peptideIdx < peptideIdxBase; peptideIdx++)
                        {
                            // Only peptides nonzero in both runs give a ratio, so no division by
                            // zero happens here.
                            if (values[runIdx1][peptideIdx] != 0 && values[runIdx2][peptideIdx] != 0)
                            {
                                values_here.Add(values[runIdx1][peptideIdx] / values[runIdx2][peptideIdx]);
                            }
                        }

                        // if no nonzero values found, use sum of all instead
                        if (!values_here.Any())
                        {
                            Double sum1 = 0, sum2 = 0;
                            for (int peptideIdx = 0; peptideIdx < peptideIdxBase; peptideIdx++)
                            {
                                sum1 += values[runIdx1][peptideIdx];
                                sum2 += values[runIdx2][peptideIdx];
                            }
                            // If either run sums to zero, the pair yields no equation at all.
                            if (sum1 > 0 && sum2 > 0)
                            {
                                values_here.Add(sum1 / sum2);
                            }
                        }

                        if (values_here.Any())
                        {
                            // The design row has +1 at runIdx1 and −1 at runIdx2, so the
                            // difference of the fitted coefficients approximates the log10 ratio.
                            // Example: runs 0 and 2 of three give [1, 0, -1].
                            var X_here = new double[runIdxBase];
                            X_here[runIdx1] = 1;
                            X_here[runIdx2] = -1;

                            logRatios.Add(X_here);
                            // Example: ratios 2, 4 and 8 have median 4, giving y = log10 4 ≈
                            // 0.602.
                            ys.Add(Math.Log10(Measures.Median(values_here.ToArray(), false, QuantileMethod.R6, false)));
                        }
                    }
                }

                // make sure at least one peptide is non-zero across all runs
                var colHasValues = values.Select(a => a.Any(b => b != 0)).ToArray();
                // Columns of runs with no nonzero value are removed from every design row. This
                // leaves one coefficient per kept run, in run order.
                logRatios = logRatios.Select(a => a.Where((v, i) => colHasValues[i]).ToArray()).ToList();

                // if there is nothing to calculate, return sums per experiment
                if (logRatios.Count == 0 || colHasValues.Count(v => v) == 0)
                {
                    // The fallback matches the plain sum per run divided by topX.
                    return values.Select(v => v.Sum() / topX).ToList();
                }

                // There is no intercept; a shared offset in the weights cancels after 10^w is
                // normalized by its sum.
                var ols = new OrdinaryLeastSquares() { UseIntercept = false, IsRobust = true };
                var reg = ols.Learn(logRatios.ToArray(), ys.ToArray());

                // copy over weights to all experiments, setting to 0 for experimenets with no values (had to be removed for regression)
                var weightIdx = 0;
                var weights = new double[runIdxBase];
                for (int logRatiosIdx = 0; logRatiosIdx < runIdxBase; logRatiosIdx++)
                {
                    // weightIdx advances only for kept runs, matching the reduced column order.
                    // Example: colHasValues [true, false, true] maps coefficients 0 and 1 to runs
                    // 0 and 2.
                    weights[logRatiosIdx] = colHasValues[logRatiosIdx] ? Math.Pow(10, reg.Weights[weightIdx++]) : 0;
                }

                var weightSum = weights.Sum();

                // set intensity sum for protein
                var proteinIntensitySum = values.Sum(a => a.Sum());

                // finally, set value for each experiment
                for (var runIdx = 0; runIdx < runIdxBase; runIdx++)
                {
                    // Example: weights 2 and 1, total 900 and topX 3 give 200 and 100.
                    returnValue.Add(weights[runIdx] / weightSum * proteinIntensitySum / topX);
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
