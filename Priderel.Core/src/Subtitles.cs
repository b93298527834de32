/*
 * Turns word-timed segments into subtitle cues, renders them as SRT, WebVTT and paragraph text,
 * and writes them beside a media file. It also scores shown text against a reference by word error
 * rate and shifts word timings using a per-frame envelope. Cues drives the main chain: each
 * segment is cut into chunks at pauses or sentence ends, BalancedSplit recursively halves any
 * chunk that Fits rejects, Wrap lays each part out as one or two lines, and a final pass enforces
 * a minimum duration without overlap. Write runs Cues and then saves each sidecar named by
 * Sidecars through WriteAtomic. All length checks go through Chars, so a letter plus its combining
 * marks counts as one character.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Priderel.Core
{
    /// <summary>One subtitle: its time span in seconds and its text.</summary>
    public sealed record SubtitleCue(double Start, double End, string Text);

    /// <summary>
    /// Subtitle engine: timed cues from aligned words with line/duration rendering rules,
    /// SRT/VTT/plain-text writers, shown-text normalization + WER, and energy-onset
    /// refinement. Char counting is grapheme-aware for CJK/Arabic.
    /// </summary>
    public static class Subtitles
    {
        /// <summary>
        /// Defaults are 42 characters per line, 2 lines, 6 s longest cue, a 0.8 s silence that
        /// forces a break, and 0.7 s shortest display time.
        /// </summary>
        public sealed record Rules(
            int LineChars = 42,
            int MaxLines = 2,
            double MaxDuration = 6.0,
            double PauseBreak = 0.8,
            double MinDuration = 0.7);

        private static readonly Rules Default = new();
        private static readonly UTF8Encoding Utf8NoBom = new(false);

        /// <summary>
        /// Counts text elements rather than UTF-16 units, so "e" followed by a combining accent
        /// counts as 1 where Length would give 2.
        /// </summary>
        public static int Chars(string s) => new StringInfo(s).LengthInTextElements;

        private static string LastChar(string s)
        {
            // An empty string yields "", which every caller filters out with a Length > 0 test
            // before matching punctuation.
            if (s.Length == 0) return "";
            var e = StringInfo.GetTextElementEnumerator(s);
            string last = "";
            while (e.MoveNext()) last = (string)e.Current;
            return last;
        }

        /// <summary>
        /// Cue construction: per-segment chunks (pause >= PauseBreak, or sentence-final punctuation
        /// once the chunk spans 1.5 s), balanced split whenever a chunk does not fit the rules,
        /// two-line wrapped text, min duration with overlap suppression.
        /// </summary>
        public static List<SubtitleCue> Cues(IEnumerable<IReadOnlyList<TimedWord>> segments, Rules? rules = null)
        {
            var r = rules ?? Default;
            var cues = new List<SubtitleCue>();
            foreach (var ssRaw in segments)
            {
                // Only spaces and tabs are trimmed for this test; the kept words keep their text
                // unchanged.
                var ss = ssRaw.Where(w => w.Text.Trim(' ', '\t').Length > 0).ToList();
                var chunks = new List<List<TimedWord>>();
                var cur = new List<TimedWord>();
                foreach (var w in ss)
                {
                    if (cur.Count > 0)
                    {
                        var first = cur[0];
                        var last = cur[^1];
                        string ch = LastChar(last.Text);
                        bool punct = ch.Length > 0 && ".!?…".Contains(ch, StringComparison.Ordinal);
                        // A gap breaks the chunk, e.g. last end 3.0 and next start 3.9 gives 0.9
                        // >= 0.8. Punctuation also breaks it once the chunk spans at least 1.5 s,
                        // e.g. "ok." ending at 2.6 in a chunk that began at 1.0. Only the final
                        // text element is tested, so "ok.)" does not break.
                        if (w.Start - last.End >= r.PauseBreak || (punct && last.End - first.Start >= 1.5))
                        {
                            chunks.Add(cur);
                            cur = new List<TimedWord>();
                        }
                    }
                    cur.Add(w);
                }
                if (cur.Count > 0) chunks.Add(cur);

                foreach (var chunk in chunks)
                    foreach (var part in BalancedSplit(chunk, r))
                    {
                        if (part.Count == 0) continue;
                        var first = part[0];
                        var last = part[^1];
                        // The end is raised to at least 0.01 s past the start so that zero-length
                        // words still give a positive span.
                        cues.Add(new SubtitleCue(first.Start,
                            Math.Max(last.End, first.Start + 0.01),
                            Wrap(string.Join(" ", part.Select(x => x.Text)), r)));
                    }
            }
            // Cues from different segments can interleave, so they are sorted by start before the
            // next cue is looked up; OrderBy keeps ties in insertion order.
            cues = cues.OrderBy(c => c.Start).ToList();
            for (int i = 0; i < cues.Count; i++)
            {
                double nextStart = i + 1 < cues.Count ? cues[i + 1].Start : double.PositiveInfinity;
                var c = cues[i];
                var end = c.End;
                // Example: a cue from 2.0 to 2.3 with a 0.7 s minimum and the next cue at 2.5 ends
                // at min(2.7, 2.5) = 2.5.
                if (end - c.Start < r.MinDuration)
                    end = Math.Min(c.Start + r.MinDuration, nextStart);
                // This also trims cues that were already long enough; when two cues share a start,
                // the first ends up with End equal to Start.
                if (end > nextStart) end = nextStart;  // never overlap
                cues[i] = c with { End = end };
            }
            return cues;
        }

        /// <summary>
        /// A single word always fits, whatever its length or span, which is what ends
        /// BalancedSplit's recursion. Wrap yields at most two lines, so FitsLines checks only those
        /// two lines even when MaxLines is higher.
        /// </summary>
        private static bool Fits(List<TimedWord> ws, Rules r)
        {
            if (ws.Count == 0) return true;
            var text = string.Join(" ", ws.Select(w => w.Text));
            return ws.Count == 1
                || (ws[^1].End - ws[0].Start <= r.MaxDuration
                    && Chars(text) <= r.LineChars * r.MaxLines
                    && FitsLines(text, r));
        }

        /// <summary>
        /// Picks the cut that makes the longer half shortest; on a tie the earlier index wins. Both
        /// halves are split again until each fits, and recursion ends because each half is strictly
        /// shorter and a single word always fits.
        /// </summary>
        private static List<List<TimedWord>> BalancedSplit(List<TimedWord> ws, Rules r)
        {
            if (Fits(ws, r)) return new List<List<TimedWord>> { ws };
            int best = int.MaxValue;
            int bestI = 1;
            for (int i = 1; i < ws.Count; i++)
            {
                int l1 = Chars(string.Join(" ", ws.Take(i).Select(w => w.Text)));
                int l2 = Chars(string.Join(" ", ws.Skip(i).Select(w => w.Text)));
                int score = Math.Max(l1, l2);
                var lastLeft = LastChar(ws[i - 1].Text);
                // A cut after a word ending in a comma, semicolon or colon gets an 8-character
                // bonus. For "well, we can go" the cut after "well," scores max(5, 9) - 8 = 1 and
                // beats every other cut.
                if (lastLeft.Length > 0 && ",;:".Contains(lastLeft, StringComparison.Ordinal)) score -= 8;
                if (score < best) { best = score; bestI = i; }
            }
            var result = BalancedSplit(ws.Take(bestI).ToList(), r);
            result.AddRange(BalancedSplit(ws.Skip(bestI).ToList(), r));
            return result;
        }

        /// <summary>
        /// Text already within LineChars, or a single word, is returned unchanged. Otherwise a
        /// single newline is placed where the longer line is shortest; either line can still exceed
        /// LineChars, and runs of spaces collapse to one.
        /// </summary>
        public static string Wrap(string text, Rules? rules = null)
        {
            var r = rules ?? Default;
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (Chars(text) <= r.LineChars || words.Length <= 1) return text;
            int best = int.MaxValue;
            int breakAt = 1;
            for (int i = 1; i < words.Length; i++)
            {
                int worst = Math.Max(Chars(string.Join(" ", words.Take(i))),
                                     Chars(string.Join(" ", words.Skip(i))));
                if (worst < best) { best = worst; breakAt = i; }
            }
            return string.Join(" ", words.Take(breakAt)) + "\n" + string.Join(" ", words.Skip(breakAt));
        }

        private static bool FitsLines(string text, Rules r)
        {
            var wrapped = Wrap(text, r);
            return wrapped.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                          .All(l => Chars(l) <= r.LineChars);
        }

        public static string Timestamp(double t, char separator)
        {
            // Negative times clamp to 0 and are rounded to the millisecond. For example, 75.5
            // gives 75500 ms and "00:01:15,500". Hours are not capped, so runs past 99 hours print
            // three digits.
            long ms = (long)Math.Round(Math.Max(0, t) * 1000.0, MidpointRounding.AwayFromZero);
            long h = ms / 3_600_000, m = ms / 60_000 % 60, s = ms / 1000 % 60, rem = ms % 1000;
            return string.Create(CultureInfo.InvariantCulture, $"{h:00}:{m:00}:{s:00}{separator}{rem:000}");
        }

        /// <summary>
        /// Cues are numbered from 1. Each block ends in "\n" and the join adds another, which
        /// leaves one blank line between blocks.
        /// </summary>
        public static string Srt(IReadOnlyList<SubtitleCue> cues) => string.Join("\n", cues.Select((c, i) =>
            $"{i + 1}\n{Timestamp(c.Start, ',')} --> {Timestamp(c.End, ',')}\n{c.Text}\n"));

        /// <summary>
        /// WebVTT needs the header and a blank line before the first cue; its cues carry no numbers
        /// and use '.' before milliseconds.
        /// </summary>
        public static string Vtt(IReadOnlyList<SubtitleCue> cues) => "WEBVTT\n\n" + string.Join("\n",
            cues.Select(c => $"{Timestamp(c.Start, '.')} --> {Timestamp(c.End, '.')}\n{c.Text}\n"));

        /// <summary>
        /// Unlike Cues, words are not filtered and no wrapping is applied; each segment's words are
        /// joined with spaces.
        /// </summary>
        public static string PlainText(IEnumerable<IReadOnlyList<TimedWord>> segments)
        {
            var paragraphs = new List<string>();
            var buffer = new List<string>();
            double? lastEnd = null;
            foreach (var ssRaw in segments)
            {
                var ss = ssRaw.ToList();
                if (ss.Count == 0) continue;
                // A new paragraph starts when the next non-empty segment begins at least 2.0 s
                // after the previous one ended, in input order rather than time order.
                if (lastEnd is { } le && ss[0].Start - le >= 2.0 && buffer.Count > 0)
                {
                    paragraphs.Add(string.Join(" ", buffer));
                    buffer = new List<string>();
                }
                buffer.Add(string.Join(" ", ss.Select(w => w.Text)));
                lastEnd = ss[^1].End;
            }
            if (buffer.Count > 0) paragraphs.Add(string.Join(" ", buffer));
            // Paragraphs are separated by a blank line, and the result always ends in "\n", so
            // empty input returns just "\n".
            return string.Join("\n\n", paragraphs) + "\n";
        }

        /// <summary>Sidecar naming: &lt;stem&gt;.srt/.vtt/.txt next to the media file.</summary>
        public static (string Srt, string Vtt, string Transcript) Sidecars(string media)
        {
            // Only the last extension is replaced, so "/v/a.b.mp4" maps to "/v/a.b.srt". A null
            // directory becomes "", which leaves a bare stem.
            var dir = Path.GetDirectoryName(media) ?? "";
            var stem = Path.GetFileNameWithoutExtension(media);
            var baseName = Path.Combine(dir, stem);
            return (baseName + ".srt", baseName + ".vtt", baseName + ".txt");
        }

        public static List<string> ExistingSidecars(string media)
        {
            var (srt, vtt, txt) = Sidecars(media);
            return new[] { srt, vtt, txt }.Where(File.Exists).ToList();
        }

        /// <summary>
        /// A transcript alone does not count; only an existing .srt or .vtt does.
        /// </summary>
        public static bool HasSubtitles(string media) =>
            ExistingSidecars(media).Any(p => !p.EndsWith(".txt", StringComparison.OrdinalIgnoreCase));

        private static void WriteAtomic(string path, string text)
        {
            // The temporary file sits in the target's directory under a dot-prefixed name with 8
            // random hex characters. CreateNew throws rather than reuse a name that already
            // exists.
            string tmp = Path.Combine(Path.GetDirectoryName(path) ?? "",
                "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
            try
            {
                using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write))
                {
                    var bytes = Utf8NoBom.GetBytes(text);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(flushToDisk: true);  // no partial file visible to readers
                }
                // The complete temporary file replaces any existing target in one move.
                File.Move(tmp, path, overwrite: true);
            }
            finally
            {
                // If writing or moving threw, the leftover temporary file is removed. Cleanup
                // errors are ignored so that the original exception propagates.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>Write the cue set derived from aligned segments.</summary>
        public static List<string> Write(IReadOnlyList<IReadOnlyList<TimedWord>> segments, string media, bool transcript)
        {
            // The files are written in order SRT, VTT, then the transcript. If a later write
            // throws, the earlier files stay on disk, and the transcript is built from the raw
            // segments rather than from the cues.
            var cues = Cues(segments);
            var (srt, vtt, txt) = Sidecars(media);
            WriteAtomic(srt, Srt(cues));
            WriteAtomic(vtt, Vtt(cues));
            var written = new List<string> { srt, vtt };
            if (transcript)
            {
                WriteAtomic(txt, PlainText(segments));
                written.Add(txt);
            }
            return written;
        }

        // ---- shown-text normalization + WER ----

        /// <summary>
        /// Shown subtitle text split into words — lowercase, curly apostrophes folded to ',
        /// outer apostrophes trimmed. Letters, digits, combining marks, other numerals and
        /// apostrophes are kept; everything else separates words.
        /// </summary>
        public static List<string> NormalizedWords(string s)
        {
            var outList = new List<string>();
            var cur = new StringBuilder();
            void Flush()
            {
                // The curly apostrophe is folded before trimming, so "’tis’" and "'tis" both
                // become "tis", while inner ones stay: "Rock’n’roll!" gives "rock'n'roll".
                var word = cur.ToString().Replace('\u2019', '\'').Trim('\'');
                if (word.Length > 0) outList.Add(word);
                cur.Clear();
            }
            // The input is lowercased first and then scanned one UTF-16 char at a time; each char
            // that is not kept ends the current word.
            foreach (char c in s.ToLowerInvariant())
            {
                var cat = char.GetUnicodeCategory(c);
                bool keep = char.IsLetterOrDigit(c) || c == '\'' || c == '\u2019';
                // combining marks (Mn/Mc/Me) and Nl/No numerals
                if (!keep) keep = cat is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
                            or UnicodeCategory.EnclosingMark or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber;
                if (keep) cur.Append(c);
                else Flush();
            }
            Flush();
            return outList;
        }

        public static double WordErrorRate(string reference, string hypothesis)
        {
            var rw = NormalizedWords(reference);
            var hw = NormalizedWords(hypothesis);
            // With an empty reference the rate is 0 when both sides are empty and 1 otherwise,
            // avoiding division by zero.
            if (rw.Count == 0) return hw.Count == 0 ? 0.0 : 1.0;
            // Edit distance over words, computed with two rolling rows; the result is divided by
            // the reference length, so it can exceed 1. Example: "a b c" against "a x c d" has one
            // substitution and one insertion, giving 2/3.
            var prev = Enumerable.Range(0, hw.Count + 1).ToArray();
            for (int i = 1; i <= rw.Count; i++)
            {
                var cur = new int[hw.Count + 1];
                cur[0] = i;
                for (int j = 1; j <= hw.Count; j++)
                {
                    int cost = rw[i - 1] == hw[j - 1] ? 0 : 1;
                    // The three terms are deletion, insertion and substitution or match.
                    cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + cost);
                }
                prev = cur;
            }
            return (double)prev[hw.Count] / rw.Count;
        }

        /// <summary>
        /// Move word starts (each segment's first word and longer words) forward to the first
        /// contiguous voicing, and extend each segment's last word to the trailing decay, using
        /// the level envelope.
        /// </summary>
        public static List<List<TimedWord>> RefineOnsets(IReadOnlyList<IReadOnlyList<TimedWord>> segments, LevelEnvelope envelope)
        {
            var db = envelope.Db;
            // With 10 or fewer frames the segments are returned as copies, unchanged.
            if (db.Count <= 10)
                return segments.Select(s => s.ToList()).ToList();
            var sorted = db.OrderBy(x => x).ToList();
            // Converts seconds to a frame index using Hop, clamped to 0..Count; the loops below
            // stay below their upper bound, so Count itself is never read.
            int Frame(double t) => Math.Min(db.Count, Math.Max(0, (int)(t / envelope.Hop)));
            // The threshold is the 10th-percentile Db value plus 12, raised to -60 if lower; for
            // example, a percentile of -80 gives max(-68, -60) = -60.
            float floor = Math.Max(sorted[sorted.Count / 10] + 12f, -60f);

            var refined = new List<List<TimedWord>>();
            foreach (var segRaw in segments)
            {
                var seg = segRaw.ToList();
                for (int i = 0; i < seg.Count; i++)
                {
                    // Only a segment's first word and words longer than 0.6 s are moved; a word
                    // also needs more than 3 frames.
                    if (i > 0 && !(seg[i].End - seg[i].Start > 0.6)) continue;
                    var w = seg[i];
                    int f0 = Frame(w.Start), f1 = Frame(w.End);
                    if (f1 - f0 <= 3) continue;
                    int? onset = null;
                    for (int k = f0; k + 2 < f1; k++)
                        if (db[k] >= floor && db[k + 1] >= floor && db[k + 2] >= floor) { onset = k; break; }
                    if (onset is { } o)
                    {
                        // The start moves to 0.05 s before the first run of three frames at or
                        // above the threshold, and never earlier than before. Example with a 0.01
                        // Hop: a word at 1.00–2.00 with onset frame 130 moves to 1.25, because it
                        // gains more than 0.05 s and stays more than 0.05 s before its end.
                        double newStart = Math.Max(w.Start, o * envelope.Hop - 0.05);
                        if (newStart - w.Start > 0.05 && newStart < w.End - 0.05)
                            seg[i] = w with { Start = newStart };
                    }
                }
                if (seg.Count > 0)
                {
                    // The last word's end is extended across consecutive frames at or above the
                    // threshold, up to 0.6 s past its end, and is never shortened.
                    var w = seg[^1];
                    int f0 = Frame(w.End);
                    int f1 = Frame(w.End + 0.6);
                    int end = f0;
                    while (end < f1 && db[end] >= floor) end++;
                    double extendedEnd = end * envelope.Hop;
                    if (extendedEnd > w.End) seg[^1] = w with { End = extendedEnd };
                }
                refined.Add(seg);
            }
            // An extended end that now runs past the next segment's start is pulled back to that
            // start, but never below the word's original end, so an overlap present in the input
            // remains.
            for (int i = 0; i + 1 < refined.Count; i++)
            {
                if (refined[i + 1].Count == 0 || refined[i].Count == 0) continue;
                double nextStart = refined[i + 1][0].Start;
                var last = refined[i][^1];
                if (last.End > nextStart)
                    refined[i][^1] = last with { End = Math.Max(segments[i][^1].End, nextStart) };
            }
            return refined;
        }
    }
}
