// Wholetake.Core/Capture/RecordingSession.cs
// Each source timestamps its own buffers, the pause ledger turns timestamps into track time,
// pauses are removed, overlapping tracks are trimmed, gaps are filled with silence and the parts
// go to SessionWriter. This class takes frames and PCM.

namespace Priderel.Core;

/// <summary>Assembles one recording: video frames and audio sources on a shared, pause-free timeline.</summary>
public sealed class RecordingSession
{
    /// <summary>
    /// Video timestamps are built in units of 1/90000 second before conversion; at 30 fps, slot 45
    /// becomes 45 * 90000 / 30 = 135000, which is 1.5 s.
    /// </summary>
    private const int VideoTimescale = 90000;

    /// <summary>
    /// Timescale of the pause ledger and of every timestamp handed to the writer, so 1.5 s is
    /// 15,000,000 ticks.
    /// </summary>
    private const int TicksPerSecond = 10_000_000;

    /// <summary>At most this many grid slots are filled with a repeated picture in one go.</summary>
    private const int MaxRepeatSlots = 300;

    /// <summary>
    /// One mix shared by all audio sources, addressed by sample frame; Pump flushes whatever is
    /// ready to the writer.
    /// </summary>
    private readonly MixTimeline mix;
    private readonly SessionWriter writer;
    private readonly Lock gate = new();
    private readonly PauseLedger ledger = new(TicksPerSecond);
    /// <summary>
    /// Every video timestamp passes through this one guard, with or without the grid; at Stop its
    /// stats become the video entry.
    /// </summary>
    private readonly TrackGuard videoGuard = new(false, 48000);
    /// <summary>
    /// One guard per audio source id. DeliverAudio indexes this directly, so delivering for an id
    /// never added throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<int, TrackGuard> audioGuards = new();
    /// <summary>
    /// Only sources added while KeepStems is on get a stem, and a stem that fails to write is
    /// removed from here.
    /// </summary>
    private readonly Dictionary<int, StemWriter> stems = new();
    /// <summary>
    /// Delay in sample frames at the mix rate, added to each placement time; an id missing here has
    /// no delay.
    /// </summary>
    private readonly Dictionary<int, long> sourceDelay = new();

    private int cfrFps;
    /// <summary>
    /// First grid slot not yet written or passed over. Frames whose slot is below it are dropped,
    /// and FillSlots repeats pictures from here up to an incoming slot.
    /// </summary>
    private long nextSlot;
    /// <summary>
    /// Last delivered frame, owned by this class and used as the source for repeats. It is disposed
    /// when a newer frame replaces it and at Stop.
    /// </summary>
    private IVideoFrame? lastShared;
    private Func<bool>? backlogProbe;
    /// <summary>
    /// These counters, with longestFill, feed only the grid note that Stop adds to the manifest.
    /// </summary>
    private long droppedBacklog;
    private long repeatedSlots;
    private long droppedSameSlot;
    private long skippedSlots;
    private long skippedAfterStart;
    private long longestFill;
    /// <summary>
    /// Highest slot the guard admitted, or -1 before any. Stop compares it with the final slot to
    /// decide whether one closing picture is needed.
    /// </summary>
    private long lastWrittenSlot = -1;
    private bool keepStems;

    /// <summary>
    /// Parts go into dir through the factory with the .mp4 extension. The mode note is only added
    /// to the manifest here and is not saved by the constructor.
    /// </summary>
    public RecordingSession(string dir, IPartWriterFactory factory, int sampleRate = 48000, int channels = 2)
    {
        writer = new SessionWriter(dir, factory, ".mp4");
        mix = new MixTimeline(channels, sampleRate, 250);
        writer.Manifest.Notes.Add("mode safe (windows)");
    }

    public string Dir => writer.Dir;

    public SessionWriter Writer => writer;

    public bool IsPaused
    {
        get
        {
            lock (gate)
            {
                return ledger.IsPaused;
            }
        }
    }

    public void Prepare()
    {
        lock (gate)
        {
            writer.Prepare();
        }
    }

    /// <summary>
    /// Unlike notes added during delivery or Stop, this and Note save the manifest right after the
    /// change.
    /// </summary>
    public void SetRecordingID(string id)
    {
        lock (gate)
        {
            writer.Manifest.RecordingID = id;
            writer.Save();
        }
    }

    public void Note(string s)
    {
        lock (gate)
        {
            writer.Manifest.Notes.Add(s);
            writer.Save();
        }
    }

    /// <summary>Puts video on a constant frame grid: missing slots repeat the last picture.</summary>
    public void SetConstantFrameRate(int fps)
    {
        lock (gate)
        {
            // Any fps of 1 or more turns the grid on. A value of 0 means frames keep their own
            // times, and WriteSlot's division is only reached with the grid on.
            cfrFps = Math.Max(0, fps);
            // A note is added on every call, so setting the rate twice leaves two grid notes.
            writer.Manifest.Notes.Add($"video: constant {cfrFps} fps grid");
            writer.Save();
        }
    }

    /// <summary>Asks whether the encoder is behind; frames are dropped while it is.</summary>
    public void SetBacklogProbe(Func<bool> backlogged)
    {
        lock (gate)
        {
            // Passing null turns backlog drops off, because Backlogged then reports false.
            backlogProbe = backlogged;
        }
    }

    private bool Backlogged()
    {
        // A probe that throws counts as not behind, so a failing probe never causes frames to be
        // dropped.
        try
        {
            return backlogProbe?.Invoke() ?? false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Needs cfrFps above 0. The slot becomes a 90 kHz time, the guard may reject it, which writes
    /// nothing and leaves lastWrittenSlot unchanged, and the admitted time is converted to writer
    /// ticks.
    /// </summary>
    private void WriteSlot(IVideoFrame frame, long slot)
    {
        long pts = slot * VideoTimescale / cfrFps;
        if (videoGuard.AdmitVideo(pts) is not { } admitted)
        {
            return;
        }

        lastWrittenSlot = Math.Max(lastWrittenSlot, slot);
        writer.WriteVideo(frame, new HostTime(admitted, VideoTimescale).ToTicks(TicksPerSecond));
    }

    /// <summary>
    /// Repeats lastShared into the open slots from nextSlot up to, but not including, upTo, limited
    /// to the last MaxRepeatSlots of them. For example, nextSlot 10 and upTo 400 write slots 100 to
    /// 399: 300 repeats, with 90 slots counted as empty. A failed Share stops the loop early.
    /// Either way, nextSlot ends at upTo.
    /// </summary>
    private void FillSlots(long upTo)
    {
        if (upTo <= nextSlot)
        {
            return;
        }

        long repeated = 0;
        if (lastShared != null)
        {
            for (long slot = Math.Max(nextSlot, upTo - MaxRepeatSlots); slot < upTo; slot++)
            {
                IVideoFrame? copy = lastShared.Share();
                if (copy == null)
                {
                    break;
                }

                using (copy)
                {
                    WriteSlot(copy, slot);
                }

                repeatedSlots++;
                repeated++;
            }
        }

        // Each copy counts as repeated even if the guard turns it away. Empty slots count as after
        // the start only once some slot has already been passed.
        long skipped = upTo - nextSlot - repeated;
        if (skipped > 0)
        {
            skippedSlots += skipped;
            if (nextSlot > 0)
            {
                skippedAfterStart += skipped;
            }
        }

        longestFill = Math.Max(longestFill, repeated);
        nextSlot = upTo;
    }

    /// <summary>
    /// Used for the very first picture, when it lands past slot 0. It back-fills the picture into
    /// earlier slots, at most MaxRepeatSlots of them. For example, slot 500 fills slots 200 to 499
    /// and counts 200 slots as empty. Because nextSlot ends at 500, the following FillSlots call
    /// returns at once. If the first Share fails, nothing changes.
    /// </summary>
    private void FillFirst(IVideoFrame first, long slot)
    {
        long from = Math.Max(0, slot - MaxRepeatSlots);
        long filled = 0;
        for (long s = from; s < slot; s++)
        {
            IVideoFrame? copy = first.Share();
            if (copy == null)
            {
                break;
            }

            using (copy)
            {
                WriteSlot(copy, s);
            }

            repeatedSlots++;
            filled++;
        }

        if (filled == 0)
        {
            return;
        }

        // Slots before from are counted as empty because the fill never reaches them.
        skippedSlots += from;
        longestFill = Math.Max(longestFill, filled);
        nextSlot = from + filled;
    }

    public void AddAudioSource(int id) => AddAudioSource(id, null);

    /// <summary>
    /// Adding an id again replaces its guard, so the old guard's stats are not merged at Stop. A
    /// stem is created only if KeepStems is already on, and it is labelled "audio" when no label is
    /// given.
    /// </summary>
    public void AddAudioSource(int id, string? label)
    {
        lock (gate)
        {
            audioGuards[id] = new TrackGuard(true, mix.SampleRate);
            mix.AddSource(id);
            if (keepStems && !stems.ContainsKey(id))
            {
                stems[id] = new StemWriter(writer.Dir, id, label ?? "audio", mix.Channels);
            }
        }
    }

    /// <summary>Places an audio source later on the timeline, 0 to 1 second.</summary>
    public void SetSourceDelay(int id, double seconds)
    {
        lock (gate)
        {
            // Seconds are clamped to 0 to 1. Zero or a negative value removes any delay without
            // adding a note.
            double delay = Math.Clamp(seconds, 0, 1);
            if (delay <= 0)
            {
                sourceDelay.Remove(id);
                return;
            }

            // For example, 0.12 s at 48000 Hz gives 5760 frames of delay.
            sourceDelay[id] = (long)Math.Round(delay * mix.SampleRate, MidpointRounding.AwayFromZero);
            writer.Manifest.Notes.Add(
                $"camera delay: audio source {id} placed {delay * 1000:F0} ms later (microphone vs camera picture)");
            writer.Save();
        }
    }

    /// <summary>Keep each audio source also as a separate stem file.</summary>
    public bool KeepStems
    {
        get
        {
            lock (gate)
            {
                return keepStems;
            }
        }
        // Turning stems on does not create stems for sources already added. Turning them off does
        // not stop stems that already exist from being written.
        set
        {
            lock (gate)
            {
                if (keepStems == value)
                {
                    return;
                }

                keepStems = value;
                if (value)
                {
                    writer.Manifest.Notes.Add("separate tracks: each source also kept as a stem");
                    writer.Save();
                }
            }
        }
    }

    public IReadOnlyList<string> StemFiles
    {
        get
        {
            lock (gate)
            {
                // Returns a copy of the list, so later changes do not show in it. Stems that were
                // given up are absent.
                return stems.Values.Select(s => s.Path).ToList();
            }
        }
    }

    /// <summary>
    /// Start, Pause and Resume each change the ledger and then write its origin and pauses to the
    /// manifest if they differ.
    /// </summary>
    public void Start(long host)
    {
        lock (gate)
        {
            ledger.Start(host);
            PersistTimeline();
        }
    }

    public void Pause(long host)
    {
        lock (gate)
        {
            ledger.Pause(host);
            PersistTimeline();
        }
    }

    public void Resume(long host)
    {
        lock (gate)
        {
            ledger.Resume(host);
            PersistTimeline();
        }
    }

    public double RecordedSeconds(long host)
    {
        lock (gate)
        {
            return ledger.RecordedSeconds(host);
        }
    }

    /// <summary>
    /// The manifest is saved only when the origin or the pause list has changed. A null list and an
    /// empty list compare as equal, so switching between them causes no save.
    /// </summary>
    private void PersistTimeline()
    {
        var (origin, pauses) = ledger.ToManifestFields();
        Manifest manifest = writer.Manifest;
        if (manifest.HostOrigin == origin
            && (manifest.Pauses ?? new List<PauseRecord>()).SequenceEqual(pauses ?? new List<PauseRecord>()))
        {
            return;
        }

        manifest.HostOrigin = origin;
        manifest.Pauses = pauses;
        writer.Save();
    }

    /// <summary>Takes ownership of the frame: it is disposed here or kept as the last picture.</summary>
    public void DeliverVideo(IVideoFrame frame, long host)
    {
        // The frame is disposed in the finally block on every path, including early returns and
        // exceptions, unless it became lastShared.
        bool kept = false;
        try
        {
            lock (gate)
            {
                // A null recording time means the host time falls in a pause, and the frame is
                // only counted.
                if (ledger.RecordingTime(host) is not { } time)
                {
                    videoGuard.Stats.DroppedPaused++;
                    return;
                }

                if (cfrFps > 0)
                {
                    // Ledger ticks are turned into a slot, and the +0.01 lets a frame arriving a
                    // hair early still take its slot. For example, at 30 fps, 3,333,000 ticks
                    // gives 9.999 + 0.01, so the frame lands in slot 10.
                    long slot = (long)Math.Floor((double)time * cfrFps / ledger.Timescale + 0.01);
                    // That slot was already written or filled, so this extra frame is dropped.
                    if (slot < nextSlot)
                    {
                        droppedSameSlot++;
                        return;
                    }

                    // The frame is dropped and nextSlot jumps past its slot. Slots between the old
                    // nextSlot and this one get no repeats and are not counted as empty.
                    if (Backlogged())
                    {
                        droppedBacklog++;
                        nextSlot = slot + 1;
                        return;
                    }

                    // This runs only for the first picture of the recording, before any slot has
                    // been passed. Afterwards FillSlots repeats the previous picture into any gap.
                    if (lastShared == null && nextSlot == 0 && slot > 0)
                    {
                        FillFirst(frame, slot);
                    }

                    FillSlots(slot);
                    // If the frame can be shared, a copy is written and the frame itself is kept
                    // as lastShared, replacing and disposing the older one. Otherwise the frame is
                    // written directly, disposed in the finally block, and the older picture stays
                    // for repeats.
                    IVideoFrame? copy = frame.Share();
                    if (copy == null)
                    {
                        WriteSlot(frame, slot);
                    }
                    else
                    {
                        using (copy)
                        {
                            WriteSlot(copy, slot);
                        }

                        lastShared?.Dispose();
                        lastShared = frame;
                        kept = true;
                    }

                    nextSlot = slot + 1;
                    return;
                }

                // Without the grid, each frame keeps its own ledger time: ticks are converted to
                // 90 kHz, checked by the guard, then converted back to writer ticks.
                long pts = new HostTime(time, ledger.Timescale).ToTicks(VideoTimescale);
                if (videoGuard.AdmitVideo(pts) is not { } admitted)
                {
                    return;
                }

                writer.WriteVideo(frame, new HostTime(admitted, VideoTimescale).ToTicks(TicksPerSecond));
            }
        }
        finally
        {
            if (!kept)
            {
                frame.Dispose();
            }
        }
    }

    public void DeliverAudio(int id, ReadOnlySpan<float> interleaved, long host)
    {
        lock (gate)
        {
            TrackGuard guard = audioGuards[id];
            int channels = mix.Channels;
            // A trailing partial frame in the buffer, if any, is ignored.
            int frames = interleaved.Length / channels;
            // End of the buffer in ledger ticks. For example, 480 frames at 48000 Hz starting at
            // host 0 end at 100,000.
            long end = host + (long)frames * ledger.Timescale / mix.SampleRate;
            IReadOnlyList<(long, long)> ranges = ledger.IncludedRanges(host, end);
            if (ranges.Count == 0)
            {
                guard.Stats.DroppedPaused++;
                return;
            }

            int written = 0;
            foreach (var (rangeStart, rangeEnd) in ranges)
            {
                // Each unpaused range becomes a frame offset and count within the buffer. With the
                // buffer above and the range [50,000, 100,000), the offset is 240 and the count is
                // min(480 - 240, 240) = 240.
                int offset = (int)Math.Max(0, Math.Round((double)(rangeStart - host) * mix.SampleRate / ledger.Timescale));
                int count = Math.Min(frames - offset,
                    (int)Math.Round((double)(rangeEnd - rangeStart) * mix.SampleRate / ledger.Timescale));
                if (count <= 0 || ledger.RecordingTime(rangeStart) is not { } time)
                {
                    continue;
                }

                // Placement is the range start's track time converted to the mix rate, plus this
                // source's delay.
                long at = new HostTime(time, ledger.Timescale).ToTicks(mix.SampleRate) + sourceDelay.GetValueOrDefault(id);
                if (guard.AdmitAudio(at, count) is not { } admit)
                {
                    continue;
                }

                // The guard may drop Skip frames from the front. The remaining frames are placed
                // at Start + Fill in both the mix and the stem.
                ReadOnlySpan<float> part = interleaved.Slice((offset + admit.Skip) * channels, (count - admit.Skip) * channels);
                mix.Write(id, admit.Start + admit.Fill, part);
                if (stems.TryGetValue(id, out var stem))
                {
                    try
                    {
                        stem.Write(admit.Start + admit.Fill, part);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        // On a write error, the stem is dropped, disposed and deleted if possible,
                        // and its note is added without a save. The source keeps feeding the mix.
                        stems.Remove(id);
                        stem.Dispose();
                        try
                        {
                            File.Delete(stem.Path);
                        }
                        catch (Exception deleteError) when (deleteError is IOException or UnauthorizedAccessException)
                        {
                        }

                        writer.Manifest.Notes.Add("separate tracks: stem " + stem.Label + " given up: " + e.Message);
                    }
                }

                written += count;
            }

            // Frames in paused parts or in ranges the guard rejected count as trimmed. Frames
            // skipped inside an admitted part still count as written.
            if (written < frames)
            {
                guard.Stats.TrimmedSamples += frames - written;
            }

            // Every delivery flushes the mix up to the recorded length at this buffer's host time.
            Pump(host, false);
        }
    }

    public void Pump(long host)
    {
        lock (gate)
        {
            Pump(host, false);
        }
    }

    /// <summary>
    /// The mix is flushed up to the recorded sample frame at host. For example, 2.5 s at 48000 Hz
    /// gives 120000, and audio starting there is stamped 25,000,000 ticks. With no sources, nothing
    /// is flushed. Stop passes final as true for the last flush.
    /// </summary>
    private void Pump(long host, bool final)
    {
        if (audioGuards.Count == 0)
        {
            return;
        }

        long upTo = (long)Math.Floor(ledger.RecordedSeconds(host) * mix.SampleRate);
        var (start, samples) = mix.Flush(upTo, final);
        if (samples.Length == 0)
        {
            return;
        }

        writer.WriteAudio(MixTimeline.ToPcm16(samples), start * TicksPerSecond / mix.SampleRate);
    }

    /// <summary>
    /// The final pause fixes where the recording ends. Only when the ledger is paused and holds an
    /// interval does Stop run the final flush, the grid close, stem finishing and the duration;
    /// otherwise the duration stays null.
    /// </summary>
    public void Stop(long host, bool keepUnfinished = false)
    {
        lock (gate)
        {
            ledger.Pause(host);
            PersistTimeline();
            long? duration = null;
            if (ledger.IsPaused && ledger.Intervals.Count > 0)
            {
                IReadOnlyList<PauseLedger.Interval> intervals = ledger.Intervals;
                // The end is taken as the Start of the ledger's last interval.
                long end = intervals[intervals.Count - 1].Start;
                Pump(end, true);
                if (cfrFps > 0)
                {
                    // Number of grid slots in the recorded length. For example, 10 s at 30 fps
                    // gives 300, so slot 299 is the last one. The 1e-9 keeps a product just under
                    // a whole number from losing a slot.
                    long lastSlot = (long)Math.Floor(ledger.RecordedSeconds(end) * cfrFps + 1e-9);
                    FillSlots(lastSlot);
                    // If the highest admitted slot is still short of the last one, one more copy
                    // is written there so the video spans the full length.
                    if (lastWrittenSlot < lastSlot - 1)
                    {
                        IVideoFrame? copy = lastShared?.Share();
                        if (copy != null)
                        {
                            using (copy)
                            {
                                WriteSlot(copy, lastSlot - 1);
                                repeatedSlots++;
                            }
                        }
                    }
                }

                duration = Units.From(ledger.RecordedSeconds(end));
                // Every stem is finished to the same frame count, for example 480000 for 10 s at
                // 48000 Hz.
                long stemFrames = (long)Math.Floor(ledger.RecordedSeconds(end) * mix.SampleRate);
                foreach (StemWriter stem in stems.Values)
                {
                    stem.Finish(stemFrames);
                }

                if (stems.Count > 0)
                {
                    writer.Manifest.Notes.Add($"separate tracks: {stems.Count} stems, {stemFrames} frames each");
                }

                writer.Manifest.HostEnd = new HostTime(end, ledger.Timescale);
            }

            // As used here, writer stats entry 0 is video and entry 1 is the sum of all audio
            // guards.
            TrackStats[] stats = writer.Stats;
            Merge(stats[0], videoGuard.Stats);
            foreach (TrackGuard guard in audioGuards.Values)
            {
                Merge(stats[1], guard.Stats);
            }

            if (mix.LateFrames > 0)
            {
                writer.Manifest.Notes.Add($"mix: {mix.LateFrames} late audio frames dropped");
            }

            if (mix.ClippedFrames > 0)
            {
                writer.Manifest.Notes.Add($"mix: {mix.ClippedFrames} frames clipped at full scale");
            }

            if (cfrFps > 0)
            {
                writer.Manifest.Notes.Add(
                    $"video grid: {repeatedSlots} pictures repeated (longest run {longestFill}), {droppedSameSlot} extra frames dropped, {skippedSlots} slots empty ({skippedAfterStart} after the first picture), {droppedBacklog} frames dropped while the encoder was behind");
            }

            // The kept picture and the stems are released before Finish. keepUnfinished only
            // changes the status passed to Finish.
            lastShared?.Dispose();
            lastShared = null;
            foreach (StemWriter stem in stems.Values)
            {
                stem.Dispose();
            }

            writer.Finish(duration, keepUnfinished ? "recording" : "finished");
        }
    }

    /// <summary>
    /// Adds g's counters into the target so several guards can share one entry.
    /// </summary>
    private static void Merge(TrackStats into, TrackStats g)
    {
        into.DroppedPaused += g.DroppedPaused;
        into.DroppedLate += g.DroppedLate;
        into.TrimmedSamples += g.TrimmedSamples;
        into.Bumped += g.Bumped;
        into.GapFilledSamples += g.GapFilledSamples;
    }
}

/// <summary>The record modes; their values are the panel's list positions (RecordModes.FromIndex).</summary>
public enum RecordMode { Screen, Window, Area, Camera, Sound }

/// <summary>Record mode choice: labels, order, file extension and start checks.</summary>
public static class RecordModes
{
    public const int SoundPictureSide = 128;

    public const int SoundPictureFps = 30;

    /// <summary>Label key of the mode.</summary>
    public static string LabelKey(RecordMode m) => m switch
    {
        RecordMode.Window => "Aken",
        RecordMode.Area => "Ala",
        RecordMode.Camera => "Kaamera",
        RecordMode.Sound => "Ainult heli",
        _ => "Ekraan",
    };

    /// <summary>
    /// Any index outside 0 to 4 falls back to Screen.
    /// </summary>
    public static RecordMode FromIndex(int i) => i is >= 0 and <= 4 ? (RecordMode)i : RecordMode.Screen;

    /// <summary>Restore last session's mode. A stored window mode falls back to the screen.</summary>
    public static RecordMode Restored(int stored) => FromIndex(stored) == RecordMode.Window
        ? RecordMode.Screen
        : FromIndex(stored);

    /// <summary>Screen, window and area are screen captures.</summary>
    public static bool IsScreen(RecordMode m) => m is RecordMode.Screen or RecordMode.Window or RecordMode.Area;

    /// <summary>Sound only saves m4a, all other modes mp4.</summary>
    public static string Extension(RecordMode m) => m == RecordMode.Sound ? "m4a" : "mp4";

    /// <summary>Why Start cannot be pressed in this mode, <c>null</c> then it can.</summary>
    public static UiText StartProblem(RecordMode m, bool cameraRunning, bool microphone, bool systemAudio)
    {
        // Camera needs a running camera, and Sound needs the microphone or computer audio; every
        // other case returns null.
        switch (m)
        {
            case RecordMode.Camera when !cameraRunning:
                return new UiText("Kaamera salvestamiseks vali realt Kaamera seade.");
            case RecordMode.Sound when !microphone && !systemAudio:
                return new UiText("Ainult heli salvestamiseks lülita sisse mikrofon või arvuti heli.");
            default:
                return null;
        }
    }

    /// <summary>Camera/sound line. Label and note, otherwise nothing (screen).</summary>
    public static (UiText Label, UiText Note)? SourceLine(RecordMode m, string cameraName) => m switch
    {
        RecordMode.Camera => (cameraName == null
            ? new UiText("Kaamerat ei ole valitud")
            : new UiText("Kaamera: %@", [cameraName]),
            new UiText("Salvestan ainult kaamerapilti, mitte ekraani")),
        RecordMode.Sound => (new UiText("Ainult heli (.m4a)"),
            new UiText("Mikrofon ja arvuti heli segatakse üheks failiks")),
        _ => null,
    };

    /// <summary>
    /// Listed in enum value order, so Order[i] equals FromIndex(i) for 0 to 4.
    /// </summary>
    public static readonly RecordMode[] Order =
        [RecordMode.Screen, RecordMode.Window, RecordMode.Area, RecordMode.Camera, RecordMode.Sound];
}

/// <summary>Microphone on the camera file: only when the box is ticked and the microphone is on.</summary>
public static class CameraFileMic
{
    /// <summary>Shown when the microphone for the camera file could not be opened.</summary>
    public const string OpenFailedKey =
        "Kaamerafaili jaoks ei õnnestunud mikrofoni avada: kaamerafail jääb helita, hääl on failis 1.";

    public static bool Wanted(bool boxTicked, bool microphoneOn) => boxTicked && microphoneOn;

    /// <summary>Help line under the box.</summary>
    public static UiText Help(bool microphoneOn) => microphoneOn
        ? new UiText("Kaamerafail saab oma mikrofoniraja. Hääl jääb ka faili 1: "
            + "kui failid kokku paned, kostab see kaks korda.")
        : new UiText("Mikrofon on välja lülitatud: vali kõigepealt mikrofon");

    public static string CardSoundKey(bool mic) => mic ? "pilt" : "ainult pilt";
}

/// <summary>Countdown before Start, in seconds; only the listed choices are allowed.</summary>
public static class RecordCountdown
{
    public static readonly int[] Choices = [0, 3, 5];

    /// <summary>
    /// Any value not in Choices becomes 0. For example, 4 gives 0 and 5 stays 5.
    /// </summary>
    public static int Sanitize(int seconds) =>
        Array.IndexOf(Choices, seconds) < 0 ? 0 : seconds;

    /// <summary>Numbers of countdown steps in order: Steps(3) = [3, 2, 1]. Zero = no steps.</summary>
    public static int[] Steps(int seconds)
    {
        // After sanitizing, 5 gives [5, 4, 3, 2, 1], while 4 becomes 0 and gives an empty array.
        int s = Sanitize(seconds);
        var steps = new int[s];
        for (int i = 0; i < s; i++)
        {
            steps[i] = s - i;
        }

        return steps;
    }
}

/// <summary>
/// Problem reports these in the order it checks them: NotNumbers, MinutesRange, NegativeHours, then
/// Zero or TooLong. None means the fields give a usable time.
/// </summary>
public enum AutoStopProblem { None, NotNumbers, MinutesRange, NegativeHours, Zero, TooLong }

/// <summary>Auto-stop after a set recording time in minutes, at most 24 hours.</summary>
public static class AutoStop
{
    /// <summary>
    /// 1440 minutes.
    /// </summary>
    public const int MaxMinutes = 24 * 60;

    public static bool IsValid(int minutes) => minutes is > 0 and <= MaxMinutes;

    public static int? Sanitize(int? minutes) => minutes is { } m && IsValid(m) ? m : null;

    // Parses one entry field; an empty field counts as valid.
    private static bool TryField(string? text, out int value, out bool empty)
    {
        // Only spaces and tabs are trimmed, and an empty field reads as 0.
        string t = (text ?? "").Trim([' ', '\t']);
        empty = t.Length == 0;
        value = 0;
        if (empty)
        {
            return true;
        }

        // Nine characters always fit in an int, but longer entries are not parsed. Instead the
        // value is set to int.MinValue or int.MaxValue by its sign, and it counts as a number only
        // if the rest is all digits. For example, "99999999999" reads as int.MaxValue and ends as
        // TooLong, not NotNumbers.
        if (t.Length > 9)
        {
            value = t[0] == '-' ? int.MinValue : int.MaxValue;
            return t.AsSpan(t[0] is '+' or '-' ? 1 : 0).IndexOfAnyExcept("0123456789") < 0;
        }

        // Up to nine characters are parsed with an optional sign and the invariant culture.
        return int.TryParse(t, System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>Total minutes from the hour and minute fields, <c>null</c> when not valid.</summary>
    public static int? Minutes(string? hours, string? minutes)
    {
        if (!TryField(hours, out int h, out _) || !TryField(minutes, out int m, out _))
        {
            return null;
        }

        if (h < 0 || m < 0 || m >= 60)
        {
            return null;
        }

        // The sum is kept in a long so a saturated hour field cannot overflow. For example, "1"
        // and "30" give 90, while "24" and "1" give 1441 and so null.
        long total = (long)h * 60 + m;
        return total is > 0 and <= MaxMinutes ? (int)total : null;
    }

    /// <summary>Why the entered time cannot be used.</summary>
    public static AutoStopProblem Problem(string? hours, string? minutes)
    {
        bool hn = TryField(hours, out int hi, out bool he);
        bool mn = TryField(minutes, out int mi, out bool me);
        if (!(hn && mn))
        {
            return AutoStopProblem.NotNumbers;
        }

        // Range checks skip empty fields, and a saturated negative minute value lands here as
        // MinutesRange.
        if (!me && mi is >= 60 or < 0)
        {
            return AutoStopProblem.MinutesRange;
        }

        if (!he && hi < 0)
        {
            return AutoStopProblem.NegativeHours;
        }

        // Once the fields are in range, a null result means either a zero total or one over the
        // limit. For example, two empty fields give Zero, and "25" with "0" gives TooLong.
        return Minutes(hours, minutes) == null
            ? hi * 60L + mi == 0 ? AutoStopProblem.Zero : AutoStopProblem.TooLong
            : AutoStopProblem.None;
    }

    /// <summary>Message for the problem, <c>null</c> when there is none.</summary>
    public static string? ProblemKey(AutoStopProblem p) => p switch
    {
        AutoStopProblem.NotNumbers => "Sisesta tunnid ja minutid numbritena.",
        AutoStopProblem.MinutesRange => "Minuteid saab olla 0–59.",
        AutoStopProblem.NegativeHours => "Tunnid ei saa olla negatiivsed.",
        AutoStopProblem.Zero => "Aeg peab olema pikem kui 0.",
        AutoStopProblem.TooLong => "Kõige pikem on 24 tundi.",
        _ => null,
    };

    /// <summary>Preset choices in minutes.</summary>
    public static readonly int[] Presets = [1, 5, 15, 30, 60, 120, 180];

    /// <summary>"1 h 30 min", "45 min", "2 h".</summary>
    public static string Label(int minutes)
    {
        // For example, 90 gives "1 h 30 min", 45 gives "45 min" and 120 gives "2 h".
        int h = minutes / 60, m = minutes % 60;
        return h == 0 ? $"{m} min" : m == 0 ? $"{h} h" : $"{h} h {m} min";
    }

    /// <summary>Whether the recording has reached the set time.</summary>
    public static bool Due(int? minutes, double recordedSeconds) =>
        minutes is { } m && m > 0 && recordedSeconds >= m * 60d;
}

/// <summary>Rules for recovering an unfinished session.</summary>
public static class RecoveryPolicy
{
    public static readonly TimeSpan LeaseWait = TimeSpan.FromSeconds(30);

    /// <summary>Whether the delivered length reaches the expected one, within 1 second or 1 %.
    /// Without a known expected length it is never complete.</summary>
    public static bool RecoveryComplete(double delivered, double? expected) =>
        expected is { } exp && exp > 0 && delivered > 0 && delivered >= exp - Math.Max(1, exp * 0.01);
}

/// <summary>Result of recovering one session.</summary>
public sealed record RecoveryResult(
    string Session,
    string DeliveredPath,
    double DeliveredSeconds,
    bool PartsKept,
    bool Empty,
    string Error,
    bool ManifestRebuilt = false);
