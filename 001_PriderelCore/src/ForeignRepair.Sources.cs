namespace Priderel.Core;

public static partial class ForeignRepair
{
    /// <summary>Result of verifying a rebuilt file: its duration, and for video and audio what was
    /// decoded and any error.</summary>
    public sealed record Verification(double Duration, int VideoFrames, double VideoSeconds, string VideoError, int AudioTracks, double AudioSeconds, string AudioError);
}
