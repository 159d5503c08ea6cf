/*
 * Fits a line by Huber robust regression. It starts with an ordinary least-squares fit, then runs
 * up to 20 rounds that rescale the residuals, down-weight large ones and refit through Weighted.
 * It stops once the residuals change by at most 1e-4 relative.
 */
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;
using System;

namespace GARSANO.apQuant.Utils
{
    public static class RLM
    {
        /// <summary>
        /// Shared standard normal; its 0.75 quantile, about 0.6745, scales mad.
        /// </summary>
        private static Normal normal = new Normal(0, 1);

        /// <summary>
        /// Perform robust linearl regression.
        /// </summary>
        /// <param name="y">X-Values</param>
        /// <param name="x">Y-Values</param>
        /// <returns>A double array. Index 0: Intercept, Index1: Gradient.</returns>
        public static double[] rlm(double[] y, double[] x)
        {
            var X = new double[y.Length][];

            var weigths = new double[y.Length];

            // Setup X matrix
            for (var i = 0; i < y.Length; i++)
            {
                if (X[i] == null)
                {
                    // Rows are [1, y[i]], so the first argument is the predictor and the second
                    // the response; all weights start at 1.
                    X[i] = new double[2] { 1.0, y[i] };
                }
                else
                {
                    X[i][0] = 1.0;
                    X[i][1] = y[i];
                }

                weigths[i] = 1;
            }

            var lsfit = Weighted(X, x, weigths);

            var resid = getResiduals(y, x, lsfit[0], lsfit[1]);

            var k2 = 2 * normal.CumulativeDistribution(1.345) - 1;

            var k3 = normal.Density(1.345);

            var scale = mad((double[])resid.Clone());

            // maxiter
            for (var i = 0; i < 20; ++i)
            {
                var lastResid = resid;
                var absfun = (double[])resid.Clone();

                // Calculate absolute values
                for (var ind = 0; ind < absfun.Length; ind++)
                {
                    if (absfun[ind] < 0) absfun[ind] *= -1;
                }


                // Calculate Median
                scale = ArrayStatistics.MedianInplace(absfun) / 0.6745;

                // A zero scale means more than half the residuals are zero; the loop then stops
                // with the current fit.
                if (scale == 0)
                {
                    break;
                }


                // Wnew
                for (var ind = 0; ind < resid.Length; ind++)
                {
                    // Huber weight min(1, 1.345 / |r / scale|): r of 3 at scale 2.224 gives about
                    // 0.997. A zero residual gives infinity, which is capped at 1.
                    weigths[ind] = Math.Min(1, 1.345 / Math.Abs((resid[ind] / scale)));
                }


                lsfit = Weighted(X, x, weigths);
                resid = getResiduals(y, x, lsfit[0], lsfit[1]);

                var conv = 0.0;
                var vsum = 0.0;

                for (var j = 0; j < resid.Length; j++)
                {
                    conv += (lastResid[j] - resid[j]) * (lastResid[j] - resid[j]);
                    vsum += lastResid[j] * lastResid[j];
                }

                // Relative change in the residuals; the 1e-20 floor avoids dividing by zero.
                conv = Math.Sqrt(conv / Math.Max(1e-20, vsum));

                if (conv <= 1e-4) break;
            }

            return lsfit;
        }


        /// <summary>
        /// Lengths come from y, so x must be at least as long.
        /// </summary>
        public static double[] getResiduals(double[] x, double[] y, double intercept, double gradient)
        {
            var residuals = new double[y.Length];

            for (var i = 0; i < y.Length; i++)
            {
                residuals[i] = y[i] - (intercept + x[i] * gradient);
            }

            return residuals;
        }


        public static double mad(double[] values)
        {
            // absfun aliases values, so the caller's array becomes absolute values; rlm passes a
            // clone to keep its residuals signed.
            var absfun = values;

            for (var i = 0; i < values.Length; i++)
            {
                //Calculate absolute values
                if (absfun[i] < 0) absfun[i] *= -1;
            }


            // Median absolute value divided by about 0.6745, a spread measured around zero rather
            // than around the median.
            return 1 / normal.InverseCumulativeDistribution(0.75) * ArrayStatistics.MedianInplace((double[])absfun.Clone());
        }

        public static double[] Weighted(double[][] x, double[] y, double[] w)
        {
            var X = DenseMatrix.Create(x.Length, x[0].Length, (xx, yy) => x[xx][yy]);
            var Y = new DenseVector(y);
            var W = DenseMatrix.Create(w.Length, w.Length, (xx, yy) => xx == yy ? w[xx] : 0);


            // Solves (XᵀWX) b = XᵀWy by Cholesky, which needs XᵀWX to be positive definite, e.g.
            // two distinct predictor values with nonzero weight.
            return X.TransposeThisAndMultiply(W * X).Cholesky().Solve(X.TransposeThisAndMultiply(W * Y)).ToArray();
        }
    }
}
