using System.Text.RegularExpressions;

namespace Priderel.Core;

/// <summary>
/// Where a zoomed render goes and how it is found again: `talk 13_05.mp4` becomes
/// `talk 13_05 (suumiga).mp4`, then ` 2`, ` 3`, …, never over anything. The number is
/// stripped again when reading a name back, so numbered renders with either suffix still
/// count as zoomed.
/// </summary>
public static class ZoomNames
{
    /// <summary>
    /// Both suffixes are recognised when reading a name back; Destination writes only the one it is
    /// given.
    /// </summary>
    public static readonly string[] Suffixes = [" (suumiga)", " (zoomed)"];
    /// <summary>
    /// The Estonian suffix without its leading space, listed among the interface strings in
    /// ZoomTexts.All.
    /// </summary>
    public const string SuffixKey = "(suumiga)";

    /// <summary>Zoomed or working file names behind one original, without that name's suffix.</summary>
    private static string StemWithoutSuffix(string stem, out bool had)
    {
        had = false;
        // A trailing space and digits is the render number: `talk (suumiga) 12` gives group 1
        // `talk (suumiga)`.
        Match n = Regex.Match(stem, @"^(.*?)( \d+)$");
        foreach (string suffix in Suffixes)
        {
            if (stem.EndsWith(suffix, StringComparison.Ordinal))
            {
                had = true;
                // Only one suffix is stripped: `a (zoomed) (suumiga)` becomes `a (zoomed)`.
                return stem[..^suffix.Length];
            }

            if (n.Success && n.Groups[1].Value.EndsWith(suffix, StringComparison.Ordinal))
            {
                had = true;
                return n.Groups[1].Value[..^suffix.Length];
            }
        }
        return stem;
    }

    public static string Destination(string source, string suffix,
        Func<string, bool>? exists = null)
    {
        // A folder of that name blocks the path as well as a file.
        exists ??= p => File.Exists(p) || Directory.Exists(p);
        string dir = Path.GetDirectoryName(source) ?? "";
        // Zooming an already zoomed file reuses the original's stem, so `talk (suumiga).mp4`
        // yields `talk (suumiga) 2.mp4`, not a doubled suffix.
        string stem = StemWithoutSuffix(Path.GetFileNameWithoutExtension(source), out _);
        string path = Path.Combine(dir, stem + suffix + ".mp4");
        // The hidden partial counts as taken too, so an export still running keeps its name. The
        // output is always .mp4, whatever the source's container.
        for (int n = 2; exists(path) || exists(PartialPath(path)); n++)
            path = Path.Combine(dir, $"{stem}{suffix} {n}.mp4");
        return path;
    }

    /// <summary>
    /// Fixed hidden name inside the destination's own folder. Exporting straight to
    /// `talk 13_05 (suumiga).mp4` would leave a real-looking .mp4 in the library until it
    /// finished, and it would take over as the source on a new recording meanwhile. The suffix stays on
    /// the extension (`.talk.partial.mp4`): the engine picks its container from it.
    /// </summary>
    public static string PartialPath(string destination)
    {
        string dir = Path.GetDirectoryName(destination) ?? "";
        // `talk (suumiga).mp4` becomes `.talk (suumiga).partial.mp4`.
        return Path.Combine(dir, "." + Path.GetFileNameWithoutExtension(destination)
            + ".partial" + Path.GetExtension(destination));
    }

    public static bool IsZoomed(string path)
    {
        StemWithoutSuffix(Path.GetFileNameWithoutExtension(path), out bool had);
        return had;
    }

    /// <summary>
    /// A zoomed file's original, so an existing render opens in the zoom editor.
    /// They share the folder: stripping the suffix gives the recording's name, and
    /// the recording may be in any container.
    /// </summary>
    public static string? Original(string zoomed, Func<string, bool>? exists = null)
    {
        exists ??= File.Exists;
        string stem = StemWithoutSuffix(
            Path.GetFileNameWithoutExtension(zoomed), out bool had);
        // A name without a suffix is never probed on disk.
        if (!had) return null;
        string dir = Path.GetDirectoryName(zoomed) ?? "";
        // Tried in this order, and the first that exists wins.
        foreach (string ext in new[] { ".mp4", ".MP4", ".mov", ".m4v" })
        {
            string candidate = Path.Combine(dir, stem + ext);
            if (exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Quit, crash or power cut mid-export left the hidden file behind with no way back to it.
    /// It is ours (the suffix is what the dot carries), and either it is a render that never
    /// finished — minutes old at most — or of a recording the user deleted. A minute rather
    /// than zero so an export another instance still has open is left alone.
    /// </summary>
    public static int SweepPartials(string dir, TimeSpan? olderThan = null,
        DateTime? now = null)
    {
        TimeSpan age = olderThan ?? TimeSpan.FromSeconds(60);
        DateTime t = now ?? DateTime.UtcNow;
        int removed = 0;
        string[] entries;
        // A folder that cannot be listed counts as nothing removed.
        try { entries = Directory.GetFiles(dir); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
        foreach (string path in entries)
        {
            string name = Path.GetFileName(path);
            // A file must be hidden, carry `.partial` and carry one of our suffixes, so other dot
            // files in the library are never touched.
            if (!name.StartsWith('.') || !name.Contains(".partial", StringComparison.Ordinal)
                || !Suffixes.Any(s => name.Contains(s, StringComparison.Ordinal))) continue;
            try
            {
                // Anything written within `age` of `t` is skipped. Both times are UTC.
                if (t - File.GetLastWriteTimeUtc(path) < age) continue;
                File.Delete(path);
                removed++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }
}
