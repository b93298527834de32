namespace Priderel.Core;

/// <summary>
/// Whisper per-word timestamps -> phrase groups, checked against a level envelope: phrases with no
/// audible hop are dropped, phrase starts are snapped to sound, and cut points are placed at the
/// quietest hop before regular targets.
/// </summary>
public static class WhisperWords
{
    /// <summary>The minimum pause between two words, in seconds, that starts a new phrase.</summary>
    public const double PhraseGap = 0.5;

    /// <summary>Whisper marks non-speech like a spoken item: "(keyboard clacking)",
    /// "[BLANK_AUDIO]", "*gasp*", "♪", "...". Such tokens, and empty ones, are not speech.</summary>
    public static bool IsNonSpeech(string text)
    {
        var s = text.Trim();
        if (s.Length == 0) return true;
        if ((s.StartsWith('[') && s.EndsWith(']')) || (s.StartsWith('(') && s.EndsWith(')'))
            || (s.StartsWith('*') && s.EndsWith('*'))) return true;
        // Runs of dashes, dots, spaces and note signs such as "..." or "♪♪" are non-speech. Any
        // other character keeps the token as speech.
        return s.All(c => c is ' ' or '-' or '.' or '♪' or '♫');
    }

    /// <summary>Greedy phrases: speech words split at gaps of at least PhraseGap or after a word
    /// that ends a sentence. Bracketed spans, also those running over several tokens, and
    /// non-speech tokens are skipped; a punctuation-only token joins the word before it.</summary>
    public static List<List<TimedWord>> Phrases(IEnumerable<TimedWord> words)
    {
        var phrases = new List<List<TimedWord>>();
        var cur = new List<TimedWord>();
        bool mute = false; // inside a bracketed span that has not closed yet
        foreach (var raw in words)
        {
            var t = raw.Text.Trim();
            if (mute)
            {
                // Once a span is open, the first token ending in ']' or ')' closes it, whichever
                // bracket opened it. That closing token is dropped too.
                if (t.EndsWith(']') || t.EndsWith(')')) mute = false;
                continue;
            }
            if (t.StartsWith('[') || t.StartsWith('('))
            {
                // A token that opens and closes on its own is a whole bracketed item, so only an
                // unclosed opener mutes the tokens after it.
                mute = !(t.EndsWith(']') || t.EndsWith(')'));
                continue;
            }
            if (IsNonSpeech(t)) continue;
            // End is raised to at least Start, so no word has negative length.
            var w = raw with { Text = t, End = Math.Max(raw.End, raw.Start) };
            if (cur.Count > 0)
            {
                var prev = cur[^1];
                // prev.Text may carry a mark joined below, so a word followed by a separate "!" or
                // "?" token ends its phrase. A lone "." token is already dropped as non-speech.
                bool sentenceEnd = prev.Text.Length > 0 && ".!?…".Contains(prev.Text[^1]);
                // The split runs before the punctuation join. A mark that arrives after a pause or
                // a sentence end finds cur empty and becomes a word of its own.
                if (w.Start - prev.End >= PhraseGap || sentenceEnd)
                {
                    phrases.Add(cur);
                    cur = new List<TimedWord>();
                }
            }
            if (cur.Count > 0 && t.All(char.IsPunctuation))
            {
                var last = cur[^1];
                // The joined mark can only stretch the word's End, never shorten it.
                cur[^1] = last with { Text = last.Text + t, End = Math.Max(last.End, w.End) };
                continue;
            }
            cur.Add(w);
        }
        if (cur.Count > 0) phrases.Add(cur);
        return phrases;
    }

    /// <summary>Speech threshold: 12 dB over the 10th percentile dB, floored at -60 dB.</summary>
    internal static float Threshold(List<float> db)
    {
        var s = db.OrderBy(x => x).ToList();
        // With 25 hops, index 2, the third-quietest, is the percentile. A percentile of -40 dB
        // gives -28 dB, and one of -80 dB is floored to -60 dB. An empty list would fail here.
        return Math.Max(s[s.Count / 10] + 12f, -60f);
    }

    /// <summary>A phrase is kept whole when any of its words, widened by 0.1 s on either side,
    /// holds an envelope hop at or above the speech threshold; a phrase that never clears it is
    /// dropped whole, never trimmed. An empty envelope drops every phrase.</summary>
    public static List<List<TimedWord>> DropSilent(IReadOnlyList<IReadOnlyList<TimedWord>> phrases,
        LevelEnvelope envelope)
    {
        var db = envelope.Db;
        if (db.Count == 0) return new List<List<TimedWord>>();
        var threshold = Threshold(db);
        return phrases.Where(p => p.Any(w =>
        {
            // With Hop 0.25, a word from 2.0 to 2.5 s scans hops 7 to 10: 1.9/0.25 truncates to 7,
            // and 2.6/0.25 rounds up to 11, exclusive.
            int a = Math.Max(0, (int)((w.Start - 0.1) / envelope.Hop));
            int b = Math.Min(db.Count, (int)Math.Ceiling((w.End + 0.1) / envelope.Hop));
            for (int i = a; i < b; i++) if (db[i] >= threshold) return true;
            return false;
        })).Select(p => p.ToList()).ToList();
    }

    /// <summary>Moves a phrase's start to 50 ms before the first run of three hops at or above the
    /// speech threshold inside it, when that moves the start by more than 50 ms; the words that
    /// started earlier are pushed to the new start.</summary>
    public static List<List<TimedWord>> SnapToSound(
        IReadOnlyList<IReadOnlyList<TimedWord>> phrases, LevelEnvelope envelope)
    {
        var db = envelope.Db;
        // Words are rewritten only in these copies, so the caller's lists stay untouched.
        var result = phrases.Select(p => p.ToList()).ToList();
        // With 10 hops or fewer, every phrase comes back unsnapped.
        if (db.Count <= 10) return result;
        var threshold = Threshold(db);
        foreach (var phrase in result)
        {
            if (phrase.Count == 0) continue;
            int lo = Math.Max(0, (int)(phrase[0].Start / envelope.Hop));
            int hi = Math.Min(db.Count, (int)Math.Ceiling(phrase[^1].End / envelope.Hop));
            int hit = -1;
            // i + 2 < hi keeps all three hops of the run inside the phrase's span.
            for (int i = lo; i + 2 < hi; i++)
                if (db[i] >= threshold && db[i + 1] >= threshold && db[i + 2] >= threshold) { hit = i; break; }
            if (hit < 0) continue;
            // With Hop 0.25, a phrase from 1.0 s and a hit at hop 8 gives 1.95 s. The Max means a
            // start never moves earlier.
            double start = Math.Max(phrase[0].Start, hit * envelope.Hop - 0.05);
            if (start - phrase[0].Start <= 0.05) continue;
            // Only the leading words that start before the new start move. Their End is raised so
            // that none ends before it starts.
            for (int i = 0; i < phrase.Count && phrase[i].Start < start; i++)
                phrase[i] = phrase[i] with { Start = start, End = Math.Max(phrase[i].End, start) };
        }
        return result;
    }

    /// <summary>Cut points roughly every <paramref name="every"/> seconds: each target lies
    /// <paramref name="every"/> seconds after the previous cut, and the cut is the centre of the
    /// quietest envelope hop in the <paramref name="window"/> seconds before it (the target itself
    /// when no hop lies there). Targets stop once no more than every + window seconds remain.</summary>
    public static List<double> CutPoints(LevelEnvelope envelope, double total,
        double every = 600, double window = 30)
    {
        var cuts = new List<double>();
        var db = envelope.Db;
        // With total 1300, every 600 and window 30, the first target is 600. A cut near 590 then
        // gives a target of 1190. After that only about 120 s remain, which is not over 630, so
        // the loop stops.
        for (double t = 0; total - t > every + window; t = cuts[^1])
        {
            double target = t + every;
            int a = Math.Max(0, (int)((target - window) / envelope.Hop));
            int z = Math.Min(db.Count, (int)(target / envelope.Hop));
            int zi = z - 1;
            for (int j = a; j < z; j++)
                if (db[j] < db[zi]) zi = j;
            // When the envelope ends before the window, z ≤ a, so db is never read and the target
            // is used. Otherwise a hop index becomes its centre: hop 100 at Hop 0.25 gives 25.125
            // s.
            cuts.Add(zi < a ? target : (zi + 0.5) * envelope.Hop);
        }
        return cuts;
    }
}

/// <summary>One recognised word and its time span in seconds.</summary>
public sealed record TimedWord(string Text, double Start, double End);
