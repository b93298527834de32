using System.Text.Json;

namespace Priderel.Core;

/// <summary>
/// Where a session's file belongs: the take it is part of, the take's folder under the save
/// folder, the file's name without extension and its number in a multi-file take. Kept in the
/// session folder, so a recovered file lands in its take under its name.
/// </summary>
public sealed record TakeFile(string Take, string Folder, string Name, int? Number)
{
    /// <summary>A dot name, so a manifest rebuild counts it as the session's own.</summary>
    public const string FileName = ".take.json";

    public void Write(string sessionDir) =>
        File.WriteAllText(Path.Combine(sessionDir, FileName), JsonSerializer.Serialize(this));

    /// <summary>Null when the session has none or it cannot be read.</summary>
    public static TakeFile? Load(string sessionDir)
    {
        try { return JsonSerializer.Deserialize<TakeFile>(File.ReadAllText(Path.Combine(sessionDir, FileName))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}
