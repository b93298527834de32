using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Priderel.Core;

/// <summary>A point in NORMALIZED frame coordinates (0..1, y down): the region zoom aims at.</summary>
public readonly record struct ZPoint(double X, double Y);

/// <summary>A rectangle in normalized frame coordinates (0..1), y down.</summary>
public readonly record struct ZRect(double X, double Y, double W, double H)
{
    public double MaxX => X + W;
    public double MaxY => Y + H;
}

/// <summary>
/// One moment on the zoom timeline — pure model with a byte-stable v1 persist format:
/// sorted keys, no insignificant whitespace, doubles as round-trip-stable JSON numbers,
/// default IDs as "b" + start seconds*1000. The centre is persisted as [x,y].
/// </summary>
public sealed record ZoomBlock
{
    public enum Kind { Auto, Manual }

    /// <summary>Assigned at construction so it can never be null; providing one on edit
    /// keeps an element's stable identity.</summary>
    public string Id { get; init; }

    public double Start { get; init; }

    public double End { get; init; }

    public ZPoint Centre { get; init; }

    public double Level { get; init; }

    /// <summary>Meaning only: updates, UI and export decide honouring it — blocks never
    /// delete themselves.</summary>
    public bool Enabled { get; init; } = true;

    public Kind Source { get; init; } = Kind.Manual;

    public bool PanFromPrevious { get; init; }

    public ZoomBlock(double start, double end, ZPoint centre, double level, string? id = null,
        bool enabled = true, Kind source = Kind.Manual, bool panFromPrevious = false)
    {
        // Start 2.5 gives "b2500", and -1.5 gives "b-1500". Two blocks starting within the same
        // millisecond get the same default id.
        Id = id ?? DefaultId(start);
        Start = start;
        End = end;
        Centre = centre;
        Level = level;
        Enabled = enabled;
        Source = source;
        PanFromPrevious = panFromPrevious;
    }

    /// <summary>
    /// The invariant culture keeps the minus sign and digits the same on every machine.
    /// </summary>
    public static string DefaultId(double start)
        => "b" + ((long)Math.Round(start * 1000, MidpointRounding.AwayFromZero))
            .ToString(CultureInfo.InvariantCulture);

    /// <summary>Key order centre, enabled, end, id, level, panFromPrevious, source, start; no
    /// insignificant whitespace.</summary>
    internal void Write(Utf8JsonWriter w)
    {
        // Keys are written in alphabetical order, so any reordering changes the persisted bytes.
        w.WriteStartObject();
        w.WritePropertyName("centre");
        w.WriteStartArray();
        // Utf8JsonWriter throws on NaN or infinite values rather than writing them.
        w.WriteNumberValue(Centre.X);
        w.WriteNumberValue(Centre.Y);
        w.WriteEndArray();
        w.WriteBoolean("enabled", Enabled);
        w.WriteNumber("end", End);
        w.WriteString("id", Id);
        w.WriteNumber("level", Level);
        w.WriteBoolean("panFromPrevious", PanFromPrevious);
        // Any Kind other than Auto is written as "manual".
        w.WriteString("source", Source == Kind.Auto ? "auto" : "manual");
        w.WriteNumber("start", Start);
        w.WriteEndObject();
    }

    /// <summary>Tolerant read: missing enabled/source/id/panFromPrevious get their defaults;
    /// missing start/end/level/centre is a malformed block -> null.</summary>
    public static ZoomBlock? Read(JsonElement e)
    {
        try
        {
            // A missing key throws KeyNotFoundException, and a non-number or a non-object root
            // throws InvalidOperationException. Both are caught below and give null.
            var start = e.GetProperty("start").GetDouble();
            var end = e.GetProperty("end").GetDouble();
            var level = e.GetProperty("level").GetDouble();
            var c = e.GetProperty("centre");
            // a bare 2-array is the written shape; a named {x,y} object is read as well
            var centre = c.ValueKind == JsonValueKind.Array
                ? new ZPoint(c[0].GetDouble(), c[1].GetDouble())
                : new ZPoint(c.GetProperty("x").GetDouble(), c.GetProperty("y").GetDouble());
            // An id that is not a string, such as a number or null, is ignored, and the default id
            // is built from start.
            var id = e.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String
                ? idEl.GetString() : null;
            // Only a literal JSON false disables the block. A string "false" or a 0 leaves it
            // enabled.
            var enabled = !e.TryGetProperty("enabled", out var enEl) || enEl.ValueKind != JsonValueKind.False;
            var source = e.TryGetProperty("source", out var srcEl) && srcEl.ValueKind == JsonValueKind.String
                && srcEl.GetString() == "auto" ? Kind.Auto : Kind.Manual;
            var pan = e.TryGetProperty("panFromPrevious", out var panEl) && panEl.ValueKind == JsonValueKind.True;
            return new ZoomBlock(start, end, centre, level, id, enabled, source, pan);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException
            or FormatException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>Byte-stable single-block JSON.</summary>
    public string ToJson()
    {
        using var ms = new MemoryStream();
        // The inner using disposes the writer, which flushes its buffered bytes into ms before
        // ToArray reads it.
        using (var w = new Utf8JsonWriter(ms))
        {
            Write(w);
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    public static ZoomBlock? FromJson(string json)
    {
        try
        {
            // Malformed text throws JsonException and gives null. Well-formed JSON of the wrong
            // shape gives null through Read.
            using var doc = JsonDocument.Parse(json);
            return Read(doc.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
