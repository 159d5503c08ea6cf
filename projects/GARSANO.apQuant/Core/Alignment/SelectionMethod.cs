/*
 * Lists the peak selection strategies that SelectionMethodFactory turns into IPeakSelectionMethod
 * instances.
 */
namespace GARSANO.apQuant.Core.Alignment
{
    public enum SelectionMethod
    {
        AllPeaks,
        BestOfInterval
    }
}
