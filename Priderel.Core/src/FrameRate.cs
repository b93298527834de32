namespace Priderel.Core;

/// <summary>
/// The changeable screen-recording frame rate.
/// </summary>
public static class FrameRate
{
    public const int Default = 30;

    /// <summary>The highest rate a take uses without the high-quality entitlement.</summary>
    public const int FreeMax = 30;

    public static readonly int[] Choices = [15, 24, 30, 60];

    /// <summary>
    /// Any rate outside Choices, such as 25, 0 or a negative, becomes 30.
    /// </summary>
    public static int Sanitize(int fps) => Array.IndexOf(Choices, fps) >= 0 ? fps : Default;

    /// <summary>The rate a take actually uses — 60 fps without an entitlement writes at
    /// <see cref="FreeMax"/>.</summary>
    public static int Effective(int chosen, bool highQualityAllowed)
    {
        var fps = Sanitize(chosen);
        // Sanitize runs first: 60 without entitlement gives 30, 24 stays 24, and 50 becomes 30
        // whether entitled or not.
        return fps <= FreeMax || highQualityAllowed ? fps : FreeMax;
    }
}

/// <summary>
/// An estimate of one take's size, computed from the target bitrate rather than from a
/// recorded file, so it can be shown before the capture starts.
/// </summary>
public static class SizeEstimate
{
    /// <summary>The audio bits per second added when audio is recorded.</summary>
    public const int MixedAudioBitrate = 192000;

    /// <summary>
    /// Bits per second become bytes, scaled by 1.01. For example, 2,000,000 video plus 192,000
    /// audio for 60 s gives 2,192,000 × 1.01 / 8 × 60 = 16,604,400 bytes.
    /// </summary>
    public static long Bytes(double seconds, long videoBitrate, bool audio) =>
        (long)((videoBitrate + (audio ? MixedAudioBitrate : 0)) * 1.01 / 8 * seconds);

    public static long Bytes(double seconds, int width, int height, int fps, VideoQuality q, bool audio) =>
        Bytes(seconds, VideoQualities.VideoBitrate(q, width, height, fps), audio);

    /// The estimate as the alert phrases it — one decimal at a gigabyte and over, whole
    /// megabytes below it.
    public static string Text(long bytes, string language)
    {
        var megabytes = bytes / 1_000_000.0;
        // The switch is on the unrounded value, so 999,600,000 bytes shows as "1000 MB", not "1,0
        // GB".
        if (megabytes >= 1000)
        {
            // For example, 1,234,000,000 bytes gives "1.2", shown as "1.2 GB" in English and "1,2
            // GB" otherwise.
            var gigabytes = (megabytes / 1000).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            // A decimal point in English, a decimal comma otherwise.
            return (language == "en" ? gigabytes : gigabytes.Replace('.', ',')) + " GB";
        }
        // Halves round up: 12.5 MB shows as "13 MB".
        return Math.Round(megabytes, MidpointRounding.AwayFromZero)
            .ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
    }
}
