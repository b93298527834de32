namespace Priderel.Windows.Recording;

using static Priderel.Core.StopDelivery;

/// <summary>
/// Result of appending one take transcript to the session transcript file. <paramref name="Number"/>
/// and <paramref name="Label"/> are null if the filename couldn't be parsed into the
/// canonical <c>NN-label</c> form (extremely unusual; the recorder always emits canonical
/// names, so in practice they're populated). <paramref name="SessionDir"/> is null if the
/// take's parent folder couldn't be located.
/// </summary>
/// <param name="Number">Take number parsed from the filename, or null if unparseable.</param>
/// <param name="Label">Take label slug parsed from the filename, or null if unparseable.</param>
/// <param name="SessionDir">Session folder containing the take, or null if unlocatable.</param>
/// <param name="Result">Nested result from appending the take txt to the transcript file.</param>
public sealed record TakeFileResult(int? Number, string? Label, string? SessionDir, Result Result);
