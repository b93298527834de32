namespace Priderel.Windows.Audio;

/// <summary>A microphone kept open while the panel is idle, for its level bar.</summary>
public sealed class MicPreview : IDisposable
{
    readonly WasapiSource source;
    volatile float level;

    MicPreview(string id)
    {
        DeviceId = id;
        source = WasapiSource.Microphone(id);
        source.Data += (samples, _) =>
        {
            float peak = 0;
            foreach (var v in samples) peak = Math.Max(peak, Math.Abs(v));
            level = peak;
        };
    }

    public string DeviceId { get; }

    /// <summary>The last packet's peak, 0..1.</summary>
    public float Level => level;

    public static MicPreview Open(string id)
    {
        var preview = new MicPreview(id);
        try { preview.source.Start(); }
        catch { preview.Dispose(); throw; }
        return preview;
    }

    public void Dispose() => source.Dispose();
}
