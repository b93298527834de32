namespace Priderel.Core;

public enum VideoQuality { Tiny, Small, Normal, High }

/// <summary>
/// Maps the advanced screen-recording quality choice to an H.264 bitrate.
///
/// Quality means target bits for each kept frame. Frame rate is the scheduler. That choice
/// keeps one tier meaning one thing across 15, 24, 30, and 60 fps outputs.
/// </summary>
public static class VideoQualities
{
    public static readonly VideoQuality[] All =
        [VideoQuality.Tiny, VideoQuality.Small, VideoQuality.Normal, VideoQuality.High];

    /// <summary>
    /// The returned strings are catalogue keys in Estonian, passed to UiCatalog.Lookup rather than
    /// shown directly.
    /// </summary>
    public static string LabelKey(VideoQuality q) => q switch
    {
        VideoQuality.Tiny => "Väikseim fail",
        VideoQuality.Small => "Väike fail",
        VideoQuality.High => "Kõrge",
        _ => "Tavaline",
    };

    // Stable, lower-case keys for stored settings — the Estonian label is a catalogue key,
    // not the value that is stored.
    public static string Key(VideoQuality q) => q switch
    {
        VideoQuality.Tiny => "tiny",
        VideoQuality.Small => "small",
        VideoQuality.High => "high",
        _ => "normal",
    };

    /// <summary>
    /// Unknown or empty keys read as Normal, the same tier Key's default arm writes, so a stored
    /// value that can't be parsed still yields a valid tier.
    /// </summary>
    public static VideoQuality Parse(string key) => key switch
    {
        "tiny" => VideoQuality.Tiny,
        "small" => VideoQuality.Small,
        "high" => VideoQuality.High,
        _ => VideoQuality.Normal,
    };

    /// Bits per output pixel per frame.
    public static double BitsPerPixelFrame(VideoQuality q) => q switch
    {
        VideoQuality.Tiny => 0.012,
        VideoQuality.Small => 0.035,
        VideoQuality.High => 0.12,
        _ => 0.07,
    };

    // The floor keeps a small selected area from becoming unusably soft.
    public static int Floor(VideoQuality q) => q switch
    {
        VideoQuality.Tiny => 600_000,
        VideoQuality.Small => 1_000_000,
        VideoQuality.High => 3_000_000,
        _ => 2_000_000,
    };

    /// <summary>Target video bits/s for <paramref name="q"/> at the captured size and fps.</summary>
    public static int VideoBitrate(VideoQuality q, int width, int height, int fps) =>
        (int)Math.Max(Floor(q), Math.Min(int.MaxValue, (long)width * height * fps * BitsPerPixelFrame(q)));
}
