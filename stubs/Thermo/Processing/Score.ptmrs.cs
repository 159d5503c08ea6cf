// Stand-in of the host SDK (not the host's code): semantic terms of a score column.
using System.Collections.Generic;

namespace Thermo.Magellan.BL.Processing
{
    public partial class Score
    {
        /// <summary>The score's own term, then its category term (and the main-score term when isMainScore).</summary>
        public static IEnumerable<string> GetSemanticScoreTerms(bool isMainScore, ProcessingNodeScores.ScoreCategoryType category, string scoreTerm)
        {
            var terms = new List<string> { scoreTerm, "http://thermo.magellan.com/owl/Scores/" + category };
            if (isMainScore)
                terms.Add("http://thermo.magellan.com/owl/Scores/MainScore");
            return terms;
        }
    }
}
