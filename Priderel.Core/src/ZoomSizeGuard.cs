namespace Priderel.Core;

using System;

/// <summary>
/// Holds an export's video to the weight of its source.
/// </summary>
public static class ZoomSizeGuard
{
    /// <summary>How much the output's video may weigh relative to the source's share of the same duration.</summary>
    public const double Promise = 1.2;

    public const double FirstPassFactor = 1.0;

    /// <summary>How far above the source's rate a re-encode may go.</summary>
    public const double CeilingFactor = 1.3;

    public const double CeilingWindow = 1.0;

    /// <summary>
    /// The video bytes an export of the given length may write: the source's
    /// share of that length times <see cref="Promise"/>, and never less than
    /// 200 kbit/s.
    /// </summary>
    public static long AllowedVideoBytes(long sourceVideoBytes, double sourceSeconds, double exportedSeconds)
    {
        // 25,000 bytes per second is 200 kbit/s.
        double floor = 25_000 * exportedSeconds;
        // With no source length, the whole source counts. A 100 MB source of 600 s, exported for
        // 300 s, is allowed 50 MB * 1.2 = 60 MB.
        double share = sourceSeconds > 0 ? exportedSeconds / sourceSeconds : 1;
        return (long)Math.Max(sourceVideoBytes * share * Promise, floor);
    }

    /// <summary>True when the first encode outgrew its allowance.</summary>
    public static bool NeedsSecondPass(long outVideoBytes, long allowed) => outVideoBytes > allowed;

    /// <summary>The highest rate a re-encode may use: the source's rate times <see cref="CeilingFactor"/>, at least 200 kbit/s.</summary>
    public static int Ceiling(double sourceVideoBitrate)
        => Math.Max(200_000, (int)(sourceVideoBitrate * CeilingFactor));
}
