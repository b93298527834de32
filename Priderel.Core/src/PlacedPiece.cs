namespace Priderel.Core;

/// <summary>
/// One written piece on the master timeline: a whole track segment, laid
/// at the wall-clock moment it was encoded. No trimming, no padding, no
/// extra sync clips. Parts can only overlap across a wall-clock jump
/// backwards; the planner cuts the earlier piece at the later one's start,
/// so the union keeps the later words, not the earlier ones.
/// </summary>
/// <param name="Part">The movie file the piece re-reads from.</param>
/// <param name="SourceStart">Where the piece starts inside that file.</param>
/// <param name="Duration">How much of it.</param>
/// <param name="At">Where it lands on the timeline.</param>
public sealed record PlacedPiece(string Part, double SourceStart, double Duration, double At)
{
    /// <summary>
    /// End is exclusive: a piece at 10.0 lasting 2.5 ends at 12.5, and a piece starting at 12.5
    /// does not overlap it.
    /// </summary>
    public double End => At + Duration;
}
