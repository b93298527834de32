/*
 * Decodes the audio tracks of a media file into one 16 kHz mono float array with a loudness
 * envelope, removes long silences, and runs whisper.net over what remains in pieces of at most 600
 * s, returning timed words grouped into phrases in source time. TranscribeAsync drives the whole
 * path: it decodes on a pool thread, plans spans, loads the engine, runs each piece with its
 * offset added back, then filters and refines the phrases against the source envelope.
 * DecodeMono16k mixes every decodable audio track at its first timestamp, using one resampler per
 * track. Notes from both methods go to one report list that is also logged and returned. Progress
 * runs from 0 to 0.1 while decoding and from 0.1 to at most 0.995 during inference; it reaches 1
 * only at the end.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Priderel.Core;
using Vortice.MediaFoundation;
using Whisper.net;
using Whisper.net.LibraryLoader;
using Priderel.Windows.Encoding;
using Priderel.Windows.Rescue;

namespace Priderel.Windows.Speech;

/// <summary>
/// Turns media into timed words: one mono 16 kHz float array from any audio stream the decoders take, then
/// whisper.net over that array piece by piece, then words in source time.
///
/// Silence is cut before the call, so whisper only hears the spans that carry sound; <see cref="SpeechSpans.ToSource"/>
/// maps the words back to source time. Pieces are cut at quiet instants, each at most 600 s long; start times
/// stay in the source, shifted by where the piece begins.
/// </summary>
public static class WhisperTranscriber
{
    /// <summary>The 16 kHz mono float32 format whisper.net takes.</summary>
    public const int SampleRate = 16000;

    /// <summary>
    /// <paramref name="progress"/> spans the whole call: the first tenth is decoding, the rest is inference.
    /// <paramref name="cancel"/> stops both decoding and inference.
    /// </summary>
    public static async Task<Result> TranscribeAsync(
        string media, string modelDir, string language,
        Action<double>? progress, CancellationToken cancel)
    {
        // Every note is kept in order and returned as Result.Report, so callers get the same
        // diagnostics the log receives.
        List<string> report = [];
        void Note(string s) { report.Add(s); AppLog.Write("subtitles: " + s); }

        // This check runs before decoding, so a missing model fails before any media is read.
        if (!WhisperModel.IsInstalled(modelDir))
            throw new TranscribeException(TranscribeProblem.ModelMissing, "");

        Stopwatch mark = Stopwatch.StartNew();
        // DecodeMono16k is synchronous, so it runs on the thread pool; its own 0 to 1 progress is
        // scaled into the first tenth of the overall range.
        var (samples, total, envelope) = await Task.Run(
            () => DecodeMono16k(media, p => progress?.Invoke(0.1 * p), cancel, Note), cancel).ConfigureAwait(false);
        Note(string.Create(CultureInfo.InvariantCulture,
            $"audio {total:F2} s → {samples.Length} samples at 16 kHz in {mark.ElapsedMilliseconds} ms"));
        cancel.ThrowIfCancellationRequested();

        // Plan works in source time on the full envelope; heard holds only the kept spans'
        // samples, so whisper's times are in heard time until ToSource maps them back.
        var spans = SpeechSpans.Plan(envelope, total, 1.5, 0.3);
        float[] heard = spans.Cut(samples, SampleRate);
        var heardEnvelope = envelope;
        // Once silence is cut, the source envelope no longer lines up with heard, so a new
        // envelope is built with the same window for choosing cut points; with Identity the source
        // envelope already fits.
        if (!spans.Identity)
        {
            heardEnvelope = new LevelEnvelope(0.01, SampleRate);
            heardEnvelope.Add(heard);
            heardEnvelope.Finish();
        }
        Note(spans.Identity
            ? "whisper hears the whole sound (no long silence)"
            : string.Create(CultureInfo.InvariantCulture, $"whisper hears {spans.Length:F2} s in {spans.Spans.Count} span(s): silence cut ")
              + string.Join(", ", Gaps(spans, total).Select(g => string.Create(CultureInfo.InvariantCulture, $"{g.start:F2}–{g.end:F2}"))));

        WhisperFactory factory;
        // Loading is CPU-only. Any exception except cancellation is classed:
        // WhisperModelLoadException always means ModelDamaged; the listed native-loading exception
        // types, or "native" in the message, mean LibraryMissing; anything else means
        // ModelDamaged.
        try { factory = WhisperFactory.FromPath(WhisperModel.PathIn(modelDir), new WhisperFactoryOptions { UseGpu = false }); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Note($"engine did not load: {ex.GetType().Name}: {ex.Message}");
            bool native = ex is not WhisperModelLoadException
                          && (ex is PlatformNotSupportedException or DllNotFoundException
                                  or FileNotFoundException or BadImageFormatException
                              || ex.Message.Contains("native", StringComparison.OrdinalIgnoreCase));
            throw new TranscribeException(native ? TranscribeProblem.LibraryMissing : TranscribeProblem.ModelDamaged, ex.Message);
        }

        Note($"engine {RuntimeOptions.LoadedLibrary} on {RuntimeInformation.ProcessArchitecture}");
        Note("vc runtime: " + VcRuntimeModules());

        List<TimedWord> words = [];
        string lang = language == "auto" ? "auto" : language;
        // observed starts as the requested language; under "auto" it takes the first non-empty
        // language that whisper reports in piece 0.
        string observed = lang;
        try
        {
            double duration = heard.Length / (double)SampleRate;
            // Cut points are in heard time; bracketing them with 0 and the duration turns n cuts
            // into n+1 pieces, e.g. 1500 s with cuts at 590 and 1180 gives pieces 0–590, 590–1180
            // and 1180–1500.
            var cuts = WhisperWords.CutPoints(heardEnvelope, duration, 600, 30);
            List<double> points = [0];
            points.AddRange(cuts);
            points.Add(duration);
            // One core is left free, within 1 to 8 threads: 12 processors give 8, 4 give 3, 1
            // gives 1.
            int threads = Math.Clamp(Environment.ProcessorCount - 1, 1, 8);
            Note($"whisper: language {lang}, {points.Count - 1} piece(s), {threads} threads, runtime {RuntimeOptions.LoadedLibrary?.ToString() ?? "?"}");

            for (int piece = 0; piece + 1 < points.Count; piece++)
            {
                cancel.ThrowIfCancellationRequested();
                // Piece bounds become sample indices; end is clamped to heard.Length in case
                // rounding lands past the array.
                int start = (int)Math.Round(points[piece] * SampleRate);
                int end = Math.Min(heard.Length, (int)Math.Round(points[piece + 1] * SampleRate));
                // Pieces shorter than 1600 samples (0.1 s) are skipped.
                if (end - start < SampleRate / 10) continue;

                // baseSeconds shifts piece-relative segment times into heard time.
                var baseSeconds = start / (double)SampleRate;
                // share and before map whisper's 0 to 100 percent onto this piece's slice of 0.1
                // to 1: a piece covering the second half has before 0.55 and share 0.5, so 50
                // percent reports 0.55 + 0.9·0.5·0.5 = 0.775.
                double share = (end - start) / (double)Math.Max(1, heard.Length);
                double before = 0.1 + 0.9 * (start / (double)Math.Max(1, heard.Length));
                var floats = new float[end - start];
                Array.Copy(heard, start, floats, 0, floats.Length);
                // Token timestamps, splitting on words and a maximum segment length of 1 make
                // segments word-sized, which is why each segment becomes one TimedWord.
                var builder = factory.CreateBuilder()
                    .WithThreads(threads)
                    .WithTokenTimestamps()
                    .SplitOnWord()
                    .WithMaxSegmentLength(1)
                    .WithProgressHandler(pc => progress?.Invoke(Math.Min(0.995, before + 0.9 * share * pc / 100d)));
                // After piece 0 under "auto", lang is pinned to the detected language, so later
                // pieces use it rather than detecting again.
                builder = lang == "auto" ? builder.WithLanguageDetection() : builder.WithLanguage(lang);
                // A processor is built and disposed for each piece; the factory is shared across
                // pieces and disposed in the finally.
                using var processor = builder.Build();
                try
                {
                    await foreach (var segment in processor.ProcessAsync(floats, cancel).ConfigureAwait(false))
                    {
                        // Adding baseSeconds gives heard time; ToSource then maps that through the
                        // cut spans into source time.
                        words.Add(spans.ToSource(new TimedWord(
                            segment.Text, baseSeconds + segment.Start.TotalSeconds, baseSeconds + segment.End.TotalSeconds)));
                        if (piece == 0 && lang == "auto" && !string.IsNullOrEmpty(segment.Language))
                            observed = segment.Language!;
                    }
                    if (piece == 0 && lang == "auto" && observed != "auto")
                        lang = observed;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) when (cancel.IsCancellationRequested)
                {
                    // Any failure that surfaces once cancellation is requested is reported as
                    // cancellation, not as a whisper failure.
                    Note("cancelled inside whisper: " + ex.GetType().Name);
                    throw new OperationCanceledException(cancel);
                }
                catch (Exception ex) when (ex is not TranscribeException)
                {
                    // Remaining errors become Failed; the filter lets an already classified
                    // TranscribeException pass through unchanged.
                    Note($"whisper failed: {ex.GetType().Name}: {ex.Message}");
                    throw new TranscribeException(TranscribeProblem.Failed, ex.Message);
                }
            }
        }
        finally { factory.Dispose(); }

        // Words are grouped into phrases, phrases over silence are dropped, then onsets are snapped to
        // sound and refined against the source envelope.
        var phrases = Subtitles.RefineOnsets(
            WhisperWords.SnapToSound(
                    WhisperWords.DropSilent(WhisperWords.Phrases(words).Cast<IReadOnlyList<TimedWord>>().ToList(), envelope)
                        .Cast<IReadOnlyList<TimedWord>>().ToList(),
                    envelope)
                .Cast<IReadOnlyList<TimedWord>>().ToList(),
            envelope);
        // Compares whisper's raw word count with the words left in phrases after filtering, and
        // logs the time taken against the audio length.
        Note(string.Create(CultureInfo.InvariantCulture,
            $"{words.Count} words from whisper, {phrases.Sum(p => p.Count)} kept in {phrases.Count} phrases; "
            + $"language {observed}; {mark.Elapsed.TotalSeconds:F1} s for {total:F1} s of audio"));
        // This is the only place progress reaches 1; during inference it is capped at 0.995.
        progress?.Invoke(1);
        return new Result(phrases, total, observed, report);
    }

    /// <summary>
    /// Yields the complement of the spans within 0..total, skipping gaps of 1 ms or less: spans
    /// (2,5),(8,10) with total 12 give (0,2), (5,8) and (10,12). It is used only for the log note.
    /// </summary>
    private static IEnumerable<(double start, double end)> Gaps(SpeechSpans spans, double total)
    {
        double at = 0;
        foreach (var (start, end) in spans.Spans)
        {
            if (start - at > 0.001) yield return (at, start);
            at = end;
        }
        if (total - at > 0.001) yield return (at, total);
    }

    /// <summary>
    /// Decodes every audio track of <paramref name="media"/> through a Media Foundation source reader, resamples
    /// each to 16 kHz mono and mixes them at each track's first timestamp into one float array, together with
    /// its length in seconds and a <see cref="LevelEnvelope"/> of its short-time loudness. No file on disk, no
    /// process.
    /// </summary>
    public static unsafe (float[] Samples, double Seconds, LevelEnvelope Envelope) DecodeMono16k(
        string media, Action<double>? progress, CancellationToken cancel, Action<string>? note = null)
    {
        MediaFoundationRuntime.Start();

        // The initial capacity of 960000 samples is 60 s at 16 kHz; it grows on demand.
        float[] mix = new float[960000];
        int mixLength = 0;
        // Place adds samples rather than overwriting them, so overlapping tracks sum. mixLength
        // records the furthest sample written: 8000 samples at 16000 fill indices 16000–23999, and
        // mixLength becomes at least 24000.
        void Place(long at, float[] samples)
        {
            if (samples.Length == 0) return;
            long end = at + samples.Length;
            if (end > int.MaxValue - 1) throw new TranscribeException(TranscribeProblem.ReadFailed, "too long");
            if (end > mix.Length)
                Array.Resize(ref mix, (int)Math.Max(end, Math.Min((long)int.MaxValue - 1, mix.Length * 2L)));
            for (int i = 0; i < samples.Length; i++) mix[at + i] += samples[i];
            mixLength = (int)Math.Max(mixLength, end);
        }

        double total = 0;
        try
        {
            using var reader = MediaFactory.MFCreateSourceReaderFromURL(media, null!);
            double? duration = MfPartProbe.Duration(reader);
            // This starts from the container duration, or 0 if unknown; it is raised later to the
            // decoded length if that is longer.
            total = duration ?? 0;
            var selected = MfPartProbe.Streams(reader)
                .Where(s => !s.Video)
                .Select(s => s.Index)
                .ToList();
            if (selected.Count == 0) throw new TranscribeException(TranscribeProblem.NoAudio, "");

            // All streams are deselected first; only tracks that accept float output are
            // reselected, so ReadSample yields data from those alone.
            reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);

            var tracks = new Dictionary<int, (int Channels, AudioResampler Resampler, long? Offset, long Emitted)>();
            foreach (int track in selected)
            {
                using (var request = MediaFactory.MFCreateMediaType())
                {
                    request.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio).CheckError();
                    request.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Float).CheckError();
                    // Requesting float PCM makes the reader decode the track; a track it cannot
                    // deliver this way is noted and skipped.
                    try { reader.SetCurrentMediaType(track, request); }
                    catch (SharpGen.Runtime.SharpGenException ex)
                    {
                        note?.Invoke($"audio track {track}: no decoder (0x{ex.HResult:X8})");
                        continue;
                    }
                }
                using var current = reader.GetCurrentMediaType(track);
                int rate = (int)current.GetUInt32(MediaTypeAttributeKeys.AudioSamplesPerSecond);
                // The accepted type gives the real rate and channel count; channels is forced to
                // at least 1 so the downmix never divides by zero.
                int channels = Math.Max(1, (int)current.GetUInt32(MediaTypeAttributeKeys.AudioNumChannels));
                // Each entry holds a channel count, a resampler, an offset set at the first
                // sample, and the number of 16 kHz samples emitted. The tuple is a value, so
                // changes are written back to tracks[index].
                tracks[track] = (channels, new AudioResampler(rate, SampleRate, 12), null, 0);
                reader.SetStreamSelection(track, true);
                note?.Invoke($"audio track {track}: {rate} Hz, {channels} channel(s)");
            }
            if (tracks.Count == 0) throw new TranscribeException(TranscribeProblem.ReadFailed, "no audio decoder");

            // The loop ends once every selected track has reported end of stream.
            var pending = new HashSet<int>(tracks.Keys);
            var scratch = Array.Empty<float>();
            while (pending.Count > 0)
            {
                cancel.ThrowIfCancellationRequested();
                using var sample = reader.ReadSample(
                    SourceReaderIndex.AnyStream, SourceReaderControlFlag.None,
                    out int index, out SourceReaderFlag flags, out long time);
                if ((flags & SourceReaderFlag.Error) != 0) throw new TranscribeException(TranscribeProblem.ReadFailed, "decoder error");

                // A read can carry flags without a sample, and indexes not in tracks are ignored.
                if (sample != null && tracks.TryGetValue(index, out var track))
                {
                    using (var contiguous = sample.ConvertToContiguousBuffer())
                    {
                        contiguous.Lock(out nint buffer, out _, out int bytes);
                        int frames;
                        try
                        {
                            // Each frame is 4 bytes per channel, and channels are averaged: a
                            // stereo frame (0.4, 0.2) becomes 0.3. scratch is reused and only
                            // grows.
                            frames = bytes / (4 * track.Channels);
                            if (scratch.Length < frames) scratch = new float[frames];
                            float* f = (float*)buffer;
                            for (int i = 0; i < frames; i++)
                            {
                                double v = 0;
                                for (int c = 0; c < track.Channels; c++) v += f[i * track.Channels + c];
                                scratch[i] = (float)(v / track.Channels);
                            }
                        }
                        finally { contiguous.Unlock(); }
                        // The offset is fixed by the track's first timestamp, clamped to 0: a
                        // first timestamp of 0.5 s gives 8000. Later output is placed at offset
                        // plus the emitted count, not at its own timestamp, so resampled audio
                        // stays contiguous.
                        var offset = track.Offset ??= Math.Max(0, (long)Math.Round(Units.Seconds(time) * SampleRate));
                        track.Resampler.Push(scratch.AsSpan(0, frames));
                        float[] drained = track.Resampler.Drain();
                        Place(offset + track.Emitted, drained);
                        track.Emitted += drained.Length;
                        tracks[index] = track;
                        // Progress is reported only when a container duration is known.
                        if (total > 0) progress?.Invoke(Math.Min(1, Units.Seconds(time + sample.SampleDuration) / total));
                    }
                }

                // At end of stream, the resampler is flushed and its tail is placed directly after
                // the samples already emitted for that track.
                if ((flags & SourceReaderFlag.EndOfStream) is not 0 && tracks.TryGetValue(index, out track))
                {
                    track.Resampler.Flush();
                    float[] tail = track.Resampler.Drain();
                    Place((track.Offset ?? 0) + track.Emitted, tail);
                    track.Emitted += tail.Length;
                    tracks[index] = track;
                    pending.Remove(index);
                }
                else if ((flags & SourceReaderFlag.EndOfStream) is not 0)
                {
                    pending.Remove(index);
                }
            }
        }
        catch (TranscribeException) { throw; }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException
                                      or System.Runtime.InteropServices.COMException
                                      or InvalidCastException or IOException)
        {
            // Interop, cast and IO failures become ReadFailed carrying the HRESULT; other
            // exception types propagate unchanged.
            throw new TranscribeException(TranscribeProblem.ReadFailed, $"0x{ex.HResult:X8}");
        }

        // The mix is trimmed to the furthest written sample.
        var samples = new float[mixLength];
        Array.Copy(mix, samples, mixLength);

        // Summed tracks can exceed ±1: scale the whole mix once, before the envelope is measured.
        float peak = 0;
        foreach (float s in samples) peak = Math.Max(peak, Math.Abs(s));
        // A mix peaking at 2.0 is halved; one peaking at 0.8 is left unchanged.
        if (peak > 1) for (int i = 0; i < samples.Length; i++) samples[i] /= peak;

        var envelope = new LevelEnvelope(0.01, SampleRate);
        envelope.Add(samples);
        envelope.Finish();
        // If the container duration is unknown (0) or shorter than the decoded audio, the decoded
        // length is used.
        total = Math.Max(total, samples.Length / (double)SampleRate);
        progress?.Invoke(1);
        return (samples, total, envelope);
    }

    // Lists the loaded Visual C++ runtime modules with their file versions, so the log shows which runtime
    // the native engine resolved.
    private static string VcRuntimeModules()
    {
        try
        {
            using var self = Process.GetCurrentProcess();
            // Only module names beginning with msvcp140, vcruntime140 or vcomp140 are listed.
            var loaded = self.Modules.Cast<ProcessModule>()
                .Where(m => m.ModuleName is { } n
                            && (n.StartsWith("msvcp140", StringComparison.OrdinalIgnoreCase)
                                || n.StartsWith("vcruntime140", StringComparison.OrdinalIgnoreCase)
                                || n.StartsWith("vcomp140", StringComparison.OrdinalIgnoreCase)))
                .Select(m => m.FileName + " " + m.FileVersionInfo.FileVersion)
                .ToList();
            // Any failure returns "? " plus the message, so diagnostics never abort transcription;
            // OutOfMemoryException still propagates.
            return loaded.Count == 0 ? "none" : string.Join(" | ", loaded);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return "? " + ex.Message; }
    }

    /// <summary>Phrases of <see cref="TimedWord"/> in source time, the audio length, the language and the log.</summary>
    public sealed record Result(
        List<List<TimedWord>> Segments, double Seconds, string Language, IReadOnlyList<string> Report);
}
