// Replacement of the Accord.NET library (not served here): Accord.Statistics.Analysis.ConfusionMatrix, the
// two-class confusion matrix with the measures the built code prints.
using System.Linq;

namespace Accord.Statistics.Analysis
{
    public class ConfusionMatrix
    {
        public int TruePositives { get; }
        public int TrueNegatives { get; }
        public int FalsePositives { get; }
        public int FalseNegatives { get; }

        /// <summary>Counts predicted against expected labels, positive = 1, negative = 0.</summary>
        public ConfusionMatrix(int[] predicted, int[] expected, int positiveValue = 1, int negativeValue = 0)
        {
            // Lengths are not compared: a shorter expected array throws IndexOutOfRangeException
            // and extra expected entries are ignored, unlike Accord, which throws a
            // DimensionMismatchException.
            for (var i = 0; i < predicted.Length; i++)
            {
                var p = predicted[i] == positiveValue;
                var e = expected[i] == positiveValue;
                if (p && e) TruePositives++;
                else if (p) FalsePositives++;
                else if (e) FalseNegatives++;
                else TrueNegatives++;
            }
        }

        public int Samples => TruePositives + TrueNegatives + FalsePositives + FalseNegatives;
        public double Accuracy => (double)(TruePositives + TrueNegatives) / Samples;
        public double Error => (double)(FalsePositives + FalseNegatives) / Samples;
        public double Precision => (double)TruePositives / (TruePositives + FalsePositives);
        public double Recall => (double)TruePositives / (TruePositives + FalseNegatives);
        public double FScore => 2.0 * Precision * Recall / (Precision + Recall);
        public double FalseDiscoveryRate => (double)FalsePositives / (FalsePositives + TruePositives);
    }
}
