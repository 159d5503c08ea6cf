// Replacement of the Accord.NET library (not served here): Accord.Statistics.Models.Regression.Linear members
// the built code calls (OrdinaryLeastSquares.Learn → MultipleLinearRegression), handed on to MathNet.Numerics.
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace Accord.Statistics.Models.Regression.Linear
{
    /// <summary>y = Σ Weights[i]·x[i] + intercept.</summary>
    public class MultipleLinearRegression
    {
        public double[] Weights { get; set; }
    }

    /// <summary>Least-squares fit of a MultipleLinearRegression, with intercept unless UseIntercept is false. IsRobust solves by singular value
    /// decomposition (the minimum-norm solution, also for a rank-deficient design); otherwise by QR.</summary>
    public class OrdinaryLeastSquares
    {
        public bool IsRobust { get; set; }
        public bool UseIntercept { get; set; } = true;

        public MultipleLinearRegression Learn(double[][] x, double[] y)
        {
            var columns = x[0].Length + (UseIntercept ? 1 : 0);
            var a = Matrix<double>.Build.Dense(x.Length, columns, (r, c) => c < x[r].Length ? x[r][c] : 1.0);
            var b = Vector<double>.Build.DenseOfArray(y);
            var solution = IsRobust ? a.PseudoInverse() * b : a.QR().Solve(b);
            return new MultipleLinearRegression { Weights = solution.Take(x[0].Length).ToArray() };
        }
    }
}
