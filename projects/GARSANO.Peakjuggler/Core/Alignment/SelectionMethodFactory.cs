/*
 * Hands out one lazily created selector per selection choice and reuses it on later calls, so each
 * factory keeps a single selector of each kind.
 */
namespace GARSANO.Peakjuggler.Core.Alignment
{
    public class SelectionMethodFactory
    {
        private AllCommonPeaksSelector _allPeaksSelector;
        private IntervalPeaksSelector _intervalSelector;

        public IPeakSelectionMethod GetMethod(SelectionMethod method)
        {
            switch (method)
            {
                case SelectionMethod.AllPeaks:
                    return _allPeaksSelector ?? (_allPeaksSelector = new AllCommonPeaksSelector());

                case SelectionMethod.BestOfInterval:
                    return _intervalSelector ?? (_intervalSelector = new IntervalPeaksSelector());
            }
            // Any value not listed above yields null.
            return null;
        }
    }
}
