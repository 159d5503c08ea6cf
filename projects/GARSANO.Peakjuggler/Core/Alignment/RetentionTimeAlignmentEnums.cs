/*
 * Named choices for the retention-time fit and the peak-selection step.
 */
namespace GARSANO.Peakjuggler.Core.Alignment
{
    public enum AlignmentMethod
    {
        Spline, 
        Rlm,
        Polynom, 
        Loess
    }

    public enum SelectionMethod
    {
        AllPeaks,
        BestOfInterval
    }
}
