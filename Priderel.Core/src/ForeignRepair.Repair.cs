using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Priderel.Core;

/// <summary>
/// Repair a file recorded by a different tool, against whole references of the same recordings.
/// </summary>
public static partial class ForeignRepair
{
    /// <summary>
    /// <paramref name="broken"/> is the file to repair, <paramref name="references"/> whole files
    /// of the same material, in any order, any number of them.
    /// </summary>
    public static unsafe Outcome Repair(string broken, IReadOnlyList<string> references, Verifier verify,
        string nameSuffix = "(päästetud)", Action<double>? onProgress = null, FrameDecoder? decode = null,
        AudioMixer? mixAudio = null)
    {
        // The file is mapped rather than loaded: a recording can weigh gigabytes.
        var lay = LayoutOf(broken) ??
                  throw new Failure(FailureKind.NotMediaFile, "", 0);
        // A file with a movie box or fragments is reported as having its index. Otherwise it holds
        // no media.
        if (!lay.Repairable)
            throw new Failure(lay.HasMoov || lay.HasFragments
                ? FailureKind.HasIndex : FailureKind.NoMedia, "", 0);

        var dir = Path.GetDirectoryName(Path.GetFullPath(broken)) ?? ".";
        // The free-space margin is the media size plus a fifth, or plus six fifths when a decoder
        // or mixer may add work files, and 50 MB on top. For 1,000,000,000 media bytes that is
        // 1,250,000,000 bytes, or 2,250,000,000.
        var margin = (long)(lay.MediaBytes * (decode == null && mixAudio == null ? 1.2 : 2.2)) + 50_000_000;
        try
        {
            // When the drive cannot be queried, the space check is skipped and the repair goes
            // ahead.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(broken))!);
            if (drive.AvailableFreeSpace < margin)
                throw new Failure(FailureKind.NoSpace, "", margin);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { }

        var notes = new List<string>();
        var refs = new List<Reference>();

        // A cut file with its index at the start serves as its own reference.
        if (lay.TruncatedIndex &&
            LoadReference(broken) is { } own)
        {
            // The file's own index goes first, ahead of the given references.
            refs.Add(own);
            notes.Add("cut file with its index at the start: the file's own index used as reference");
        }
        foreach (var path in references)
            if (LoadReference(path) is { } r)
                refs.Add(r);
        if (lay.DamagedBytes > 0)
            notes.Add($"{lay.DamagedBytes} bytes of a damaged box (index) stepped over");

        FileStream stream;
        try
        {
            // Sharing read, write and delete lets the file be opened while another process still
            // holds it for writing.
            stream = new FileStream(broken, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be opened is reported as not a media file.
            throw new Failure(FailureKind.NotMediaFile, "", 0);
        }

        // The map takes ownership of the stream and disposes it.
        using var map = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateFromFile(
            stream, null, 0, System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Read,
            HandleInheritability.None, false);
        // A size of zero maps the view through to the end of the file.
        using var view = map.CreateViewAccessor(0, 0, System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Read);
        byte* d = null;
        // The pointer stays acquired for the whole repair and is released in finally.
        view.SafeMemoryMappedViewHandle.AcquirePointer(ref d);
        try
        {
            // The pointer is the start of the mapped region; the view begins PointerOffset bytes into it.
            return RepairMapped(d + view.PointerOffset, broken, dir, lay, refs, notes, verify, nameSuffix,
                onProgress, decode, mixAudio);
        }
        finally { view.SafeMemoryMappedViewHandle.ReleasePointer(); }
    }

    private static unsafe Outcome RepairMapped(byte* d, string broken, string dir, Layout lay,
        List<Reference> refs, List<string> notes, Verifier verify, string suffix,
        Action<double>? progress, FrameDecoder? decoder, AudioMixer? mixer)
    {
        // Only the first 64 MiB of the first payload are probed.
        var probe = new[] { lay.Payloads[0] };
        probe = new[] { (probe[0].Start, Math.Min(probe[0].End, probe[0].Start + (64 << 20))) };

        // The codecs in the order worth trying.
        var codecs = SniffOrder(refs);

        // Whether any codec's scan found frames, and whether the stream carries its own
        // parameter sets that could not be proven without a decoder.
        var anyFrames = false;
        var againstOwn = false;

        // Every candidate this file is repaired from, in preference order.
        var choices = new List<Choice>();
        foreach (var codec in codecs)
        {
            // This quick scan uses four-byte lengths, no PPS ids and no audio, so it does not
            // depend on any reference.
            var scanner = new Scanner(d, codec, 4, new HashSet<int>(), Array.Empty<AudioTrackRef>(),
                null);
            scanner.Scan(probe, true, 90);
            // With fewer than two frames, the file is not taken to be in this codec.
            if (scanner.Frames.Count < 2) continue;

            anyFrames = true;
            if (decoder != null)
            {
                // Decoding has to start at a key frame. When the probe holds no key frame, this
                // codec is given up.
                var frames = scanner.Frames.SkipWhile(f => !f.Key).Take(45).ToList();
                if (frames.Count == 0) continue;
                // A reference that has a PPS is preferred.
                var fit = refs.FirstOrDefault(r => r.Codec == codec && r.Params.Pps.Count > 0)
                          ?? refs.FirstOrDefault(r => r.Codec == codec);
                // This matches the length size the quick scan was run with.
                scanner.Inband.NalLengthSize = 4;
                var own = VideoEntry(scanner.Inband, codec);
                // Parameter sets from the stream itself, proven by a decode, beat every reference
                // and end the codec search.
                if (own != null && DecodeOk(decoder, broken, own, frames))
                {
                    var (width, height) = EntrySize(own);
                    choices.Add(new Choice(codec, own, scanner.Inband,
                        VideoTemplate(width, height, 90_000), fit, true, null));
                    break;
                }
                // Only the first reference to be accepted has to pass a decode. Once a choice
                // exists, later references need only the cheaper structural check.
                foreach (var r in refs.Where(r => r.Codec == codec))
                    if (choices.Count == 0
                            ? DecodeOk(decoder, broken, r.VideoEntry, frames)
                            : FitsStructurally(d, codec, r, probe, scanner))
                        choices.Add(Choice.Of(r));
                if (choices.Count > 0) break;

                // The picture size is searched for through the scan's own frames, once for each
                // distinct set of parameters among the references, at most three.
                var searchedPps = new List<byte[]>();
                foreach (var r in refs.Where(r => r.Codec == codec))
                {
                    if (r.Params.Pps.Count == 0) continue;
                    // Parameter sets already searched are recognised by their first PPS bytes and
                    // are not searched twice.
                    if (searchedPps.Any(w => w.AsSpan().SequenceEqual(r.Params.Pps[0]))) continue;
                    if (searchedPps.Count >= 3) break;
                    searchedPps.Add(r.Params.Pps[0]);
                    var found = SearchSize(d, broken, frames, r.Params, codec, decoder, 10);
                    if (found == null) continue;
                    var (refWidth, refHeight) = EntrySize(r.VideoEntry);
                    var note = string.Create(CultureInfo.InvariantCulture,
                                   $"picture size {found.Width}x{found.Height} found by search " +
                                   $"in {found.Seconds:F2} s, {found.Decodes} decodes " +
                                   $"(reference {refWidth}x{refHeight})") +
                               (found.CropKnown ? "" :
                                ", no encoder padding recognised at the edges " +
                                "(exact when the original was whole blocks, else up to 30 px of repeated edge)");
                    choices.Add(new Choice(codec, found.Entry, found.Params,
                        VideoTemplate(found.Width, found.Height, r.Video.Timescale), r, false, note));
                    break;
                }
                if (choices.Count > 0) break;
            }
            else if (scanner.Frames.Any(static f => !f.SizeKnown))
            {
                foreach (var r in refs.Where(r => r.Codec == codec))
                    if (FitsStructurally(d, codec, r, probe, scanner))
                        choices.Add(Choice.Of(r));
                if (choices.Count > 0) break;
                // This is reported only when no reference fits.
                if (scanner.Inband.Sps.Count > 0 && scanner.Inband.Pps.Count > 0)
                    againstOwn = true;
            }
        }

        if (choices.Count == 0)
        {
            // If no codec's scan found frames, the codec is unsupported. Otherwise the cause is a
            // missing or mismatching reference.
            if (!anyFrames)
                throw new Failure(FailureKind.UnsupportedCodec, "", 0);
            if (againstOwn)
                notes.Add("the stream carries its own parameter sets, but no decoder was given to prove them");
            throw new Failure(refs.Count == 0 ? FailureKind.NoReference : FailureKind.ReferenceMismatch, "", 0);
        }
        progress?.Invoke(0.02);

        // A choice whose repair fails with a mismatch or a failed verification gives way to the next one.
        Failure? last = null;
        for (int ci = 0; ci < choices.Count; ci++)
        {
            var choice = choices[ci];
            // The choice's own note goes only into this copy. Notes about failed choices go into
            // notes, so the next attempt carries them.
            var richer = new List<string>(notes);
            if (choice.Note != null) richer.Add(choice.Note);
            try
            {
                // The flag tells the repair whether another choice remains to fall back on.
                return RepairWith(d, broken, dir, lay, choice, richer, verify, suffix, progress,
                    ci + 1 < choices.Count, decoder, mixer);
            }
            catch (Failure f) when ((f.Kind == FailureKind.ReferenceMismatch ||
                                     f.Kind == FailureKind.VerifyFailed) && ci + 1 < choices.Count)
            {
                last = f;
                notes.Add($"reference {Path.GetFileName(choice.Ref?.Path ?? "-")}: {f.Kind} ({f.Detail}), " +
                          "trying the next one");
            }
        }
        throw last ?? new Failure(FailureKind.ReferenceMismatch, "", 0);
    }

    /// <summary>
    /// The repair with one choice: the whole file scanned with its parameter sets and the
    /// reference's sound, frames that do not decode left out, timed, written beside the original
    /// and verified. Several sound tracks are mixed into one when a mixer is given and the mix
    /// passes. Work files are removed, and the result too when it fails.
    /// </summary>
    private static unsafe Outcome RepairWith(byte* d, string broken, string dir, Layout lay, Choice choice,
        List<string> notes, Verifier verify, string suffix, Action<double>? progress, bool anotherChoiceLeft,
        FrameDecoder? decoder, AudioMixer? mixer)
    {
        var model = choice.Ref == null ? null : LayoutModelOf(choice.Ref.Path);
        var scanner = new Scanner(d, choice.Codec, choice.Params.NalLengthSize, choice.Params.PpsIds,
            choice.Ref?.Audio ?? [], model);
        scanner.Scan(lay.Payloads, false, null, x => progress?.Invoke(0.02 + 0.48 * x));
        var frames = scanner.Frames;
        if (scanner.LongestGap.Length > 0)
            notes.Add($"{scanner.Skipped} bytes unread, the longest stretch {scanner.LongestGap.Length} bytes at {scanner.LongestGap.Pos}");

        bool[]? mask = null;
        if (decoder != null)
            try
            {
                mask = decoder(broken, choice.Entry, Refs(frames),
                    new DecodeOptions(false, 0, null, x => progress?.Invoke(0.5 + 0.3 * x)));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { }
        var keep = Enumerable.Range(0, frames.Count).Where(i => mask?.Length != frames.Count || mask[i]).ToList();
        // Unless nine in ten frames decode, the next choice may fit better.
        if (keep.Count < 2 || anotherChoiceLeft && keep.Count < 0.9 * frames.Count)
            throw new Failure(FailureKind.ReferenceMismatch, $"{keep.Count} of {frames.Count} frames decode", 0);

        var times = FrameTimes(scanner, choice.Ref?.Fps ?? 0, model?.ConstantFrameDuration, model?.VideoChunkDuration);
        double[]? pts = null;
        double delay = 0;
        // Pictures shown out of decode order take the decode times in the order they are shown.
        if (PictureOrder(d, frames, choice.Params, choice.Codec) is { } poc && poc.Length == times.Length)
        {
            var shown = Enumerable.Range(0, poc.Length).OrderBy(i => poc[i]).ThenBy(i => i).ToList();
            var at = new double[poc.Length];
            for (int r = 0; r < shown.Count; r++) at[shown[r]] = times[r];
            pts = keep.Select(i => at[i]).ToArray();
            delay = keep.Max(i => times[i] - at[i]);
        }
        var video = keep.Select(i => (frames[i], times[i])).ToList();
        var audio = Enumerable.Range(0, scanner.Packets.Length).Where(i => scanner.Packets[i].Count > 0)
            .Select(i => (scanner.AudioRefs[i], scanner.Packets[i])).ToList();
        var pcm = scanner.Pcm.Select(p => (model!.Tracks[model.Blocks[p.Key].PcmTrack!.Value], p.Value)).ToList();
        var found = audio.Count + pcm.Count;

        var output = OutputPath(broken, suffix);
        var work = new List<string>();
        var kept = false;
        try
        {
            Verification Attempt()
            {
                try { Write(broken, output, choice, video, pts, delay, audio); }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
                {
                    throw new Failure(FailureKind.WriteFailed, ex.Message, 0);
                }
                return verify(output, x => progress?.Invoke(0.8 + 0.1 * x));
            }
            var report = Attempt();
            // Sound that does not play is left out, and the picture written on its own.
            if (report.VideoError == null && report.AudioError != null && audio.Count > 0)
            {
                notes.Add("sound rejected: " + report.AudioError);
                audio.Clear();
                report = Attempt();
            }
            if (report.VideoError != null || report.VideoFrames == 0)
                throw new Failure(FailureKind.VerifyFailed, report.VideoError ?? "no frames", 0);
            var delivered = audio.Count;
            var mix = mixer != null && (audio.Count > 1 || pcm.Count > 0)
                ? MixInto(d, broken, dir, choice, video, pts, delay, audio, pcm, mixer, verify, work, notes, progress)
                : null;
            if (mix != null)
            {
                // The mix that passed is the last work file.
                File.Move(work[^1], output, true);
                work.RemoveAt(work.Count - 1);
                report = mix;
                delivered = audio.Count + pcm.Count;
            }
            progress?.Invoke(1.0);
            kept = true;
            return new Outcome(output, report.Duration, video.Count, frames.Count - keep.Count, found, delivered,
                report.AudioSeconds, mix != null, choice.Ref?.Path, choice.FromStream,
                lay.MediaBytes > 0 ? (double)scanner.Skipped / lay.MediaBytes : 0, notes);
        }
        finally
        {
            foreach (var w in work) TryDelete(w);
            if (!kept) TryDelete(output);
        }
    }

    /// <summary>
    /// Whether a scan with the reference's parameter sets finds at least two frames and at least
    /// nine tenths of what the quick scan found.
    /// </summary>
    private static unsafe bool FitsStructurally(byte* d, Codec c, Reference r,
        (long Offset, long Length)[] probe, Scanner quick)
    {
        var s = new Scanner(d, c, r.Params.NalLengthSize, r.Params.PpsIds, Array.Empty<AudioTrackRef>(), null);
        s.Scan(probe, true, 90);
        // For example, 100 frames in the quick scan need at least 90 here.
        return s.Frames.Count >= 2 && s.Frames.Count >= 0.9 * quick.Frames.Count;
    }

    /// <summary>
    /// Mixes the audio tracks into one through the mixer and writes the file with that single
    /// track. A result that fails its verification is thrown away and null returned.
    /// </summary>
    private static unsafe Verification? MixInto(byte* d, string broken, string dir, Choice pick,
        List<(VideoFrame Frame, double Time)> video, double[]? pts, double delay,
        List<(AudioTrackRef Track, List<AudioPacket> Packets)> audio,
        List<(TrackModel Track, List<AudioPacket> Packets)> pcm,
        AudioMixer mixer, Verifier verify, List<string> work, List<string> notes,
        Action<double>? progress)
    {
        // The token keeps work-file names from one run apart from another's.
        var token = Guid.NewGuid().ToString("N");
        var mixSources = new List<string>();
        try
        {
            if (audio.Count > 0)
            {
                var source = Path.Combine(dir, ".wholetake-paastmine-aac-" + token + ".mp4");
                // The path is listed in work before writing, so a partly written file is listed
                // too.
                work.Add(source);
                Mp4Writer.Write(source, new[] { broken },
                    audio.Select(a => AudioTrack((a.Track, a.Packets))).ToList());
                mixSources.Add(source);
            }
            for (int i = 0; i < pcm.Count; i++)
            {
                var (track, packets) = pcm[i];
                var wav = Path.Combine(dir, $".wholetake-paastmine-pcm-{token}-{i}.wav");
                work.Add(wav);
                // A PCM track whose format cannot be read is left out, and the other tracks are
                // still mixed.
                if (WritePcmWav(d, track.Entry, track.PcmBytesPerFrame, packets, wav))
                    mixSources.Add(wav);
                else notes.Add($"PCM track {i + 1}: its format could not be read");
            }
            // With nothing to encode there is nothing to mix.
            if (mixSources.Count == 0)
            {
                notes.Add("mix failed (nothing to mix), separate audio tracks kept");
                return null;
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            notes.Add("mix failed (" + ex.Message + "), separate audio tracks kept");
            return null;
        }

        var mixedPath = Path.Combine(dir, ".wholetake-paastmine-mix-" + token + ".m4a");
        work.Add(mixedPath);
        bool encoded;
        try
        {
            // Mixing reports into 0.90–0.95 of progress, and verification into 0.95–1.0.
            encoded = mixer(mixSources, mixedPath, x => progress?.Invoke(0.90 + 0.05 * x));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            encoded = false;
        }
        Mp4MediaTrack? encodedSamples = null;
        if (encoded)
            try { encodedSamples = Mp4Reader.Read(mixedPath).Audio.FirstOrDefault(); }
            catch (Exception ex) when (ex is IOException or InvalidDataException) { }
        if (encodedSamples == null || encodedSamples.Descriptions.Count == 0)
        {
            notes.Add("mix failed, separate audio tracks kept");
            return null;
        }
        var mixed = new Mp4OutTrack(encodedSamples);
        mixed.Descriptions.AddRange(encodedSamples.Descriptions);
        foreach (var s in encodedSamples.Samples)
            mixed.Samples.Add(new Mp4OutSample(1, s.Offset, s.Size,
                s.DecodeTicks - encodedSamples.FirstTicks, s.Duration, 0, true, s.Description));
        // A positive edit offset of the mixed file is carried over to the new track.
        if (EditMediaTimesOf(mixedPath).TryGetValue(encodedSamples.Id, out var editOffset) && editOffset > 0)
            mixed.EditMediaTime = editOffset;

        var output = Path.Combine(dir, ".wholetake-paastmine-final-" + token + ".mp4");
        work.Add(output);
        // The list of separate audio tracks is empty, so the mixed track is the only audio.
        try { Write(broken, output, pick, video, pts, delay, new(), mixed, mixedPath); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            notes.Add("mix failed (" + ex.Message + "), separate audio tracks kept");
            return null;
        }
        var report = verify(output, x => progress?.Invoke(0.95 + 0.05 * x));
        // The mix is kept only if every video frame survives, neither track reports an error, and
        // exactly one audio track remains.
        if (report.VideoFrames >= video.Count && report.VideoError == null &&
            report.AudioError == null && report.AudioTracks == 1)
        {
            work.Remove(output);
            work.Add(output);
            return report;
        }
        notes.Add("mix rejected: " + (report.AudioError ?? report.VideoError ??
            $"{report.AudioTracks} audio tracks"));
        // A rejected output is taken off the work list and deleted right away.
        work.Remove(output);
        TryDelete(output);
        return null;
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void Write(string broken, string output, Choice pick,
        List<(VideoFrame Frame, double Time)> video, double[]? pts, double delay,
        List<(AudioTrackRef Track, List<AudioPacket> Packets)> audio,
        Mp4OutTrack? mixed = null, string? mixedSource = null)
    {
        // The video track is timed on its own clock; the delay shifts its presentation times
        // and is applied as its edit offset.
        var tracks = new List<Mp4OutTrack>();

        var videoTrack = new Mp4OutTrack(pick.Template);
        videoTrack.Descriptions.Add(pick.Entry);
        var ts = videoTrack.Timescale;
        // Times are rounded half away from zero. For example, 1/30 s at 90,000 gives 3000 ticks.
        long Ticks(double s) => (long)Math.Round(s * ts, MidpointRounding.AwayFromZero);
        long shift = pts == null ? 0 : Ticks(delay);
        for (int i = 0; i < video.Count; i++)
        {
            var (f, t) = video[i];
            long at = Ticks(t);
            // The last frame repeats the gap before it, or lasts 1/30 s when it is the only frame.
            long end = i + 1 < video.Count ? Ticks(video[i + 1].Time) : Ticks(t + (i > 0 ? t - video[i - 1].Time : 1.0 / 30));
            // The composition offset is the presentation ticks plus the shift, minus the decode
            // ticks. For example, decode 3000, presentation 6000 and shift 3000 give 9000 - 3000 =
            // 6000.
            int off = pts == null ? 0 : (int)(Ticks(pts[i]) + shift - at);
            // The duration is held to at least one tick, so equal or backwards times never give
            // zero.
            videoTrack.Samples.Add(new Mp4OutSample(0, f.Offset, (int)f.Length, at, (uint)Math.Max(1, end - at), off, f.Key, 0));
        }
        // An edit is written only for a positive shift.
        if (shift > 0) { videoTrack.EditMediaTime = shift; videoTrack.EditKeepsLength = true; }
        tracks.Add(videoTrack);

        tracks.AddRange(audio.Select(AudioTrack));
        if (mixed != null) tracks.Add(mixed);

        var sources = mixedSource == null
            ? (IReadOnlyList<string>)new[] { broken }
            : new[] { broken, mixedSource };
        Mp4Writer.Write(output, sources, tracks);
    }

    private static Mp4OutTrack AudioTrack((AudioTrackRef, List<AudioPacket>) a)
    {
        var (t, packets) = a;
        var track = new Mp4OutTrack(t.Template);
        track.Descriptions.Add(t.Entry);
        // Each packet is a whole codec frame: starts are rounded from the exact position,
        // durations from the exact packet length.
        double each = (double)t.FramesPerPacket * track.Timescale / t.SampleRate;
        for (int i = 0; i < packets.Count; i++)
            track.Samples.Add(new Mp4OutSample(0, packets[i].Offset, (int)packets[i].Length,
                (long)Math.Round(i * each), (uint)Math.Round(each), 0, true, 0));
        // The trim becomes the track's edit offset.
        track.EditMediaTime = t.TrimTicks;
        return track;
    }

    /// <summary>A text dump of what a scan of the file finds, for diagnosis.</summary>
    internal static unsafe string DebugScan(string broken, string reference)
    {
        var lay = LayoutOf(broken);
        var r = lay == null ? null : LoadReference(reference);
        // The result is null when either the layout or the reference cannot be read.
        if (r == null) return null!;
        // Unlike the repair, which maps the file, this reads the whole file into memory.
        var all = File.ReadAllBytes(broken);
        fixed (byte* d = all)
        {
            var ref_layout = LayoutModelOf(reference);
            var scanner = new Scanner(d, r.Codec, r.Params.NalLengthSize, r.Params.PpsIds, r.Audio, ref_layout);
            scanner.Scan(lay!.Payloads, false);
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var lines = new List<string>();
            lines.Add($"# scan skipped {scanner.Skipped}, chunks {scanner.Chunks.Count}, aac parses [{string.Join(", ", scanner.Sizers.Select(static x => x.Parses))}]");
            // Each line is tab-separated: kind, track, offset, length and key flag.
            foreach (var f in scanner.Frames)
                lines.Add($"v\t0\t{f.Offset}\t{f.Length}\t{(f.Key ? 1 : 0)}");
            for (int i = 0; i < scanner.Packets.Length; i++)
                foreach (var p in scanner.Packets[i])
                    lines.Add($"a\t{i}\t{p.Offset}\t{p.Length}\t0");
            var times = FrameTimes(scanner, r.Fps, ref_layout?.ConstantFrameDuration, ref_layout?.VideoChunkDuration);
            foreach (var (i, l) in scanner.Pcm)
                foreach (var p in l)
                    lines.Add($"p\t{i}\t{p.Offset}\t{p.Length}\t0");
            lines.AddRange(times.Select(x => "t\t" + x.ToString("F6", inv)));
            return string.Join("\n", lines);
        }
    }
}
