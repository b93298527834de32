namespace Priderel.Core;

/// <summary>
/// The stitched book: every track's write log, laid end to end on the
/// master timeline. Tracks with nothing recorded are left out — a
/// microphone that never recorded does not get a silent file.
/// </summary>
public sealed record Timeline(IReadOnlyList<PlacedTrack> Tracks)
{
    /// <summary>
    /// How long the stitched recording comes out: where the last piece ends.
    /// An empty timeline is zero seconds.
    /// </summary>
    public double LengthSeconds =>
        Tracks.SelectMany(t => t.Pieces).Select(p => p.End).DefaultIfEmpty(0).Max();
}
