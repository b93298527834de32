using System;

namespace Priderel.Windows.Encoding;

// MF encoder target. Settings are fixed up front; the input dimensions fall back
// to the output dimensions when no source size is set.
public sealed record EncoderSettings(int Width, int Height, int Fps,
    int VideoBitrate, int AudioBitrate = 160_000, bool WithAudio = true)
{
    public int SourceWidth { get; init; }
    public int SourceHeight { get; init; }

    public int InputWidth => SourceWidth > 0 ? SourceWidth : Width;
    public int InputHeight => SourceHeight > 0 ? SourceHeight : Height;
    /// <summary>
    /// One keyframe per second of video, e.g. 30 fps gives 30; at least 1 when Fps is zero.
    /// </summary>
    public int GopFrames => Math.Max(1, Fps);
}
