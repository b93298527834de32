/*
 * Compares measured video and audio track lengths against a reference clock duration and turns any
 * deviation into a user message or a log line. Measure collects the track lengths, and Findings
 * flags each track that falls outside its allowed window. Message, AudioMessage and DoneLine then
 * choose one text, with audio problems taking precedence. DurationText carries a text with a %@
 * slot and the number that fills it. Note formats the same comparison in invariant culture.
 */
using System.Globalization;

namespace Priderel.Core
{
    public enum TrackKind { Video, Audio }

    public sealed record TrackLength(TrackKind Kind, double Seconds);
    public sealed record DurationFinding(TrackKind Kind, int DeltaMs);
    public sealed record DurationText(string Key, string Arg = "");

    public static class DurationCheck
    {
        public const double Tolerance = 0.05;
        /// <summary>
        /// One AAC frame of 1024 samples at 48 kHz, about 21.3 ms, which audio may run over on top
        /// of the 50 ms tolerance.
        /// </summary>
        public const double AacFrameSeconds = 1024d / 48000d;

        public static double AllowedExcess(TrackKind kind) => Tolerance + (kind == TrackKind.Video ? 0 : AacFrameSeconds);

        /// <summary>
        /// Any read or parse failure yields an empty list instead of an exception, and a missing
        /// track is simply left out.
        /// </summary>
        public static List<TrackLength> Measure(string path)
        {
            var tracks = new List<TrackLength>();
            try
            {
                var info = Mp4Inspector.Inspect(path);
                if (info.Video is { } v) { tracks.Add(new TrackLength(TrackKind.Video, v.DurationSeconds)); }
                if (info.Audio is { } a) { tracks.Add(new TrackLength(TrackKind.Audio, a.DurationSeconds)); }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidOperationException or ArgumentException or OverflowException) { }
            return tracks;
        }

        public static List<DurationFinding> Findings(double clock, IReadOnlyList<TrackLength> tracks)
        {
            var findings = new List<DurationFinding>();
            // With a zero or negative clock, no track is flagged.
            if (clock <= 0) { return findings; }
            foreach (var t in tracks)
            {
                double delta = Math.Round((t.Seconds - clock) * 10000) / 10000; // fp-müra ei viska kõlama
                // Running shorter by more than 50 ms fails for either kind. Running longer fails
                // past 50 ms for video and past about 71.3 ms for audio. With a clock of 10 s,
                // audio at 10.07 s passes, but video at 10.07 s is flagged as +70 ms.
                if (delta < -Tolerance || delta > AllowedExcess(t.Kind))
                { findings.Add(new DurationFinding(t.Kind, (int)Math.Round(delta * 1000, MidpointRounding.AwayFromZero))); }
            }
            return findings;
        }

        public static DurationText? Message(double clock, IReadOnlyList<TrackLength> tracks)
        {
            var findings = Findings(clock, tracks);
            if (findings.Count == 0) { return null; }
            var video = tracks.FirstOrDefault(t => t.Kind == TrackKind.Video);
            var audio = tracks.FirstOrDefault(t => t.Kind == TrackKind.Audio);
            // When both tracks exist, an audio-to-video gap beyond 50 ms is reported first; video
            // at 10.00 s and audio at 10.12 s give the "120 ms longer" text. Otherwise the finding
            // with the largest absolute delta is reported, and the earlier one wins a tie.
            if (video is not null && audio is not null)
            {
                int gap = (int)Math.Round((audio.Seconds - video.Seconds) * 1000, MidpointRounding.AwayFromZero);
                if (Math.Abs(gap) / 1000d > Tolerance)
                {
                    return gap >= 0
                        ? new DurationText("Heli on pildist %@ ms pikem", Num(gap))
                        : new DurationText("Heli on pildist %@ ms lühem", Num(-gap));
                }
                int worst = findings.Select(x => x.DeltaMs).OrderByDescending(d => Math.Abs(d)).First();
                return worst >= 0
                    ? new DurationText("Salvestus on kellast %@ ms pikem", Num(worst))
                    : new DurationText("Salvestus on kellast %@ ms lühem", Num(-worst));
            }
            // Otherwise the first finding's kind and sign choose the text.
            var first = findings[0];
            bool shorter = first.DeltaMs < 0;
            return (first.Kind, shorter) switch
            {
                (TrackKind.Audio, true) => new DurationText("Heli on salvestuse kellast %@ ms lühem", Num(-first.DeltaMs)),
                (TrackKind.Audio, false) => new DurationText("Heli on salvestuse kellast %@ ms pikem", Num(first.DeltaMs)),
                (TrackKind.Video, true) => new DurationText("Pilt on salvestuse kellast %@ ms lühem", Num(-first.DeltaMs)),
                _ => new DurationText("Pilt on salvestuse kellast %@ ms pikem", Num(first.DeltaMs)),
            };
        }

        public static DurationText? AudioMessage(bool expectAudio, IReadOnlyList<TrackLength> tracks, double micNoInputSeconds)
        {
            // An empty track list means nothing was measured, so no claim about audio is made.
            if (!expectAudio || tracks.Count == 0) { return null; }
            if (!tracks.Any(t => t.Kind == TrackKind.Audio))
            {
                return new DurationText("Failis pole helirada, kuigi heli oli sisse lülitatud. Mikrofonist ega arvutist ei jõudnud priderelsse heli.", "");
            }
            // Microphone silence of 2 s or more is reported, rounded to whole seconds away from
            // zero, so 2.5 s becomes 3.
            if (micNoInputSeconds >= 2)
            {
                return new DurationText("Mikrofonist ei tulnud heli %@ s jooksul – nendes kohtades on failis vaikus.",
                    Num((int)Math.Round(micNoInputSeconds, MidpointRounding.AwayFromZero)));
            }
            return null;
        }

        /// <summary>
        /// Audio messages take precedence over duration messages. The result is null when neither
        /// has anything to report.
        /// </summary>
        public static DurationText? DoneLine(
            double clock, IReadOnlyList<TrackLength> tracks, bool expectAudio, double micNoInputSeconds)
            => AudioMessage(expectAudio, tracks, micNoInputSeconds) ?? Message(clock, tracks);

        public static string Note(double clock, IReadOnlyList<TrackLength> tracks)
        {
            var findings = Findings(clock, tracks);
            var inv = CultureInfo.InvariantCulture;
            // Each track shows its length to the millisecond and its signed offset from the clock,
            // such as "video 10.070 s (+70 ms)". A zero offset prints as +0.
            var lens = string.Join(", ", tracks.Select(t => string.Format(inv, "{0} {1:F3} s ({2:+0;-0;+0} ms)",
                t.Kind == TrackKind.Video ? "video" : "audio", t.Seconds, Math.Round((t.Seconds - clock) * 1000))));
            string verdict = tracks.Count == 0 ? "NOT MEASURED (no readable track)"
                : findings.Count == 0 ? "ok" : "DEVIATION > 50 ms";
            return string.Format(inv, "duration check: clock {0:F3} s; ", clock) + lens + "; " + verdict;
        }

        static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);
    }
}
