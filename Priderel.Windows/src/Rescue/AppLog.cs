using System.Globalization;
using System.IO;

namespace Priderel.Windows.Rescue;

/// <summary>One append-only log in .sessions (kept after orderly exits too: the record of what
/// happened, which endpoints were found, any failure, so nothing depends on lines accumulating in
/// the window while it is open or on a crash leaving a trace).</summary>
public static class AppLog
{
    static readonly object gate = new();

    public static string? PathName { get; private set; }

    public static void Init(AppFolders folders)
    {
        try
        {
            folders.Ensure();
            PathName = Path.Combine(folders.SessionsRoot, "wholetake.log");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Redirects writes to a caller-owned sink and stops writing its own file. The self-test
    /// harness runs in the app's own process, so without this a harness run lands in the real app's log
    /// (the "engaged" line a later run then inherits as its own).</summary>
    public static Action<string>? Forward { get; set; }

    public static void Write(string line)
    {
        // A set sink takes every line even after Init, and its exceptions never reach the caller.
        if (Forward is { } forward)
        {
            try { forward(line); }
            catch (Exception) { }
            return;
        }
        var path = PathName;
        // Writes are dropped until Init succeeds; a failed Init leaves logging off.
        if (path is null) return;
        try
        {
            // One lock covers both rotation and append, so two threads can't rotate the same file
            // or write into it mid-rename.
            lock (gate)
            {
                var info = new FileInfo(path);
                // Rotation keeps at most one older file, replacing any previous ".1", so the log
                // stays near 2 MB in total. Size is checked before appending, so the live file can
                // pass 1,000,000 bytes by one line.
                if (info.Exists && info.Length > 1_000_000) File.Move(path, path + ".1", true);
                File.AppendAllText(path,
                    $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)}  {line}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
        }
    }
}
