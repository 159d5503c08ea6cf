namespace GARSANO.ptmRSNode
{
    /// <summary>Choices of the parameter "Consider neutral loss peaks" (same member names as GARSANO.ptmRS.ThreeStateEnum).</summary>
    public enum ThreeStateSelection
    {
        Automatic,
        Yes,
        No
    }
}
