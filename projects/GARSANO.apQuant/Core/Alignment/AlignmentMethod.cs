/*
 * Lists the kinds of curve offered for retention-time alignment between runs.
 */
namespace GARSANO.apQuant.Core.Alignment
{
    public enum AlignmentMethod
    {
        Spline,
        Rlm,
        Polynom,
        Loess
    }
}
