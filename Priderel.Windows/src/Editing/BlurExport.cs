/*
 * Makes a redacted copy of a video or picture and checks it before delivering it. The copy is
 * written to a partial file and is moved onto the destination only after its check passes; on a
 * handled failure or a cancellation the partial file is deleted. Every path returns a BlurOutcome
 * that carries the collected log lines. For video, decoded frames are mapped onto the slots of a
 * FramePlan, each frame is redacted and encoded to H.264 through a Media Foundation sink writer,
 * and compressed audio is copied through unless share is set. Check then reopens source and copy
 * and compares timing, length, sound, decodability and pixels inside and outside each area.
 */
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Priderel.Core;
using Priderel.Windows.Encoding;
using Priderel.Windows.Licensing;
using Priderel.Windows.SelfTest;
using Vortice.MediaFoundation;

namespace Priderel.Windows.Editing;

/// <summary>Rewrites a video or a picture with its hidden areas written in.</summary>
public static class BlurExport
{
    /// <summary>Largest difference allowed in the picture outside the areas.</summary>
    public const double OutsideLimit = 6.0;

    /// <summary>Rewrites a video frame by frame and checks the copy.</summary>
    /// <param name="share">A copy for sharing: without its sound.</param>
    public static BlurOutcome Video(string source, string destination,
        IReadOnlyList<RedactRegion> regions, bool share,
        Action<double>? onProgress = null, CancellationToken cancel = default, Action<string>? log = null)
    {
        // The report list gathers every line, so the returned outcome holds the whole log even
        // when no log callback is given.
        var report = new List<string>();
        void Log(string s) { report.Add(s); log?.Invoke(s); }
        // Blur and pixelate are Pro; without it every area is written as a box.
        regions = RedactPolicy.Allowed(regions, ProAccess.Allows(ProFeature.Redaction));
        // All writing goes to this partial path, and the destination is only reached by the
        // File.Move after a passing check.
        var partial = RedactNames.PartialPath(destination);
        try
        {
            // Media Foundation is started before any reader or sink writer is created below.
            MediaFoundationRuntime.Start();

            using var frames = new VideoFrames(source);
            Log($"source: {frames.Describe}");
            FrameGrid grid = frames.Grid;
            int width = frames.Width, height = frames.Height;
            if (width % 2 == 1 || height % 2 == 1)
                Log("odd size: the encoder pads it");

            var audio = AudioStreams(source);
            // The plan is built from each decoded frame's time in seconds (100 ns units divided by
            // 1e7) and the source frame rate. SourceOfSlot later names the source frame that fills
            // each output slot, so a source frame may repeat or be left out.
            FramePlan plan = FramePlan.For(Enumerable.Range(0, grid.Count).Select(
                k => frames.Time100ns(k) / 1e7).ToList(), frames.FrameRate);
            if (plan.Resampled)
                Log($"variable frame rate: written at {plan.Rate.Item1} fps, " +
                    $"{plan.SlotTimes.Count} pictures for {grid.Count}, {plan.Skipped} shorter than a slot left out");

            // A leftover partial file from an earlier run is removed before the sink writer
            // creates the file anew.
            if (File.Exists(partial)) File.Delete(partial);
            // The store asks for an MP4 container, allows hardware transforms and turns off
            // throttling; it is disposed in the outer finally, after the writer is done.
            IMFAttributes attributes = MediaFactory.MFCreateAttributes(3)!;
            try
            {
                attributes.Set(TranscodeAttributeKeys.TranscodeContainertype, TranscodeContainerTypeGuids.Mpeg4).CheckError();
                attributes.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u).CheckError();
                attributes.Set(SinkWriterAttributeKeys.DisableThrottling, 1u).CheckError();

                using IMFSinkWriter writer = MediaFactory.MFCreateSinkWriterFromURL(partial, null, attributes)!;
                // The length is clamped to at least 0.1 s, so CopyBitrate never receives a zero or
                // negative duration.
                double duration = Math.Max(0.1, grid.Duration);
                uint rate = FramePlan.CopyBitrate(frames.VideoBytes, duration);

                using IMFMediaType outputType = VideoType(VideoFormatGuids.H264, width, height, plan.Rate)!;
                outputType.Set(MediaTypeAttributeKeys.AvgBitrate, rate).CheckError();
                outputType.Set(MfGuids.Mpeg2Profile, MfGuids.H264ProfileHigh).CheckError();
                int videoIndex = writer.AddStream(outputType);

                using IMFMediaType inputType = VideoType(VideoFormatGuids.Rgb32, width, height, plan.Rate)!;
                // The input is uncompressed RGB32 with a stride of exactly four bytes per pixel,
                // which matches the bgra arrays that WriteFrame copies in whole.
                inputType.Set(MediaTypeAttributeKeys.DefaultStride, (uint)(width * 4)).CheckError();
                using IMFAttributes encoderAttributes = MediaFactory.MFCreateAttributes(2)!;
                encoderAttributes.Set(MfGuids.BPictureCount, 0u).CheckError();
                // The key-frame interval is about one second: rate numerator over denominator,
                // rounded, at least 1. For example, 30000/1001 gives 29.97, which rounds to 30.
                encoderAttributes.Set(MfGuids.GopSize,
                    (uint)Math.Max(1, Math.Round((double)plan.Rate.Item1 / Math.Max(1, plan.Rate.Item2)))).CheckError();
                writer.SetInputMediaType(videoIndex, inputType, encoderAttributes);

                // sound passes through as compressed samples
                IMFSourceReader? reader = !share && audio.Count > 0
                    ? MediaFactory.MFCreateSourceReaderFromURL(source, null)! : null;
                try
                {
                    // Maps each source reader audio stream index to the sink writer stream index
                    // it was added as.
                    var map = new Dictionary<int, int>();
                    if (reader is not null)
                    {
                        // All streams are deselected first and then only the audio streams are
                        // selected, so ReadSample on AnyStream returns audio samples only.
                        reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
                        foreach (int index in audio)
                        {
                            using IMFMediaType type = reader.GetNativeMediaType(index, 0)!;
                            // The native compressed type serves as both the output and the input
                            // type, so the writer stores the samples without re-encoding them.
                            int output = writer.AddStream(type);
                            writer.SetInputMediaType(output, type, null);
                            map[index] = output;
                            reader.SetStreamSelection(index, true);
                        }
                    }
                    // BeginWriting has to follow every AddStream and SetInputMediaType call, both
                    // video and audio.
                    writer.BeginWriting();
                    Log($"encoder: H.264 {width}x{height} {rate / 1e6:F1} Mbit/s; {EncoderProbe.Describe(writer, videoIndex).Name}");

                    long audioSamples = 0;
                    if (reader is not null)
                    {
                        var ended = new HashSet<int>();
                        // All audio is copied before any video frame is written. The loop ends
                        // once each mapped stream has reported end of stream; a call that returns
                        // no sample only updates the flags.
                        while (ended.Count < map.Count)
                        {
                            cancel.ThrowIfCancellationRequested();
                            using IMFSample? sample = reader.ReadSample(
                                SourceReaderIndex.AnyStream, 0, out int got, out SourceReaderFlag flags, out long _);
                            if ((flags & SourceReaderFlag.Error) != 0)
                                throw new InvalidOperationException("audio read error");
                            if (sample is not null && map.TryGetValue(got, out int output))
                            { writer.WriteSample(output, sample); audioSamples++; }
                            if ((flags & SourceReaderFlag.EndOfStream) != 0) ended.Add(got);
                        }
                    }

                    int done = 0;
                    for (int slot = 0; slot < plan.SlotTimes.Count; slot++)
                    {
                        cancel.ThrowIfCancellationRequested();
                        // When the source is resampled, k can repeat over neighbouring slots or
                        // jump past short source frames.
                        int k = plan.SourceOfSlot[slot];
                        byte[] bgra = frames.Frame(k) ?? throw new InvalidOperationException($"frame {k} could not be decoded");
                        double time = plan.SlotTimes[slot];
                        // Areas are switched on by the source frame's own time, not the slot time,
                        // so a region's active window follows the original frames. done counts the
                        // frames in which Apply reported a change.
                        if (Redactor.Apply(bgra, width, height, width * 4, regions, grid.TimeOf(k)) > 0) done++;
                        long at = (long)Math.Round(time * Units.PerSecond);
                        // Each sample lasts until the next slot starts, and the last one lasts
                        // until the grid's end. Math.Max(1, …) keeps the duration positive when
                        // the last slot lies at or after grid.Duration.
                        long length = slot + 1 < plan.SlotTimes.Count
                            ? (long)Math.Round(plan.SlotTimes[slot + 1] * Units.PerSecond) - at
                            : (long)Math.Round((grid.Duration - time) * Units.PerSecond);
                        WriteFrame(writer, videoIndex, bgra, at, Math.Max(1, length));
                        // Encoding fills progress up to 0.9, the check starts at 0.92, and
                        // delivery reports 1.0.
                        onProgress?.Invoke((slot + 1) / (double)plan.SlotTimes.Count * 0.9);
                    }
                    // Finalize completes the file; Check reads it only after this point.
                    writer.Finalize();
                    Log($"written: {plan.SlotTimes.Count} frames ({done} with a hidden area), {audioSamples} audio samples passed through");
                }
                finally { reader?.Dispose(); }
            }
            finally { attributes.Dispose(); }

            onProgress?.Invoke(0.92);
            // Sound is expected to be absent when a sharing copy was asked for or when the source
            // had no audio track.
            string? problem = Check(source, partial, regions, share || audio.Count == 0, Log, cancel);
            if (problem is not null)
            {
                TryDelete(partial);
                Log($"CHECK FAILED: {problem}");
                return new BlurOutcome(null, problem, false, report);
            }
            File.Move(partial, destination);
            onProgress?.Invoke(1.0);
            Log($"delivered {destination}");
            return new BlurOutcome(destination, null, false, report);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the partial file is removed and the outcome has neither path nor
            // message, only the cancelled flag.
            TryDelete(partial); Log("cancelled"); return new BlurOutcome(null, null, true, report);
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or System.Runtime.InteropServices.COMException
                                 or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Only the listed exception types become a failed outcome; any other type propagates
            // to the caller after the partial file stays where it is.
            TryDelete(partial);
            Log($"failed: {ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message}");
            return new BlurOutcome(null, ex.Message, false, report);
        }
    }

    /// <summary>
    /// Errors while deleting are swallowed, so cleanup never replaces the failure being reported.
    /// </summary>
    static void TryDelete(string p)
    {
        try { if (File.Exists(p)) File.Delete(p); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Source-stream indices of the video's audio tracks, by media type.</summary>
    static List<int> AudioStreams(string path)
    {
        var found = new List<int>();
        using var reader = MediaFactory.MFCreateSourceReaderFromURL(path, null)!;
        // Streams are probed in order until GetNativeMediaType throws, which ends the scan; only
        // each stream's first native type is examined.
        for (int index = 0; ; index++)
        {
            IMFMediaType type;
            try { type = reader.GetNativeMediaType(index, 0)!; }
            catch (SharpGen.Runtime.SharpGenException) { break; }
            using (type) if (type.MajorType == MediaTypeGuids.Audio) found.Add(index);
        }
        return found;
    }

    static IMFMediaType VideoType(Guid subtype, int w, int h, (uint, uint) rate)
    {
        IMFMediaType type = MediaFactory.MFCreateMediaType()!;
        type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
        type.Set(MediaTypeAttributeKeys.Subtype, subtype).CheckError();
        type.Set(MediaTypeAttributeKeys.InterlaceMode, MfGuids.ProgressiveInterlace).CheckError();
        type.Set(MediaTypeAttributeKeys.FrameSize, MfGuids.Pack((uint)w, (uint)h)).CheckError();
        // The frame-rate denominator is clamped to at least 1, and pixels are declared square and
        // progressive.
        type.Set(MediaTypeAttributeKeys.FrameRate, MfGuids.Pack(rate.Item1, Math.Max(1u, rate.Item2))).CheckError();
        type.Set(MediaTypeAttributeKeys.PixelAspectRatio, MfGuids.Pack(1, 1)).CheckError();
        return type;
    }

    internal static void WriteFrame(IMFSinkWriter writer, int stream, byte[] bgra, long time, long duration)
    {
        // The whole array is copied into a new memory buffer while it is locked. CurrentLength
        // must then be set, or the buffer reports that it holds no data.
        using var buffer = MediaFactory.MFCreateMemoryBuffer(bgra.Length)!;
        buffer.Lock(out IntPtr data, out _, out _);
        try { System.Runtime.InteropServices.Marshal.Copy(bgra, 0, data, bgra.Length); }
        finally { buffer.Unlock(); }
        buffer.CurrentLength = bgra.Length;
        using var sample = MediaFactory.MFCreateSample()!;
        sample.AddBuffer(buffer);
        sample.SampleTime = time;
        sample.SampleDuration = duration;
        writer.WriteSample(stream, sample);
    }

    /// <summary>The written copy: same picture, same sound, same length, areas gone.</summary>
    public static string? Check(string source, string output, IReadOnlyList<RedactRegion> regions,
        bool expectNoAudio, Action<string> note, CancellationToken cancel = default)
    {
        // Both files are parsed as MP4 containers; a copy without a video track fails at once.
        Mp4Media before = Mp4Reader.Read(source), after = Mp4Reader.Read(output);
        Mp4MediaTrack? v = after.Video;
        if (v is null) return "no video in the copy";
        Mp4MediaTrack? s = before.Video;
        note($"frames: source {s?.Samples.Count} copy {v.Samples.Count}; " +
             $"length source {before.LengthSeconds:F3} s copy {after.LengthSeconds:F3} s; " +
             $"audio tracks source {before.Audio.Count()} copy {after.Audio.Count()}");
        // The expected slot times are rebuilt from the source's sample times, and
        // FrameMatch.Problem compares them against the copy's sample times.
        FramePlan? plan = s is null ? null
            : FramePlan.For(FrameMatch.Times(s), (0, 1));

        if (plan is not null)
        {
            string? wrong = FrameMatch.Problem(plan.SlotTimes, FrameMatch.Times(v));
            if (wrong is not null) return wrong;
        }
        // The tolerance for the end time is one average source frame plus 2 ms. For example, 300
        // samples over 10 s give a period of 0.0333 s, so the ends may differ by about 0.035 s;
        // with one sample or none, 1/30 s is used.
        double period = (s is not null && s.Samples.Count > 1)
            ? (s.EndSeconds - s.StartSeconds) / s.Samples.Count : 1.0 / 30;
        if (s is not null && Math.Abs(v.EndSeconds - s.EndSeconds) > period + 0.002)
            return $"video ends at {v.EndSeconds:F3} s instead of {s.EndSeconds:F3} s";
        if (!expectNoAudio && after.Audio.Count() != before.Audio.Count())
            return "the sound is missing from the copy";
        if (expectNoAudio && after.Audio.Any()) return "the copy has sound although it should not";

        // Every stream in the copy must decode to its end without error, and the decoded video
        // frame count must equal the container's sample count.
        foreach (DecodedStream stream in MfReadback.DecodeAll(output, _ => { }))
        {
            note($"decode {(stream.IsVideo ? "video" : "audio")}: {stream.Samples} samples, " +
                 $"{stream.FirstSeconds:F3}–{stream.EndSeconds:F3} s, end reached {stream.ReachedEnd}, " +
                 $"error {stream.Error ?? "none"}");
            if (stream.Error is not null || !stream.ReachedEnd)
                return $"the copy does not decode ({stream.Error ?? "stopped early"})";
            if (stream.IsVideo && stream.Samples != v.Samples.Count)
                return $"{stream.Samples} frames decode of {v.Samples.Count} in the copy";
        }

        // pictures: decode both, compare away from the areas and inside them
        using var original = new VideoFrames(source);
        using var copy = new VideoFrames(output);
        if (original.Width != copy.Width || original.Height != copy.Height)
            return $"size {copy.Width}x{copy.Height} instead of {original.Width}x{original.Height}";

        // The first decoded frame of the copy must start within 2 ms of the original's.
        double shift = (copy.Time100ns(0) - original.Time100ns(0)) / 1e7;
        note($"first frame: source {original.Time100ns(0)/1e7:F4} s copy {copy.Time100ns(0)/1e7:F4} s; " +
             $"encoder size {copy.Width}x{copy.Height}");
        if (Math.Abs(shift) > 0.002)
            return $"the picture starts {shift:F3} s later than in the original";
        int checkedFrames = 0;
        for (int i = 0; i < regions.Count; i++)
        {
            RedactRegion region = regions[i];
            // For each region, the sampled source frames are visited in ascending order. SlotOf
            // finds the output slot, and ShownIn picks the source frame actually encoded in that
            // slot, so the comparison matches what was written.
            foreach (int index in RedactCheck.CheckFrames(original.Grid, region).OrderBy(x => x))
            {
                cancel.ThrowIfCancellationRequested();
                int slot = SubtitleBurn.SlotOf(plan!, index);
                byte[]? source_has = original.Frame(SubtitleBurn.ShownIn(plan!, slot, index));
                byte[]? copy_has = copy.Frame(slot);
                if (source_has is null || copy_has is null)
                    return $"frame {index} could not be read back";
                PixelRect area = region.Pixels(original.Width, original.Height);
                // A frame is compared only when Measure gives a result for both pictures;
                // otherwise it is passed over and not counted.
                if (RedactCheck.Measure(source_has, original.Width * 4, area) is { } had &&
                    RedactCheck.Measure(copy_has, copy.Width * 4, area) is { } has)
                {
                    double t = original.Grid.TimeOf(index);
                    // The outside comparison leaves out every region active at that time, not only
                    // the one being checked.
                    var active = regions.Where(q => q.Active(t)).Select(q => q.Pixels(original.Width, original.Height)).ToList();
                    double outside = RedactCheck.OutsideDifference(source_has, copy_has,
                        original.Width, original.Height, original.Width * 4, active, 16, 2);
                    note(string.Create(CultureInfo.InvariantCulture,
                         $"region {i + 1} ({region.Style}) frame {index} t {t:F3}: detail {had.Detail:F1} -> {has.Detail:F1}, " +
                         $"variance {had.Variance:F0} -> {has.Variance:F0}, mean {has.Mean:F0}; " +
                         $"outside diff {outside:F2}"));
                    // Judge decides per style whether the measured change inside the area is
                    // enough, and the first problem found ends the check.
                    if (RedactCheck.Judge(region.Style, had, has) is { } problem)
                        return $"area {i + 1} at {t:F2} s: {problem}";
                    if (outside > OutsideLimit)
                        return $"the picture outside the areas changed at {t:F2} s (difference {outside:F1})";
                    checkedFrames++;
                }
            }
        }
        // A null result means the copy passed; it fails when areas exist but no frame could be
        // measured.
        return checkedFrames > 0 || regions.Count == 0 ? null : "no frame could be checked";
    }

    /// <summary>Redacts a picture and 'CHECKS'.</summary>
    public static BlurOutcome Picture(string source, string destination,
        IReadOnlyList<RedactRegion> regions, Action<string>? log = null)
    {
        var report = new List<string>();
        void Note(string s) { report.Add(s); log?.Invoke(s); }
        regions = RedactPolicy.Allowed(regions, ProAccess.Allows(ProFeature.Redaction));
        var partial = RedactNames.PartialPath(destination);
        try
        {
            var (pixels, width, height) = LoadPicture(source);
            // The untouched pixels are kept before Apply changes the array in place, because both
            // comparisons below need them.
            var original = (byte[])pixels.Clone();
            Redactor.Apply(pixels, width, height, width * 4, regions);

            // PNG is lossless, so outside the areas the read-back picture must match almost
            // exactly (limit 0.001), unlike the 6.0 allowed for video.
            var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write))
            { encoder.Save(file); file.Flush(true); }

            // The picture is read back from disk, so the checks cover what the encoder actually
            // wrote.
            var (back, backWidth, backHeight) = LoadPicture(partial);
            if (backWidth != width || backHeight != height) throw new InvalidOperationException("size changed");

            for (int i = 0; i < regions.Count; i++)
            {
                RedactRegion region = regions[i];
                var area = region.Pixels(width, height);
                // As with video, an area is judged only when both measurements return a value.
                if (RedactCheck.Measure(original, width * 4, area) is { } had &&
                    RedactCheck.Measure(back, width * 4, area) is { } has)
                {
                    Note($"region {i + 1} ({region.Style}): detail {had.Detail:F1} -> {has.Detail:F1}");
                    if (RedactCheck.Judge(region.Style, had, has) is { } problem)
                        throw new InvalidOperationException($"area {i + 1}: {problem}");
                }
            }
            double outside = RedactCheck.OutsideDifference(original, back, width, height, width * 4,
                regions.Select(r => r.Pixels(width, height)).ToList(), 0, 1);
            Note($"outside diff {outside:F3}");
            if (outside > 0.001) throw new InvalidOperationException("the picture outside the areas changed");

            // Delivery happens only after every area and the outside difference have passed.
            File.Move(partial, destination);
            Note($"delivered {destination}");
            return new BlurOutcome(destination, null, false, report);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
                                 or NotSupportedException or UnauthorizedAccessException
                                 or FormatException
                                 or System.Runtime.InteropServices.ExternalException)
        {
            // Any handled failure removes the partial file, and the exception message becomes the
            // outcome's problem.
            TryDelete(partial);
            Note("failed: " + ex.Message);
            return new BlurOutcome(null, ex.Message, false, report);
        }
    }

    /// <summary>Reads a picture as BGRA bytes from the top row down, with its pixel size.</summary>
    public static (byte[] pixels, int width, int height) LoadPicture(string path)
    {
        // FileShare.ReadWrite lets the file open while another handle has it open for writing. The
        // OnLoad cache reads the pixels before the stream is disposed at return.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        BitmapSource frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        // Pixels in other formats are converted, so callers always receive four bytes per pixel in
        // BGRA order.
        if (frame.Format != PixelFormats.Bgra32)
            frame = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        int width = frame.PixelWidth, height = frame.PixelHeight;
        var pixels = new byte[width * height * 4];
        // A stride of width times four with no padding makes the array exactly width × height × 4
        // bytes, row after row.
        frame.CopyPixels(pixels, width * 4, 0);
        return (pixels, width, height);
    }
}
