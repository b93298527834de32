using System.Globalization;
using System.Text.RegularExpressions;

namespace Priderel.Core;

/// <summary>
/// The recording directory's naming rule: part-0001.mp4, part-0002.mp4 …
/// The number in the name is the part's index. Parts named .mov are
/// recognised as well.
/// </summary>
public static partial class PartNames
{
    public const string WindowsExtension = ".mp4";

    /// <summary>
    /// Anchored and case-sensitive, with four to nine digits, so part-12345.mp4 matches and
    /// PART-0001.MP4 and part-1.mp4 do not; the largest number, 999999999, still fits an int.
    /// </summary>
    [GeneratedRegex(@"^part-([0-9]{4,9})\.(mov|mp4)$", RegexOptions.CultureInvariant)]
    private static partial Regex PartRegex();

    /// <summary>
    /// D4 pads to at least four digits and widens past that: 7 gives part-0007.mp4, 12345 gives
    /// part-12345.mov when asked for .mov.
    /// </summary>
    public static string Make(int number, string extension = WindowsExtension) =>
        $"part-{number.ToString("D4", CultureInfo.InvariantCulture)}{extension}";

    public static bool IsPart(string fileName) => PartRegex().IsMatch(fileName);

    public static int? Number(string fileName)
    {
        var m = PartRegex().Match(fileName);
        // NumberStyles.None takes digits only. A digit run too long for int gives null instead of
        // throwing.
        return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            ? n
            : null;
    }

    /// <summary>
    /// The parts actually on disk, INCLUDING orphans the manifest has never
    /// heard of, ordered by part number.
    /// </summary>
    public static IReadOnlyList<string> OnDisk(string dir)
    {
        if (!Directory.Exists(dir)) return Array.Empty<string>();
        return Directory.EnumerateFiles(dir)
            .Select(Path.GetFileName)
            .OfType<string>()
            .Where(IsPart)
            .OrderBy(f => Number(f))
            .ThenBy(f => f, StringComparer.Ordinal)
            .ToList();
    }

    public static long Size(string dir, string file)
    {
        var info = new FileInfo(Path.Combine(dir, file));
        // A part that vanished after listing counts as 0 bytes instead of throwing.
        return info.Exists ? info.Length : 0;
    }

    public static long TotalBytes(string dir) =>
        OnDisk(dir).Sum(f => Size(dir, f));
}
