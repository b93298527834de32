using System.Text.Json;

namespace Priderel.Core;

/// <summary>
/// The zoom blocks the user has settled on for one recording, next to it on disk:
/// <c>&lt;recording&gt;/…/zoom-edits.json</c>. Nothing here parses video and nothing reads
/// clicks — it is plain JSON, so the editor works from JustVideo.app, which has no engine.
/// </summary>
public sealed record ZoomEdits(
    ZoomPlanner.Density Density,
    IReadOnlyList<ZoomBlock> Blocks)
{
    public const string FileName = "zoom-edits.json";

    /// <summary>Null when there is no file or it is not one of ours.</summary>
    public static ZoomEdits? Load(string dir)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(dir, FileName)));
            JsonElement root = doc.RootElement;
            // A missing version or any version other than 1 reads as not ours. A non-numeric `v`
            // throws and also ends in null.
            if (!root.TryGetProperty("v", out JsonElement v) || v.GetInt32() != 1)
                return null;
            // An unknown density name rejects the file rather than falling back to a default.
            if (ZoomPlanner.ParseDensity(root.GetProperty("density").GetString())
                is not { } density)
                return null;

            var blocks = new List<ZoomBlock>();
            foreach (JsonElement b in root.GetProperty("blocks").EnumerateArray())
            {
                ZoomBlock? block = ZoomBlock.Read(b);
                // One unreadable block rejects the whole file, so a partial set of edits is never
                // opened.
                if (block == null) return null;
                blocks.Add(block);
            }
            return new ZoomEdits(density, blocks);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
            or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return null;   // no file, or damaged: not opened as if clean — the planner runs
        }
    }

    /// <summary>False on failure, for the sheet to show.</summary>
    public bool Save(string dir)
    {
        try
        {
            // The JSON is built in memory first, so a writer failure leaves the disk untouched.
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartObject();
                w.WritePropertyName("blocks");
                w.WriteStartArray();
                foreach (ZoomBlock block in Blocks) block.Write(w);
                w.WriteEndArray();
                // Load looks properties up by name, so their order here does not matter.
                w.WriteString("density", ZoomPlanner.Raw(Density));
                w.WriteNumber("v", 1);
                w.WriteEndObject();
            }

            string path = Path.Combine(dir, FileName);
            string tmp = path + ".tmp";
            // Written beside the target and then moved over it, so an interrupted save leaves the
            // previous edits whole. A leftover .tmp is overwritten on the next save.
            File.WriteAllBytes(tmp, ms.ToArray());
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
