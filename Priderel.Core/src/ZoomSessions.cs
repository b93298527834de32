using System.Text.Json;

namespace Priderel.Core;

/// <summary>
/// Finds the session a file came from, for JustVideo.app editing a delivered file: that
/// file carries no link to its session. A delivered file of the same byte size and the same
/// hash of head and tail matches; by name only when the file's head and tail could not be read.
/// </summary>
public static class ZoomSessions
{
    public static string? Find(string file, string sessionsRoot)
    {
        // A missing sessions folder or file gives null, not an exception.
        if (!Directory.Exists(sessionsRoot) || !File.Exists(file)) return null;
        long size;
        try { size = new FileInfo(file).Length; }
        catch (IOException) { return null; }
        string name = Path.GetFileName(file);
        string? hash = null, byName = null;
        // Newest first, so the last revision — the one the user last looked at —
        // wins when the same file came out twice, whatever the sessions folder order.
        IEnumerable<string> dirs;
        try
        {
            // Materialised here so a listing failure is caught by this handler, not later in the
            // loop.
            dirs = Directory.GetDirectories(sessionsRoot)
                .OrderByDescending(d => d, StringComparer.Ordinal).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return null; }   // a folder that cannot be read is not a crash

        foreach (string dir in dirs)
        {
            string json = Path.Combine(dir, "delivered.json");
            // A session with nothing delivered is skipped.
            if (!File.Exists(json)) continue;
            List<(string Name, long Bytes, string Hash)> files;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(json));
                JsonElement root = doc.RootElement;
                files = root.GetProperty("files").EnumerateArray()
                    .Select(f => (
                        Name: f.GetProperty("fileName").GetString() ?? "",
                        Bytes: f.GetProperty("bytes").GetInt64(),
                        Hash: f.GetProperty("sha256OfFirst4MBAndLast4MB").GetString() ?? ""))
                    .ToList();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or JsonException or KeyNotFoundException or InvalidOperationException
                or FormatException)
            { continue; }
            // Only entries of the same byte size are considered. The hash is computed at most
            // once, and only after the first size match.
            foreach (var f in files.Where(f => f.Bytes == size))
            {
                if (hash == null)
                    try { hash = DeliveredLink.HeadTailHash(file); }
                    // head and tail could not be read: the byte size stands, a name still can
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    { hash = ""; }
                if (hash.Length > 0)
                {
                    // same size, other content: the same name's other file, not a match
                    if (string.Equals(f.Hash, hash, StringComparison.OrdinalIgnoreCase)) return dir;
                }
                else if (byName == null && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                    byName = dir;
            }
        }
        return byName;
    }
}
