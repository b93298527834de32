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

    /// <summary>Null when the microphone does not open.</summary>
    public static MicPreview? Open(string id)
    {
        MicPreview? preview = null;
        try
        {
            preview = new MicPreview(id);
            preview.source.Start();
            return preview;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            preview?.Dispose();
            return null;
        }
    }

    public void Dispose() => source.Dispose();
}
