using System.Text.Json;
using System.Text.Json.Serialization;

namespace Priderel.Windows.Recording;

/// <summary>The take helper's wire: one <see cref="HelperMessage"/> a line, as JSON, over its stdin and stdout.</summary>
public static class HelperProtocol
{
    /// <summary>A recording helper silent this long is taken for hung; it beats ten times a second.</summary>
    public static readonly TimeSpan HangTimeout = TimeSpan.FromSeconds(10);
    /// <summary>How long opening the capture, the encoder and the sound may take.</summary>
    public static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(20);

    static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault };

    /// <summary>Unindented JSON escapes line breaks, so the message stays one line.</summary>
    public static string Encode(HelperMessage m) => JsonSerializer.Serialize(m, Json);

    /// <summary>Null for a line that is not a message.</summary>
    public static HelperMessage? Decode(string line)
    {
        try { return JsonSerializer.Deserialize<HelperMessage>(line, Json); }
        catch (JsonException) { return null; }
    }

    public static HelperMessage Time(string kind, long at) => new() { Kind = kind, At = at };
}
