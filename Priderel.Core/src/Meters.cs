namespace Priderel.Core;

/// <summary>What the microphone feed says about its samples: Analog when it cannot tell, NonZero
/// when buffers carry sound values, DigitalSilence when they are all zeros.</summary>
public enum MicSignal { Analog, NonZero, DigitalSilence }

/// <summary>How a feed's level is read for the stalled-feed check.</summary>
public static class Feed
{
    /// <summary>Digital silence carries no level to compare.</summary>
    public static float Interpret(float level, MicSignal signal) => signal == MicSignal.DigitalSilence ? 0 : level;
}

public static class MicLevelDelta
{
    /// <summary>Below this, a repeated level is ordinary silence rather than a stalled feed.</summary>
    public const float MinChangedPeak = LevelMeter.SilenceFloor;
}

/// <summary>Heliriba ühine loogika.</summary>
public static class LevelMeter
{
    /// <summary>
    /// This equals -60 dB, the bottom of the meter, so Fraction of it is 0. Fraction(0.1) is -20
    /// dB, giving 40/60 ≈ 0.67, and the zone limits 0.9 and 0.98 sit near -6 and -1.2 dB.
    /// </summary>
    public const float SilenceFloor = 0.001f;

    /// <summary>Riba osa 0 ja 1 vahel: -60 dB kuni 0 dB.</summary>
    public static double Fraction(float value) => !(value > 0)
        ? 0
        : Math.Clamp((20 * Math.Log10(Math.Min(value, 1)) + 60) / 60, 0, 1);

    /// <summary>ok=0, kõrge=1, ülekoormus=2.</summary>
    public static int Zone(double fraction) => fraction > 0.98 ? 2 : fraction > 0.9 ? 1 : 0;

    /// <summary>Heli kui detsibellid; vaikus on -120, mitte lõpmatus.</summary>
    public static double Db(float value) => value > 0 ? 20 * Math.Log10(Math.Min(value, 1)) : -120;
}

/// <summary>Mikrofoni tegelik olek: vaigistatud või vale sisend ei peaks jääma nähtamatuks.</summary>
public sealed class MicWatch
{
    /// <summary>
    /// Both limits are in seconds of elapsed time. Quiet comes after 10 s at or below the silence
    /// floor, and NoInput after 2 s without a changed buffer on a NonZero signal.
    /// </summary>
    public const double WarnAfter = 10;
    public const double NoInputAfter = 2;

    public enum State { Ok, Quiet, DigitalSilence, NoInput }

    public State Current { get; private set; } = State.Ok;
    public double NoInputSeconds { get; private set; }

    private double lastHeard, lastNonZero, lastBuffer, lastElapsed;
    private bool warned;
    public const double BackNoticeSeconds = 6;
    private DateTime? backUntil;

    /// <summary>now asendab testides praeguse kellaaja.</summary>
    public bool Update(double elapsed, float level, MicSignal signal = MicSignal.Analog,
                       DateTime? now = null)
    {
        var moment = now ?? DateTime.Now;
        var ok = false;
        // Time that does not move forward is treated as a restart, so the markers reset and an old
        // gap raises no warning.
        if (elapsed <= lastElapsed) { lastHeard = elapsed; lastNonZero = elapsed; lastElapsed = elapsed; }
        else
        {
            // This is measured before lastHeard is updated, so it covers the gap up to this call.
            var wasSilent = elapsed - lastHeard > BackNoticeSeconds;
            if (level > LevelMeter.SilenceFloor) lastHeard = elapsed;

            var fedLevel = Feed.Interpret(level, signal);
            if (fedLevel < MicLevelDelta.MinChangedPeak || lastBuffer < 0 || level != lastBuffer)
                lastNonZero = elapsed;
            lastBuffer = level;
            lastElapsed = elapsed;
            var feedBlocked = signal == MicSignal.NonZero && elapsed - lastNonZero > NoInputAfter;
            // This is true on the one update where sound returns within 2 s after more than 6 s of
            // silence. The next update no longer sees the gap.
            ok = wasSilent && elapsed - lastHeard <= NoInputAfter;
            if (ok) { backUntil = null; warned = false; }
            // The order sets priority: a blocked feed outranks Quiet, which outranks digital
            // silence.
            Current = feedBlocked ? State.NoInput
                : elapsed - lastHeard >= WarnAfter ? State.Quiet
                : signal == MicSignal.DigitalSilence ? State.DigitalSilence
                : State.Ok;
            NoInputSeconds = feedBlocked ? elapsed - lastNonZero : 0;
        }
        // warned is set once per Quiet spell and cleared on leaving it, so the notice deadline is
        // set only at the start of each spell.
        if (Current != State.Quiet) warned = false;
        else if (!warned) { warned = true; backUntil = moment.AddSeconds(BackNoticeSeconds); }
        return ok;
    }
}

/// <summary>Reaalajas hoiatus: Key on tõlkevõti, Args selle argumendid.</summary>
public sealed record LiveWarning(string Key, params object[] Args);

/// <summary>Reaalajas hoiatused mikrofoni oleku ja vaikivate arvuti heli allikate kohta.</summary>
public sealed class SoundWatch
{
    public const double SilentWarningSeconds = 10;

    public MicWatch Mic { get; } = new();
    private readonly Dictionary<int, double> lastHeard = new();

    public (List<LiveWarning> Warnings, bool MicBack) Update(double elapsed, bool micOn, float micLevel,
        MicSignal micSignal, IReadOnlyList<(int? File, float Level, string? Apps)> files, DateTime now)
    {
        var warnings = new List<LiveWarning>();
        var micBack = false;
        if (micOn)
        {
            // The mic watch is fed only while the mic is on.
            micBack = Mic.Update(elapsed, micLevel, micSignal, now);
            switch (Mic.Current)
            {
                case MicWatch.State.NoInput:
                    warnings.Add(new LiveWarning("Mikrofonist ei tule heli – seade ei saada andmeid. Seni salvestub selle asemel vaikus."));
                    break;
                case MicWatch.State.DigitalSilence:
                    warnings.Add(new LiveWarning("Mikrofonist tulevad ainult nullid – see ei ole vaikne tuba, vaid täiesti tühi signaal. Seade on vaigistatud, lahti ühendatud või puudub mikrofoni luba. Hääl ei salvestu."));
                    break;
                case MicWatch.State.Quiet:
                    warnings.Add(new LiveWarning("Mikrofon on olnud 10 sekundit vait. Kas see on vaigistatud või vale seade valitud?"));
                    break;
            }
        }
        foreach (var (file, level, apps) in files)
        {
            // A source without a file number shares the slot of file 1.
            var key = file ?? 1;
            // The first sighting of a source counts as heard, so a newly seen source is not warned
            // about at once.
            if (level > LevelMeter.SilenceFloor || !lastHeard.ContainsKey(key)) lastHeard[key] = elapsed;
            // The warning is added on every update while the source stays silent, not only once.
            if (elapsed - lastHeard[key] >= SilentWarningSeconds) warnings.Add(SilentFileText(file, apps));
        }
        return (warnings, micBack);
    }

    /// <summary>Vaikiva allika hoiatus faili numbri ja mängiva rakenduse järgi.</summary>
    public static LiveWarning SilentFileText(int? file, string? apps) => (file, apps) switch
    {
        (int f, string a) => new LiveWarning("Fail %1$@ (%2$@): ei mängi praegu midagi. Kui vaigistasid lehe, vahelehe või rakenduse enda heli, ei jõua heli ka salvestusse.", f, a),
        (int f, _) => new LiveWarning("Fail %@: arvuti heli on vait. Kui vaigistasid lehe, vahelehe või rakenduse enda heli, ei jõua heli ka salvestusse.", f),
        (_, string a) => new LiveWarning("%@ ei mängi praegu midagi. Kui vaigistasid lehe, vahelehe või rakenduse enda heli, ei jõua heli ka salvestusse.", a),
        _ => new LiveWarning("Arvutist ei kosta heli: ükski rakendus ei mängi praegu midagi."),
    };
}

/// <summary>Salvestuses miksitakse allikad ühele ajajoonele.</summary>
public sealed class MixTimeline
{
    private readonly Dictionary<int, long> sourceEnd = new();
    private readonly List<float> pending = new();

    /// <summary>maxLagMilliseconds on suurim viivitus, mille jooksul hilinevat allikat oodatakse.</summary>
    public MixTimeline(int channels = 2, int sampleRate = 48_000, int maxLagMilliseconds = 250)
    {
        Channels = channels; SampleRate = sampleRate;
        // Casting before multiplying keeps the product in long. The defaults give 48000 * 250 /
        // 1000 = 12000 frames.
        MaxLagSamples = (long)sampleRate * maxLagMilliseconds / 1000;
    }

    public int Channels { get; }
    public int SampleRate { get; }
    public long MaxLagSamples { get; }
    /// <summary>Esimene kaader, mida pole veel välja antud.</summary>
    public long Flushed { get; private set; }
    /// <summary>Liiga hilja tulnud ja ära visatud kaadrid.</summary>
    public long LateFrames { get; private set; }
    /// <summary>Kaadrid, kus segu ületas ±1 ja lõigati.</summary>
    public long ClippedFrames { get; private set; }

    /// <summary>
    /// A new source starts at Flushed, so it does not hold back output that is already past.
    /// </summary>
    public void AddSource(int id) { sourceEnd.TryAdd(id, Flushed); }
    public void RemoveSource(int id) => sourceEnd.Remove(id);

    /// <summary>Liidab allika kaadrid alates start-ist ajajoonele; juba välja antud osa loetakse hiljaks.</summary>
    public void Write(int id, long start, ReadOnlySpan<float> interleaved)
    {
        var frames = interleaved.Length / Channels;
        if (frames == 0) return;

        var lateFrames = 0;
        if (start < Flushed)
        {
            // Example: with Flushed 100, start 90 and 30 frames, 10 frames are dropped as late and
            // the other 20 land at pending offset 0.
            lateFrames = (int)Math.Min(frames, Flushed - start);
            LateFrames += lateFrames;
        }
        var usableStart = start + lateFrames - Flushed;
        var usable = frames - lateFrames;
        var needed = (usableStart + usable) * Channels;
        while (pending.Count < needed) pending.Add(0);

        var ofs = (int)(usableStart * Channels);
        var sourceOfs = lateFrames * Channels;
        for (int i = 0; i < usable * Channels; i++) pending[ofs + i] += interleaved[sourceOfs + i];
        sourceEnd[id] = Math.Max(
            sourceEnd.GetValueOrDefault(id, Flushed),
            start + frames);
    }

    /// <summary>Annab välja kaadrid, mis on kõigilt allikatelt käes või vanemad kui lubatud viivitus;
    /// final annab välja kõik kuni now-ni.</summary>
    public (long StartFrame, float[] Interleaved) Flush(long now, bool final = false)
    {
        // Output waits for the slowest source but never falls more than MaxLagSamples behind now.
        // With no sources, only the lag bound applies.
        var target = final ? now :
            Math.Max(sourceEnd.Count == 0 ? long.MinValue : sourceEnd.Values.Min(),
                     now - MaxLagSamples);
        var frames = target - Flushed;
        if (frames <= 0) return (Flushed, Array.Empty<float>());
        // Frames no source wrote stay zero, which gives silence.
        var samples = new float[frames * Channels];
        var taken = Math.Min(pending.Count, samples.Length);
        for (int i = 0; i < taken; i++) samples[i] = pending[i];
        pending.RemoveRange(0, taken);
        for (int f = 0; f < frames; f++)
        {
            var clipped = false;
            for (int c = 0; c < Channels; c++)
            {
                ref var sample = ref samples[f * Channels + c];
                // Clipping happens after sources are summed, and each clipped frame is counted
                // once however many channels clipped.
                if (sample > 1f) { sample = 1f; clipped = true; }
                else if (sample < -1f) { sample = -1f; clipped = true; }
            }
            if (clipped) ClippedFrames++;
        }
        var start = Flushed;
        Flushed = target;
        // Source ends behind the new Flushed are raised to it, so later minimums start from output
        // already given.
        foreach (var id in sourceEnd.Keys.ToList())
            if (sourceEnd[id] < Flushed) sourceEnd[id] = Flushed;
        return (start, samples);
    }

    /// <summary>Ujukomaproovid 16-bitiseks PCM-iks.</summary>
    public static short[] ToPcm16(ReadOnlySpan<float> samples)
    {
        var pcm = new short[samples.Length];
        for (int i = 0; i < samples.Length; i++)
            pcm[i] = (short)Math.Round(Math.Clamp(samples[i], -1f, 1f) * 32767f);
        return pcm;
    }
}
