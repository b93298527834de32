using System.IO;
using System.Text;
using System.Text.Json;

namespace Priderel.Core;

/// <summary>What is to be changed in a finished recording: the rectangles in it, and whether
/// it is to be played without sound.</summary>
/// <remarks>Kept in a file of its own, not inside the recording, so the recording itself is
/// never edited in place.</remarks>
public sealed record RedactEdits(List<RedactRegion> Regions, bool DropAudio = false)
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>SHA-256 of the lower-cased path. A path is not a valid name, and a file name
    /// derived from it either collides with another item or grows past 255 characters.</summary>
    public static string FileFor(string item, string folder)
    {
        // The full path comes first, so relative and absolute forms of one item share a file.
        // Lower-casing also merges paths that differ only in case.
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(item).ToLowerInvariant()));
        // This keeps 20 hex characters, which is 80 bits of the hash, so every name is exactly 25
        // characters long.
        return Path.Combine(folder, Convert.ToHexString(hash)[..20].ToLowerInvariant() + ".json");
    }

    public static RedactEdits? Load(string item, string folder)
    {
        try
        {
            var file = FileFor(item, folder);
            // A missing file gives null, the same as no edits.
            return File.Exists(file) ? JsonSerializer.Deserialize<RedactEdits>(File.ReadAllText(file), Options) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A file that cannot be read is no redaction at all.
            return null;
        }
    }

    /// <summary>Atomic: a reader of the folder must never see a half-written file.</summary>
    public bool Save(string item, string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var file = FileFor(item, folder);
            // The temp file sits beside the target, so the move stays inside one folder.
            var temp = file + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Options));
            // overwrite replaces earlier edits for the same item.
            File.Move(temp, file, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The recording is done and saved; what failed is remembering the edit.
            return false;
        }
    }
}
