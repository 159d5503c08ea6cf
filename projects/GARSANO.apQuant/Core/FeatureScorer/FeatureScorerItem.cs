/*
 * Pairs an identifier with an ordered list of numeric feature values.
 */
using System.Collections.Generic;

namespace GARSANO.apQuant.Core.FeatureScorer
{
    public class FeatureScorerItem
    {
        public string Id { get; set; }
        public List<double> Features { get; set; } = new List<double>();
    }
}
