/*
 * Holds an optional path and error, a cancelled flag and a list of report lines.
 */
using System.Collections.Generic;

namespace Priderel.Windows.Editing;

public sealed record BlurOutcome(string? Path, string? Error, bool Cancelled, IReadOnlyList<string> Report);
