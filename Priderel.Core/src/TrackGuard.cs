namespace Priderel.Core;

/// <summary>
/// Keeps a track's packets in order before they are written: video ticks
/// must rise, audio samples must follow on from the last block.
/// </summary>
public sealed class TrackGuard
{
    public TrackStats Stats { get; } = new();

    /// <summary>
    /// The container timescale video ticks count in.
    /// </summary>
    public const int VideoTimescale = 90_000;

    /// <summary>
    /// How far, in samples, an audio block may start off the previous block's
    /// end and still be taken as arithmetic noise and joined exactly.
    /// </summary>
    public const long AudioSlack = 480;

    public TrackGuard(bool isAudio, int sampleRate = 48_000)
    {
        IsAudio = isAudio;
        SampleRate = sampleRate;
    }

    public bool IsAudio { get; }
    public int SampleRate { get; }

    long? lastVideoTick;
    long? audioEnd;

    /// <summary>
    /// Admit a packet by its absolute clock PTS. A packet slightly behind the
    /// previous one is bumped one tick forward past it. Anything further back
    /// is dropped whole.
    /// </summary>
    public long? AdmitVideo(long tick)
    {
        if (lastVideoTick is not { } last) { lastVideoTick = tick; return tick; }
        if (tick > last) { lastVideoTick = tick; return tick; }
        // 180 ticks is 2 ms at 90 kHz. An equal tick also lands here, and a packet 100 ticks
        // behind goes out at last+1.
        if (last - tick < 180)
        {
            Stats.Bumped++;
            lastVideoTick = last + 1;
            return last + 1;
        }
        Stats.DroppedLate++;
        return null;
    }

    /// <summary>
    /// Skip is the number of head samples to discard. Start is where writing resumes. Fill is the
    /// silence written there before the block.
    /// </summary>
    public readonly record struct AudioAdmit(int Skip, long Start, int Fill);

    /// <summary>
    /// Admit an audio block by its start sample. A block close to the previous
    /// end is joined exactly; a gap is filled with silence; an overlap is
    /// trimmed from the block's head, and a block wholly overlapped is dropped.
    /// </summary>
    public AudioAdmit? AdmitAudio(long startSample, int count)
    {
        if (count <= 0) return null;
        if (audioEnd is not { } end) { audioEnd = startSample + count; return new AudioAdmit(0, startSample, 0); }
        var delta = startSample - end;
        // 480 samples is 10 ms at 48 kHz. The block is laid at the previous end, so small drift is
        // absorbed and never accumulated.
        if (Math.Abs(delta) <= AudioSlack)
        {
            audioEnd = end + count;
            return new AudioAdmit(0, end, 0);      // arithmetic-noise level — accept
        }
        if (delta > 0)
        {
            // A gap, filled with silence.
            Stats.GapFilledSamples += (int)delta;
            // With the end at 1000 and a block at 2000, 1000 silent samples go at 1000, then the
            // block.
            audioEnd = startSample + count;
            return new AudioAdmit(0, end, (int)delta);
        }
        var overlap = -delta;
        // A wholly overlapped block counts as dropped, and its samples count as trimmed.
        if (overlap >= count)
        {
            // Entirely the samples we already have.
            Stats.DroppedLate++;
            Stats.TrimmedSamples += count;
            return null;
        }
        // Skip the overlapping head; the rest continues where the track ends.
        Stats.TrimmedSamples += (int)overlap;
        // With the end at 1000 and a block of 960 at 400, the first 600 are skipped and 360 are
        // written at 1000, so the end becomes 1360.
        audioEnd = startSample + count;
        return new AudioAdmit((int)overlap, end, 0);
    }
}

public sealed class TrackStats
{
    public int Written { get; set; }
    public int DroppedPaused { get; set; }
    public int DroppedLate { get; set; }
    public int TrimmedSamples { get; set; }
    public int Bumped { get; set; }
    public int QueueDropped { get; set; }

    /// <summary>
    /// Captured but past this track's media ceiling and discarded.
    /// </summary>
    public int DroppedOverCeiling { get; set; }
    public int GapFilledSamples { get; set; }
    public int MissingInFile { get; set; }

    /// <summary>
    /// A snapshot copy, for reporting. The guard keeps accumulating after a
    /// snapshot is taken.
    /// </summary>
    public TrackStats Clone() => (TrackStats)MemberwiseClone();
}
