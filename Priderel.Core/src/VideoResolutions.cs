namespace Priderel.Core;

/// <summary>In the order of their height caps; NeedsPro relies on it.</summary>
public enum VideoResolution { P720, P1080, P1440, Full }

/// <summary>
/// The screen-recording resolution choice: a cap on the video output's height (and a wide
/// cap on its width) while aspect stays — never a target, so "1080p" on a 1512×982 display
/// is 1512×982, not 1080p.
/// </summary>
public static class VideoResolutions
{
    /// <summary>
    /// Default equals FreeMax, so a fresh setting never needs the entitlement.
    /// </summary>
    public const VideoResolution Default = VideoResolution.P1080;

    /// <summary>The highest resolution a take uses without the high-quality entitlement.</summary>
    public const VideoResolution FreeMax = VideoResolution.P1080;

    /// <summary>
    /// NeedsPro compares the enum's underlying values, so it holds only while they rise in the same
    /// order as the height caps.
    /// </summary>
    public static readonly VideoResolution[] All =
    [
        VideoResolution.P720, VideoResolution.P1080, VideoResolution.P1440, VideoResolution.Full,
    ];

    /// <summary>The stored key.</summary>
    public static string Key(VideoResolution r) => r switch
    {
        VideoResolution.P720 => "p720",
        VideoResolution.P1440 => "p1440",
        VideoResolution.Full => "full",
        _ => "p1080",
    };

    /// <summary>
    /// Unknown keys read as P1080, matching Key's default arm.
    /// </summary>
    public static VideoResolution Parse(string key) => key switch
    {
        "p720" => VideoResolution.P720,
        "p1440" => VideoResolution.P1440,
        "full" => VideoResolution.Full,
        _ => VideoResolution.P1080,
    };

    /// The popup's wording, as a catalogue key.
    public static string LabelKey(VideoResolution r) => r switch
    {
        VideoResolution.P720 => "720p",
        VideoResolution.P1440 => "1440p",
        VideoResolution.Full => "Kuni 4K",   // "Up to 4K" — the one label that is translated
        _ => "1080p",
    };

    /// <summary>Only <see cref="VideoResolution.Full"/> reads differently in the other catalogues.</summary>
    public static bool Translated(VideoResolution r) => r == VideoResolution.Full;

    /// <summary>Whether the choice needs the high-quality entitlement: anything above 1080p.</summary>
    public static bool NeedsPro(VideoResolution r) => r > VideoResolution.P1080;

    /// <summary>
    /// The resolution a take actually uses — above 1080p without an entitlement writes at
    /// 1080p, so a setting stored while entitled can't produce Pro output past the gate.
    /// </summary>
    public static VideoResolution Effective(VideoResolution chosen, bool highQualityAllowed) =>
        NeedsPro(chosen) && !highQualityAllowed ? VideoResolution.P1080 : chosen;

    /// <summary>
    /// The output-size caps as (height, width): the rung's height, and a width wide enough
    /// that only ultra-wide captures reach it.
    /// </summary>
    public static (int MaxHeight, int MaxWidth) Limits(VideoResolution r) => r switch
    {
        VideoResolution.P720 => (720, 5120),
        VideoResolution.P1440 => (1440, 10240),
        VideoResolution.Full => (2160, 15360),
        _ => (1080, 7680),
    };

    /// <summary>
    /// The video output's (width, height) for a captured size: shrink, aspect preserved, to
    /// at most this rung's height and width, rounded down to the codec's even dimensions.
    /// Never upscales — a small capture stays as captured.
    /// </summary>
    public static (int Width, int Height) OutputSize(int width, int height, VideoResolution r)
    {
        // A zero or negative capture size yields (0, 0), not the 2×2 minimum below.
        if (width <= 0 || height <= 0) return (0, 0);
        var (maxHeight, maxWidth) = Limits(r);
        // Capped at 1, so captures within both caps keep their size. For example, 3840×1600 at
        // P1080 gives min(7680/3840, 1080/1600) = 0.675, which yields 2592×1080.
        var scale = Math.Min(1.0, Math.Min((double)maxWidth / width, (double)maxHeight / height));
        // Each side is floored to an even number, never below 2. An odd 1513 wide at scale 1
        // becomes 1512.
        var ew = Math.Max(2, (int)Math.Floor(width * scale / 2) * 2);
        var eh = Math.Max(2, (int)Math.Floor(height * scale / 2) * 2);
        return (ew, eh);
    }
}

/// <summary>
/// A long recording saves one consistent minimum: the smallest quality tier at 15 fps.
/// </summary>
public static class LongRecording
{
    public const int Fps = 15;

    public const VideoQuality Quality = VideoQuality.Tiny;

    /// <summary>
    /// Both must match. Tiny at 30 fps is not the preset.
    /// </summary>
    public static bool IsPreset(VideoQuality quality, int fps) =>
        quality == Quality && fps == Fps;
}
