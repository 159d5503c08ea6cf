using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics;
using MathNet.Numerics.LinearRegression;
using MathNet.Numerics.Statistics;

namespace GARSANO.apQuant.Utils.Inference
{
    /// <summary>
    /// Every method fits log10 run factors from pairwise median peptide ratios and scales them so
    /// they add up to the total intensity.
    /// </summary>
    public class NibaqInference : IProteinInference
    {
        #region Methods

        public List<double> InferProteinValuesAverage(List<List<double>> values, int topX, out List<List<int>> indizesToUse)
        {
            var result = new List<double>();
            indizesToUse = new List<List<int>>();
            try
            {
                if (values.First().Any())
                {
                    indizesToUse = Enumerable.Repeat(Enumerable.Range(0, values.First().Count).ToList(), values.Count()).ToList();


                    // Zero intensities become NaN so they count as missing in the filters and
                    // medians below.
                    var adjmat = values.Select(column => column.Select(value => Math.Abs(value) < double.Epsilon ? double.NaN : value).ToList()).ToList();

                    for (int i = 0; i < values.Count; i++)
                    {
                        // The run index is stored at position 0 so each run can be traced after
                        // runs are dropped and reordered.
                        adjmat[i].Insert(0, i);
                    }

                    // get rid of columns that do not contain real ratios
                    for (int row = adjmat.First().Count - 1; row >= 0; row--)
                    {
                        var real_ratios = adjmat.Count(column => !double.IsNaN(column[row]));
                        if (real_ratios <= 1)
                        {
                            for (int i = adjmat.Count - 1; i >= 0; i--)
                            {
                                adjmat[i].RemoveAt(row);
                            }
                        }
                    }

                    // get rid of columns nan (the run index at position 0 is left out of the check)
                    adjmat = adjmat.Where(column => !column.Skip(1).All(elem => double.IsNaN(elem))).ToList();

                    // sorting columns
                    adjmat = adjmat.OrderBy(x => x.Count(elem => double.IsNaN(elem))).Reverse().ToList();
                    // Nothing is fitted unless at least one peptide row remains besides the run
                    // index; otherwise every run gets 0.
                    if (adjmat.Any() && adjmat.First().Count > 1)
                    {
                        // transfer expId values to own vector and delete them from columns
                        var expId_series = new List<double>();
                        for (int column = 0; column < adjmat.Count; column++)
                        {
                            expId_series.Add(adjmat[column][0]);
                            adjmat[column].RemoveAt(0);
                        }

                        // Pairwise Ratios an equation for each pair!
                        var row_count_equations = (int)Combinatorics.Combinations(adjmat.Count, 2);
                        var equation_row = new double[row_count_equations][];
                        var ys = new double[row_count_equations];


                        var act_index_equation = 0;
                        for (int actColumn = 0; actColumn < adjmat.Count; actColumn++)
                        {
                            for (int actColumn2 = 0; actColumn2 < adjmat.Count; actColumn2++)
                            {

                                // Only pairs with actColumn before actColumn2 are used, which
                                // fills exactly the preallocated number of equations.
                                if (actColumn < actColumn2) // each pair is used only once
                                {
                                    var column_left = adjmat[actColumn];
                                    var column_right = adjmat[actColumn2];

                                    var relation_vector = new List<double>();
                                    for (int row = 0; row < column_left.Count; row++)
                                    {
                                        // only take ratioa where at least one of the two peptides have a real ratio!
                                        if (!double.IsNaN(column_left[row]) || !double.IsNaN(column_right[row]))
                                        {
                                            //division by Zero!
                                            if (System.Math.Abs(column_left[row]) > double.Epsilon)
                                            {
                                                relation_vector.Add(column_left[row] / column_right[row]);
                                            }
                                            else
                                            {
                                                relation_vector.Add(double.NaN);
                                            }
                                        }
                                    }

                                    var Y = System.Math.Log10(relation_vector.Where(value => !double.IsNaN(value)).Median());
                                    // A pair with no valid ratio gets log ratio 0, treating the
                                    // two runs as equal.
                                    ys[act_index_equation] = double.IsNaN(Y) ? 0 : Y;

                                    #region create X for regression
                                    // we add +1 to all coeffs in the column actColumn (the column where the reference value is located)
                                    // we add -1 to the column with the value that is compared.
                                    var row_vector = new double[adjmat.Count];
                                    for (var i = 0; i < adjmat.Count; i++)
                                    {
                                        row_vector[i] = i == actColumn ? 1 : (i == actColumn2 ? -1 : 0);
                                    }

                                    equation_row[act_index_equation] = row_vector;
                                    #endregion
                                    act_index_equation++;
                                }
                            }
                        }

                        #region Regression
                        // The design matrix has no intercept column, so there is one coefficient
                        // per kept run.
                        // The equations fix only differences between runs (rank one less than the number of runs), so the
                        // minimum-norm least-squares solution is taken; the scaling below makes it unique.
                        var regressionResult = (MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfRowArrays(equation_row).PseudoInverse()
                            * MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(ys)).ToArray();

                        // coefficients are scaled relative to the last one
                        for (var i = 0; i < regressionResult.Length - 1; i++)
                        {
                            // Only differences are fixed by the equations; scaling to the last
                            // column makes it the reference, e.g. coefficients 0.3 and 0 give
                            // factors 2 and 1.
                            regressionResult[i] = Math.Pow(10, regressionResult[i] - regressionResult[regressionResult.Length - 1]);
                        }
                        regressionResult[regressionResult.Length - 1] = 1;  //sets factor of reference-value to 1

                        var summedIntes = values.Sum(column => column.Sum(value => !double.IsNaN(value) ? value : 0));
                        var final_vector = new double[values.Count];

                        //Solutions are ordered by expId numbering, which might be not continous through scanning for results and logging (e.g. the first file had no PSMs in some loggers)
                        //Results were too small since sum of products was smaller than sum of input values --> that obtained results will be weighted!
                        for (var i = 0; i < expId_series.Count; i++)
                        {
                            // Results go back to each run's original position via the stored run
                            // index; dropped runs keep 0. Factors are scaled so the outputs add up
                            // to summedIntes.
                            final_vector[(int)Math.Round(expId_series[i])] = regressionResult[i] * (summedIntes / regressionResult.Sum());
                        }
                        result.AddRange(final_vector);
                        #endregion
                    }
                    else
                    {
                        result.AddRange(values.Select(value => 0.0));
                    }
                }
            }
            catch (Exception e)
            {
                // Zeros are added to result before rethrowing, but the caller never receives this
                // list because the exception propagates.
                result.AddRange(values.Select(value => 0.0));
                throw e;
            }
            return result;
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
