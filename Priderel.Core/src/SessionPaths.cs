using System.Globalization;

namespace Priderel.Core;

/// <summary>Where finished things go.</summary>
public static class SessionPaths
{
    public const string SessionsFolderName = ".sessions";
    /// <summary>The delivered file's name inside a session folder.</summary>
    public const string FinalFileName = "final.mp4";
    /// <summary>The delivered file's name when there is no picture.</summary>
    public const string SoundFileName = "final.m4a";

    /// <summary>
    /// Invariant culture keeps the digits fixed. Colons are not allowed in Windows file names, so
    /// the time uses dots, and the stamp sorts by time as text.
    /// </summary>
    public static string Stamp(DateTime local)
        => local.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// A folder for a new session, and only ever a NEW one --- never the finished file beside
    /// it, and never a folder that already holds a session (which can only be found by chance,
    /// when two land in the same second). That collision is resolved here with a number.
    /// </summary>
    public static string NewSessionDir(string sessionsRoot, DateTime local)
    {
        var stamp = Stamp(local);
        var dir = Path.Combine(sessionsRoot, stamp);
        // A file with the stamp's name also blocks it. The first clash gets " 2", then " 3" and so
        // on.
        for (var n = 2; Directory.Exists(dir) || File.Exists(dir); n++)
            dir = Path.Combine(sessionsRoot, $"{stamp} {n}");
        // The folder is created at once, so a second call in the same second sees it and numbers
        // past it.
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string UniqueDestination(string root, string name, string ext = "mp4")
    {
        var p = Path.Combine(root, name + "." + ext);
        // This picks the first free name, as in "x.mp4", "x 2.mp4", "x 3.mp4". Nothing is created
        // here.
        for (var n = 2; File.Exists(p); n++) p = Path.Combine(root, $"{name} {n}.{ext}");
        return p;
    }

    /// <summary>The takedown's name, by the profile's display language.</summary>
    public static string RecoveredName(string stamp, bool english)
        => stamp + (english ? " (recovered)" : " (taastatud)");

    /// <summary>
    /// Deletes the delivered file and the session's parts, stems and mix intermediates from
    /// the folder; other files in it stay.
    /// </summary>
    public static void RemoveMedia(string dir)
    {
        // Only files directly in the folder are touched; subfolders stay.
        foreach (var f in Directory.EnumerateFiles(dir))
        {
            var name = Path.GetFileName(f);
            // Mix intermediates, including interrupted `mix.mp4.sb-` sidecars.
            var derivable = PartNames.IsPart(name) || name is FinalFileName or SoundFileName or "mix.mp4"
                            || name.StartsWith("mix.mp4.sb-", StringComparison.Ordinal)
                            || StemWriter.IsStem(name);
            if (derivable) File.Delete(f);
        }
    }
}
