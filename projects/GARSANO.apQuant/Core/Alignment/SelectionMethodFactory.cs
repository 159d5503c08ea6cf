/*
 * Maps a SelectionMethod value to its IPeakSelectionMethod, creating each selector on first
 * request and reusing it from this factory afterwards; a value without a case gives null.
 */
namespace GARSANO.apQuant.Core.Alignment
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
            return null;
        }
    }
}
