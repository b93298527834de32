namespace Priderel.Core;

/// <summary>
/// Chooses whether a take records in HEVC, and why it falls back to H.264 when HEVC was
/// wanted: no HEVC encoder on the machine, or HEVC not usable with crash-safe segmented
/// recording.
/// </summary>
public static class VideoCodec
{
    /// <summary>Why a take wanted HEVC but drew H.264.</summary>
    public enum Why { None, NoEncoder, NotCrashSafe }

    /// <summary>
    /// What to do this launch: use HEVC, and if not, the reason to report. A user who set
    /// H.264 wants it, so that run is not a "choice" to explain.
    /// </summary>
    public static (bool UseHevc, Why Why) Choose(bool wanted, bool encoderPresent, bool crashSafeHevc)
    {
        // The checks run in order. With no encoder and no crash-safe HEVC, the reason given is
        // NoEncoder.
        if (!wanted) return (false, Why.None);
        if (!encoderPresent) return (false, Why.NoEncoder);
        if (!crashSafeHevc) return (false, Why.NotCrashSafe);
        return (true, Why.None);
    }

    /// The catalogue key of the note explaining a fallback to H.264; empty when there is none.
    public static string NoteKey(Why why) => why switch
    {
        Why.NoEncoder => "Selles arvutis pole HEVC-kodeerijat, seega salvestatakse H.264-ga.",
        Why.NotCrashSafe => "Windowsis salvestatakse H.264 vormingus, sest tõrkekindel osade kaupa salvestamine HEVC-d ei toeta.",
        _ => "",
    };
}
