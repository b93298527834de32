using System.Text.RegularExpressions;

namespace Priderel.Core;

/// <summary>
/// Pure half: what to search for, what to suggest, how to ration it.
/// No pixels, no OCR, no media — those live with the recognizer — so what gets suggested
/// is testable without an OCR binary.
///
/// Three kinds, and not one piece of learning. The product promise is that nothing is learnt
/// from any education content: accuracy comes from these textual patterns and from fixed
/// rules, never from a model trained anywhere and never from the operator's corrections.
/// </summary>
public static partial class SensitiveText
{
    /// <summary>At most this many suggestions are shown; the rest is a count, not a list.</summary>
    public const int MaxSuggestions = 12;

    /// <summary>A OCR box this large of the frame is scenery, not text — matching guards against that.</summary>
    public const double MaxAreaFraction = 0.25;

    /// <summary>The cap on how many frames a clip is recognized at — sampling, not a limit on length.</summary>
    public const int MaxFrames = 40;

    /// <summary>
    /// An address is a local part, an @, and a domain with at least one dot ending in two or more
    /// letters. It has no word boundaries, so it can match inside a longer run of text.
    /// </summary>
    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}")]
    private static partial Regex Email();

    // IBAN is two letters + two digits then 11 to 30 alnum characters, each after an optional
    // space. Anchoring on the country+check is what keeps the digit rule below from also
    // flagging a bare 16-digit run and double-reporting it.
    [GeneratedRegex(@"\b[A-Z]{2}[0-9]{2}(?: ?[A-Z0-9]){11,30}\b")]
    private static partial Regex Iban();

    // A run of 8 or more digits, so an estonian personal code (11) and card number (16) both
    // trip it while times, small counts and years do not. Single spaces and hyphens between
    // the digits are part of the run.
    [GeneratedRegex(@"(?<![0-9])[0-9](?:[ \-]?[0-9]){7,}(?![0-9])")]
    private static partial Regex Digits();

    /// <summary>
    /// This is case-insensitive and matches whole words only. The Estonian words sit beside the
    /// English ones, so an Estonian screen trips it too.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(password|passwd|passcode|pwd|parool|salasõna|pin|token|api[ _\-]?key|secret|otp|cvv|cvc|isikukood)\b")]
    private static partial Regex Keyword();

    /// <summary>
    /// Every suspicious span in a line of text, as [start, length), for a test rather than a
    /// person. A full email in wide on-screen type would otherwise look like a number run,
    /// so a span that overlaps an earlier match is ignored.
    /// </summary>
    public static List<(int Start, int Length, SensitiveKind Kind)> Matches(string s)
    {
        // Spans are half-open, so two spans that only touch do not count as overlapping. For
        // example, (0,5) and (5,3) are kept apart because 5 < 5 is false.
        var found = new List<(int, int, SensitiveKind)>();
        bool Overlaps(int a, int n) => found.Any(r => a < r.Item1 + r.Item2 && r.Item1 < a + n);
        // Emails go in first and are never checked for overlap, so they win over an IBAN or a
        // digit run in the same place.
        foreach (Match m in Email().Matches(s)) found.Add((m.Index, m.Length, SensitiveKind.Email));
        foreach (Match m in Iban().Matches(s))
            if (!Overlaps(m.Index, m.Length)) found.Add((m.Index, m.Length, SensitiveKind.Number));
        // Digits come after IBANs, so a run inside an IBAN already taken is skipped rather than
        // reported twice.
        foreach (Match m in Digits().Matches(s))
            if (!Overlaps(m.Index, m.Length)) found.Add((m.Index, m.Length, SensitiveKind.Number));
        // Only the first keyword in the line is used.
        var kw = Keyword().Match(s);
        // The value itself is the thing to redact, and it usually comes after the word; the
        // rest of the line is the best guess for where it is.
        if (kw.Success)
        {
            var start = kw.Index;
            // The keyword span runs to the end of the line. It replaces every earlier span it
            // overlaps, so in "PIN 1234 5678" one Keyword span of length 13 stands instead of a
            // Number span.
            var len = s.Length - kw.Index;
            found.RemoveAll(r => r.Item1 < start + len && start < r.Item1 + r.Item2);
            found.Add((start, len, SensitiveKind.Keyword));
        }
        // Spans were gathered kind by kind, so they are sorted by position before returning.
        return found.OrderBy(r => r.Item1).ToList();
    }

    /// <summary>
    /// Turns recognized words into cover rectangles, as fractions of the frame. Matching is
    /// done on the line's text but positions come from the words themselves: OCR joins a line
    /// with single spaces, so walking back along the words is both cheap and exact.
    /// </summary>
    /// <param name="lines">One entry per line of recognized words.</param>
    /// <param name="width">Frame size, in pixels, the boxes are measured against.</param>
    public static List<SensitiveHit> Find(
        IEnumerable<IReadOnlyList<OcrWordBox>> lines, int width, int height, double? t = null)
    {
        var hits = new List<SensitiveHit>();
        // A frame with no size gives no hits, which also keeps the divisions below away from zero.
        if (width <= 0 || height <= 0) return hits;
        foreach (var line in lines)
        {
            if (line.Count == 0) continue;
            // Where each word's first character is, so a match's span in the line can be
            // given back to the words it came from.
            var text = new System.Text.StringBuilder();
            var at = new List<(int Start, int End)>();
            foreach (var bit in line)
            {
                // Words are joined with exactly one space, so each word's span is known. For
                // example, "PIN" and "1234" get (0,3) and (4,8).
                if (text.Length > 0) text.Append(' ');
                at.Add((text.Length, text.Length + bit.Text.Length));
                text.Append(bit.Text);
            }
            var joined = text.ToString();
            foreach (var (start, length, kind) in Matches(joined))
            {
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                // A word that overlaps the match at all adds its whole box, so a partly matched
                // word is covered entirely.
                for (var i = 0; i < line.Count; i++)
                    if (at[i].End > start && at[i].Start < start + length)
                    {
                        var b = line[i];
                        x0 = Math.Min(x0, b.X);
                        y0 = Math.Min(y0, b.Y);
                        x1 = Math.Max(x1, b.X + b.W);
                        y1 = Math.Max(y1, b.Y + b.H);
                    }
                // If no word overlapped, the bounds are still at MaxValue and MinValue and this
                // skips the match, along with zero-size boxes.
                if (x1 <= x0 || y1 <= y0) continue;
                // Pad, because box geometry comes from recognizer heatmaps; sizing by height
                // keeps descender/cap estimates from under-covering text.
                var padY = (y1 - y0) * 0.30;
                var padX = padY;
                // The rectangle is clamped to the frame, so it always stays within 0..1.
                var px0 = Math.Max(0, (x0 - padX) / width);
                var py0 = Math.Max(0, (y0 - padY) / height);
                var px1 = Math.Min(1, (x1 + padX) / width);
                var py1 = Math.Min(1, (y1 + padY) / height);
                if (px1 <= px0 || py1 <= py0) continue;
                if ((px1 - px0) * (py1 - py0) > MaxAreaFraction) continue;
                hits.Add(SensitiveHit.Make(kind, joined.Substring(start, length),
                    px0, py0, px1 - px0, py1 - py0,
                    t ?? 0, t ?? double.MaxValue));
            }
        }
        return hits;
    }

    /// <summary>
    /// The instants to look at. A cap on how many are decoded and OCR'd, not a limit on
    /// length: frames spread over the clip, never a chat from the syllabus dropped for being
    /// late. Almost nothing useful is only on screen in the opening seconds; almost anything
    /// private is somewhere in the middle of a half-hour of teaching.
    /// </summary>
    /// <returns>The instants, and the step between them.</returns>
    public static (List<double> Instants, double Step) Instants(double duration)
    {
        // A clip with no duration gets one look at 0, with a step of 1.
        if (duration <= 0) return (new List<double> { 0 }, 1);
        // The step is never under one second. 1800 s gives a step of 45 and 40 instants, while 20
        // s gives a step of 1 and 20 instants.
        var step = Math.Max(1, duration / MaxFrames);
        // The very first frame is almost always a black frame, so start a little in.
        var from = Math.Min(MaxAreaFraction, duration / 2);
        var spread = new List<double>();
        for (var t = from; t < duration && spread.Count < MaxFrames; t += step)
            spread.Add(t);
        return (spread, step);
    }

    /// <summary>
    /// Intersection over union of two rectangles, as fractions. Two OCR passes, or two
    /// neighbouring frames, that both say where a card number is must not become two cover
    /// rectangles drawn on top of each other; same text in a different place stays apart.
    /// </summary>
    public static double Iou(double ax, double ay, double aw, double ah,
                             double bx, double by, double bw, double bh)
    {
        var x0 = Math.Max(ax, bx);
        var y0 = Math.Max(ay, by);
        var x1 = Math.Min(ax + aw, bx + bw);
        var y1 = Math.Min(ay + ah, by + bh);
        // Disjoint or merely touching rectangles give 0, and the divide below is never reached for
        // them.
        if (x1 <= x0 || y1 <= y0) return 0;
        var inter = (x1 - x0) * (y1 - y0);
        // Two unit squares overlapping by half give 0.5 / 1.5 = 1/3.
        return inter / (aw * ah + bw * bh - inter);
    }

    private static double Iou(SensitiveHit a, SensitiveHit b)
        => Iou(a.X, a.Y, a.W, a.H, b.X, b.Y, b.W, b.H);

    /// <summary>
    /// One suggestion per thing on screen, ranked, capped.
    /// </summary>
    public static (List<SensitiveHit> Hits, int Hidden) Merge(
        IEnumerable<SensitiveHit> hits, double step, double duration)
    {
        var kept = new List<SensitiveHit>();
        // Time first, then position, so the order does not depend on how the hits came in.
        foreach (var h in hits.OrderBy(h => h.Start).ThenBy(h => h.Y).ThenBy(h => h.X))
        {
            // The newest kept hit of the same kind matches when it overlaps by more than 0.3 IoU
            // and this one starts within 1.5 steps of its end. The epsilon absorbs rounding in the
            // summed instants.
            var i = kept.FindLastIndex(x => x.Kind == h.Kind && Iou(x, h) > 0.3 && h.Start - x.End <= step * 1.5 + 1e-6);
            if (i >= 0)
            {
                // The same line OCR'd in neighbouring frames becomes one suggestion that
                // covers every sighting, not one rectangle per frame.
                var x = kept[i];
                // The merged box is the bounding box of both, so it covers every sighting.
                var x0 = Math.Min(x.X, h.X); var y0 = Math.Min(x.Y, h.Y);
                kept[i] = x with
                {
                    End = Math.Max(x.End, h.End),
                    X = x0, Y = y0,
                    W = Math.Max(x.X + x.W, h.X + h.W) - x0,
                    H = Math.Max(x.Y + x.H, h.Y + h.H) - y0,
                };
            }
            else kept.Add(h);
        }
        // Widen each suggestion by a step on either side, so a cover never stops the instant
        // OCR loses the line.
        kept = kept.Select(h => h with
        {
            Start = Math.Max(0, h.Start - step),
            End = Math.Min(duration, h.End + step),
        }).ToList();
        // Ranking here is time then position. The earliest suggestions are shown, and the rest are
        // only counted.
        return (kept.Take(MaxSuggestions).ToList(), Math.Max(0, kept.Count - MaxSuggestions));
    }

    /// <summary>
    /// The suggestions a person is shown, and a count of the rest. Covering everything would
    /// be "spray": the operator cannot tell a card number from a page number, and censoring
    /// the wrong thing on a tuition video is the whole disaster.
    /// </summary>
    public static (List<SensitiveHit> Shown, int Hidden) Limit(List<SensitiveHit> all)
    {
        return (all.Take(MaxSuggestions).ToList(), Math.Max(0, all.Count - MaxSuggestions));
    }

    /// <summary>
    /// Hits not already drawn over. Generic: the suggestions go in, whatever is still to
    /// censor comes out, and no caller needs to know how any hit was ticked.
    /// </summary>
    public static List<SensitiveHit> NotCovered(
        IEnumerable<SensitiveHit> hits, IEnumerable<(double X, double Y, double W, double H)> regions)
        => hits.Where(h => !regions.Any(r => Iou(r.X, r.Y, r.W, r.H, h.X, h.Y, h.W, h.H) > 0.5)).ToList();
}
