namespace Priderel.Windows.Editing;

/// What an editing step hands back, for the screen to say.
///
/// Path is the written file. Error, Cancelled, NoSubtitles and NoVideo say
/// why there is none. Report carries the export check's lines, and
/// CheckFailed marks an outcome whose check did not pass.
public sealed record BurnOutcome(
    string? Path, string? Error, bool Cancelled, bool NoSubtitles, bool NoVideo,
    IReadOnlyList<string> Report, bool CheckFailed = false);
