/*
 * Pairs an identifier with the single numeric score computed for it.
 */
namespace GARSANO.apQuant.Core.FeatureScorer
{
    public class FeatureScorerResult
    {
        public string Id { get; set; }
        public double Score { get; set; }
    }
}
