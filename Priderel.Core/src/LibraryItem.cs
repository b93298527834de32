using System.Text.RegularExpressions;

namespace Priderel.Core;

/// <summary>
/// What a library row is: a whole recording with a picture, a snippet (a sound recording), a
/// picture of the screen, or a file of a multi-file take.
/// </summary>
public enum LibraryKind { Whole, Snippet, Image, Takes }

/// <summary>One file in the recordings list; Date is when it was last written, in UTC.</summary>
public sealed record LibraryItem(string Path, LibraryKind Kind, DateTime Date, long Bytes)
{
    /// <summary>A row is known by its file's path.</summary>
    public string Id => Path;

    public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);

    /// <summary>The name of the take's folder under the save folder; null outside a take.</summary>
    public string? TakeFolder =>
        Kind == LibraryKind.Takes ? System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(Path)) : null;

    /// <summary>A copy the repair of a broken file saved beside it.</summary>
    public bool Rescued => ForeignRepair.IsRescuedName(Name);

    /// <summary>Put together from the parts of an interrupted recording, in either language.</summary>
    public bool Recovered => new[] { false, true }.Any(english => Name.Contains(SessionPaths.RecoveredName("", english)));

    /// <summary>A redacted copy: the marker ends the name, or comes just before its number.</summary>
    public bool Blurred => RedactNames.Suffixes.Any(Regex.Replace(Name, @" \d+$", "").EndsWith);
}
