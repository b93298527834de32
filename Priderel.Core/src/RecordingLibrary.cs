using System.Text.RegularExpressions;

namespace Priderel.Core;

/// <summary>
/// What the app saved into the save folder, as the recordings list shows it, and renaming it there.
/// </summary>
public static partial class RecordingLibrary
{
    /// <summary>
    /// Videos, sound recordings and pictures in the save folder and the files of the takes in its
    /// folders, newest first; a take's files stay together, in name order. Dot names (sessions,
    /// backups, unfinished exports) are left out, and so are pictures in folders (picture series).
    /// </summary>
    public static List<LibraryItem> Scan(string saveRoot)
    {
        if (!Directory.Exists(saveRoot)) return [];
        var takes = Directory.EnumerateDirectories(saveRoot).Where(d => !Path.GetFileName(d).StartsWith('.'));
        return Directory.EnumerateFiles(saveRoot).Select(f => Item(f, false))
            .Concat(takes.SelectMany(Directory.EnumerateFiles).Select(f => Item(f, true)))
            .OfType<LibraryItem>()
            .GroupBy(i => i.TakeFolder ?? i.Path)
            .OrderByDescending(g => g.Max(i => i.Date))
            .SelectMany(g => g.OrderBy(i => i.Name, StringComparer.Ordinal))
            .ToList();
    }

    /// <summary>Null for a file the library does not list.</summary>
    private static LibraryItem? Item(string file, bool inTake)
    {
        var kind = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".mp4" => LibraryKind.Whole,
            ".m4a" => LibraryKind.Snippet,
            ".png" or ".jpg" => LibraryKind.Image,
            _ => (LibraryKind?)null,
        };
        if (kind is null || Path.GetFileName(file).StartsWith('.') || inTake && kind == LibraryKind.Image) return null;
        var info = new FileInfo(file);
        return new LibraryItem(file, inTake ? LibraryKind.Takes : kind.Value, info.LastWriteTimeUtc, info.Length);
    }

    /// <summary>Every listed file of one take.</summary>
    public static IReadOnlyList<LibraryItem> TakeFiles(IReadOnlyList<LibraryItem> items, string takeFolder) =>
        items.Where(i => i.TakeFolder == takeFolder).ToList();

    /// <summary>The number of the take's files when the item is the take's first row; otherwise null.</summary>
    public static int? TakeHead(IReadOnlyList<LibraryItem> items, LibraryItem item) =>
        item.TakeFolder is { } folder && items.First(i => i.TakeFolder == folder) == item
            ? TakeFiles(items, folder).Count
            : null;

    /// <summary>Gives a file the typed name in its own folder, its subtitles with it; returns the new path.</summary>
    public static string Rename(string path, string typed)
    {
        var target = Path.Combine(Path.GetDirectoryName(path)!, Checked(typed) + Path.GetExtension(path));
        if (!Free(path, target)) return path;
        var sidecars = Subtitles.ExistingSidecars(path);
        File.Move(path, target);
        foreach (var s in sidecars) File.Move(s, Path.ChangeExtension(target, Path.GetExtension(s)));
        return target;
    }

    /// <summary>
    /// Gives a take the typed name: its folder, and every file in it whose name starts with the
    /// take's old name. Returns where the given file is now.
    /// </summary>
    public static string RenameTake(string path, string takeFolder, string typed)
    {
        var name = Checked(typed);
        var dir = Path.GetDirectoryName(path)!;
        var target = Path.Combine(Path.GetDirectoryName(dir)!, name);
        if (!Free(dir, target)) return path;
        Directory.Move(dir, target);
        string Renamed(string file) => file.StartsWith(takeFolder, StringComparison.Ordinal) ? name + file[takeFolder.Length..] : file;
        foreach (var file in Directory.GetFiles(target).Select(Path.GetFileName).OfType<string>())
            if (Renamed(file) != file) File.Move(Path.Combine(target, file), Path.Combine(target, Renamed(file)));
        return Path.Combine(target, Renamed(Path.GetFileName(path)));
    }

    /// <summary>The typed name trimmed, or the problem Windows would have with it.</summary>
    private static string Checked(string typed)
    {
        var name = typed.Trim();
        RenameProblem? problem = name.Length == 0 ? RenameProblem.Empty
            : FileNames.Clean(name) != name ? RenameProblem.Characters
            : name.EndsWith('.') || Reserved().IsMatch(name) ? RenameProblem.Reserved
            : null;
        return problem is { } p ? throw new LibraryException(p, name) : name;
    }

    /// <summary>False when nothing is to move; a case-only change on Windows is the same file, not a clash.</summary>
    private static bool Free(string from, string to)
    {
        if (from == to) return false;
        if (!string.Equals(from, to, StringComparison.OrdinalIgnoreCase) && (File.Exists(to) || Directory.Exists(to)))
            throw new LibraryException(RenameProblem.Exists, Path.GetFileName(to));
        return true;
    }

    [GeneratedRegex(@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?$", RegexOptions.IgnoreCase)]
    private static partial Regex Reserved();
}
