/*
 * Estimates how many scores pass a false discovery rate cutoff by ranking entries, tracking the
 * running decoy fraction, and counting the scores above the resulting threshold.
 */
using System.Linq;

namespace GARSANO.apQuant.FeatureScorer
{
    public class QScore
    {
        private class FdrObject
        {
            public FdrObject(double score, int target, double fdr)
            {
                Score = score;
                Target = target;
                Fdr = fdr;
            }

            public double Score { get; set; }
            public int Target { get; set; }
            public double Fdr { get; set; }
        }

        /// <summary>
        /// Example: scores 0.9, 0.8, 0.7 with labels 1, 1, 0 give FDRs 0, 0 and 1/3. At cutoff 0.05
        /// the lowest qualifying score is 0.8, so the result is 1/3. With no qualifying entry the
        /// threshold is 1.0, and empty input gives NaN.
        /// </summary>
        public static double Calculate(double[] probabilities, int[] y, double cutoffValue)
        {
            var tmp = probabilities
                .Select((p, i) => new FdrObject(p, y[i], 0))
                .OrderByDescending(x => x.Score)
                .ToList();

            var decoyCount = 0.0;
            for (var i = 0; i < tmp.Count; i++)
            {
                if (tmp[i].Target != 1)
                {
                    decoyCount++;
                }

                tmp[i].Fdr = decoyCount / (i + 1);
            }

            tmp = tmp.OrderBy(x => x.Score).ToList();
            var cutoffScore = tmp.Any(x => x.Fdr < cutoffValue) ? tmp.First(q => q.Fdr < cutoffValue).Score : 1.0;

            return probabilities.Count(x => x > cutoffScore) / (double)probabilities.Length;
        }
    }
}
