namespace Priderel.Core;

/// <summary>
/// What one part contributes, read out of its movie.
///
/// Saved parts land in the timeline exactly where they were made, so the
/// movie's own start time offsets every piece it holds. Missing tracks just
/// have no pieces.
/// </summary>
public sealed record PartContent(
    string File,
    double StartSeconds,
    IReadOnlyList<PartTrack> Tracks);
