using Priderel.Core;

namespace Priderel.Windows.Editing;

/// <summary>The progress of the closing export: the fraction done, the time elapsed, and the estimated time left.</summary>
public readonly record struct ZoomProgress(double Fraction, double Elapsed, double? Remaining, bool Finishing, int Pass);

/// <summary>The result of the closing export: where the file went, and what went wrong.</summary>
public sealed record ZoomOutcome(string? Path, string? Error, bool Cancelled, IReadOnlyList<string> Report);
