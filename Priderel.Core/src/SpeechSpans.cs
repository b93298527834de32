namespace Priderel.Core;

/// <summary>
/// The stretches of a recording that carry sound. Long silences are cut, keeping a margin at either end, so the
/// recogniser hears only these spans one after another; words timed in heard time map back to source time.
/// </summary>
public sealed class SpeechSpans
{
    private SpeechSpans(List<(double Start, double End)> spans, bool identity) { Spans = spans; Identity = identity; }

    /// <summary>The kept spans in source seconds, in order.</summary>
    public IReadOnlyList<(double Start, double End)> Spans { get; }

    /// <summary>Nothing was cut: heard time is source time.</summary>
    public bool Identity { get; }

    /// <summary>The heard length in seconds.</summary>
    public double Length => Spans.Sum(s => s.End - s.Start);

    /// <summary>Hops under the speech threshold that run for at least <paramref name="minSilence"/> seconds are
    /// silence; each silence is cut but for <paramref name="pad"/> seconds at either end.</summary>
    public static SpeechSpans Plan(LevelEnvelope envelope, double totalSeconds, double minSilence, double pad)
    {
        var db = envelope.Db;
        List<(double Start, double End)> spans = [];
        double from = 0;
        var threshold = db.Count > 0 ? WhisperWords.Threshold(db) : 0;
        for (int i = 0, run = 0; i <= db.Count; i++)
        {
            if (i < db.Count && db[i] < threshold) { run++; continue; }
            // With Hop 0.01 and pad 0.3, silent hops 100 to 399 cut 1.3 s to 3.7 s.
            if (run * envelope.Hop >= minSilence)
            {
                spans.Add((from, (i - run) * envelope.Hop + pad));
                from = Math.Min(totalSeconds, i * envelope.Hop) - pad;
            }
            run = 0;
        }
        if (spans.Count == 0) return new([(0, totalSeconds)], true);
        spans.Add((from, totalSeconds));
        return new(spans, false);
    }

    /// <summary>The samples of the spans, joined.</summary>
    public float[] Cut(float[] samples, int sampleRate)
    {
        int At(double t) => Math.Min(samples.Length, (int)Math.Round(t * sampleRate));
        return Identity ? samples : [.. Spans.SelectMany(s => samples[At(s.Start)..At(s.End)])];
    }

    /// <summary>The word with its heard times moved to source time.</summary>
    public TimedWord ToSource(TimedWord word) => Identity ? word : word with { Start = Source(word.Start), End = Source(word.End) };

    private double Source(double heard)
    {
        foreach (var (start, end) in Spans)
        {
            if (heard <= end - start) return start + heard;
            heard -= end - start;
        }
        return Spans[^1].End + heard;
    }
}
