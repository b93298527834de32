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

/// <summary>One track of a part: key 0 is the video, 1 and up the audio tracks in file order;
/// Mono marks the microphone.</summary>
public sealed record PartTrack(int Key, IReadOnlyList<TrackSegment> Segments, bool Mono);

/// <summary>A stretch of a track in seconds; an empty one holds no media.</summary>
public sealed record TrackSegment(double Start, double Duration, bool Empty);
