namespace Priderel.Core;

public static partial class ForeignRepair
{
    /// <summary>Result of verifying a rebuilt file: its duration, and for video and audio what was
    /// decoded and any error.</summary>
    public sealed record Verification(double Duration, int VideoFrames, double VideoSeconds, string? VideoError, int AudioTracks, double AudioSeconds, string? AudioError);

    /// <summary>Reads a rebuilt file through to its end and tells what played.</summary>
    public delegate Verification Verifier(string path, Action<double>? progress);

    /// <summary>Decodes the frames of source under the sample entry: one flag per frame, true where
    /// it decoded intact, or null when there is no decoder for this codec and mode.</summary>
    public delegate bool[]? FrameDecoder(string source, byte[] entry, IReadOnlyList<FrameRef> frames, DecodeOptions options);

    /// <summary>Mixes the sound of the sources into one AAC track at destination; false when none
    /// was written.</summary>
    public delegate bool AudioMixer(IReadOnlyList<string> sources, string destination, Action<double>? progress);
}
