/*
 * Produces a zoomed H.264 MP4 of a source video and checks it before it takes the destination
 * name. Video probes the source through VideoFrames and runs Pass once with no bitrate ceiling.
 * When the size guard asks for it, Pass runs a second time with a ceiling, writing to the same
 * partial path. Check then reopens that file, and only a passing file is moved into place. Pass
 * writes every audio track first, in its native type, then renders each output frame through
 * ZoomCamera and ZoomResampler on an even grid of FrameCount frames; Preview shares that render
 * path, and Plan derives the settings from a probe.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Priderel.Core;
using Priderel.Windows.Encoding;
using SharpGen.Runtime;
using Vortice.MediaFoundation;
using Priderel.Windows.SelfTest;

namespace Priderel.Windows.Editing;

public static class ZoomExport
{
    /// <summary>
    /// Writes a zoomed copy: source picture per frame through the zoom blocks, rendered
    /// with the sharp upscale, encoded as H.264 with every audio track carried through,
    /// every frame an absolute 100 ns timestamp.
    /// </summary>
    public static ZoomOutcome Video(string source, string destination, string suffix,
        IReadOnlyList<ZoomBlock> blocks, ZoomExportPlan plan,
        Action<ZoomProgress>? progress, CancellationToken cancel, Action<string>? log = null)
    {
        // Every note goes into the report returned with the outcome (success, cancellation or
        // handled failure) and is echoed to the log when one is given.
        var report = new List<string>();
        void Note(string s) { report.Add(s); log?.Invoke(s); }

        // Both passes write to this partial path. The destination is reached only by the move
        // after Check passes, and each failure path deletes the partial file.
        string partial = ZoomNames.PartialPath(destination);
        var camera = new ZoomCamera(blocks, ZoomCamera.DefaultRamp);
        long sizeSource;
        double srcSeconds;
        bool forced;
        try
        {
            MediaFoundationRuntime.Start();

            // The exact length comes from the stream's own presentation duration.
            using (var probe = new VideoFrames(source))
            {
                sizeSource = probe.VideoBytes;
                srcSeconds = probe.Grid.Duration;
                _ = probe.Grid.Count;
                Note($"source: {probe.Describe}");
            }
            Note(string.Create(CultureInfo.InvariantCulture,
                 $"plan: {plan.OutWidth}x{plan.OutHeight} {plan.Fps} fps {plan.VideoBitrate} bit/s, " +
                 $"sharp limit {plan.SharpLimit:F2}, blocks {ZoomCamera.Usable(blocks).Count} usable of " +
                 $"{blocks.Count}"));

            // The hidden test switch makes the size-adjustment branch runnable on a
            // source whose own first pass is already inside the limit.
            forced = Environment.GetEnvironmentVariable("WHOLETAKE_TEST_ZOOM_FORCE_SECOND_PASS") == "1";

            // The first pass runs without a ceiling, at the plan's bitrate with unconstrained VBR
            // if the encoder takes it. Its video byte count, read back from the written file, is
            // what the size guard weighs against allowed.
            PassResult first = Pass(source, partial, camera, plan, ceiling: null, pass: 1,
                srcSeconds, progress, cancel, Note);
            PassResult delivered = first;
            int passes = 1;
            long allowed = ZoomSizeGuard.AllowedVideoBytes(sizeSource, srcSeconds, first.Seconds);
            Note(string.Create(CultureInfo.InvariantCulture,
                 $"pass 1: {first.Frames} frames, video {first.VideoBytes} bytes, " +
                 $"source video {sizeSource} bytes, allowed {allowed} (× 1.2), " +
                 $"{first.Wall:F1} s"));

            // A second pass needs a plan that asks for the guard and a source with a nonzero video
            // byte count. The test switch replaces only the size comparison, not these two
            // conditions.
            if (plan.SizeGuarded && sizeSource > 0
                && (ZoomSizeGuard.NeedsSecondPass(first.VideoBytes, allowed) || forced))
            {
                int ceiling = ZoomSizeGuard.Ceiling(plan.SourceVideoBitrate);
                Note($"size guard: second pass with a {ceiling} bit/s ceiling" +
                     (forced ? " (forced by the test switch)" : ""));
                // The second pass overwrites the first pass's file, so the first result survives
                // only as numbers in the report; Pass also deletes an existing output itself.
                TryDelete(partial);
                var second = Pass(source, partial, camera, plan, ceiling, 2, srcSeconds, progress,
                    cancel, Note);
                passes = 2;
                Note(string.Create(CultureInfo.InvariantCulture,
                     $"pass 2: {second.Frames} frames, video {second.VideoBytes} bytes " +
                     $"({(double)second.VideoBytes / Math.Max(1, sizeSource):F2} × the source), " +
                     $"{second.Wall:F1} s"));
                delivered = second;
            }

            // Completion is reported with the number of passes run, before the check, which can
            // still reject the file.
            progress?.Invoke(new ZoomProgress(1, 0, null, true, passes));

            // Check returns null for a good file, or a sentence saying why it failed; that
            // sentence becomes the outcome's error.
            string? problem = Check(source, partial, plan, srcSeconds, Note);
            if (problem != null)
            {
                TryDelete(partial);
                Note($"CHECK FAILED: {problem}");
                return new ZoomOutcome(null, problem, false, report);
            }
            // When a file already stands at the destination, it is left in place and the copy goes
            // to the name ZoomNames.Destination gives instead; the outcome carries whichever path
            // was used.
            string destinationNow = File.Exists(destination)
                ? ZoomNames.Destination(source, suffix, null)
                : destination;
            File.Move(partial, destinationNow);
            Note(string.Create(CultureInfo.InvariantCulture,
                 $"delivered {destinationNow}: {new FileInfo(destinationNow).Length} bytes, passes {passes}, " +
                 $"first pass video {first.VideoBytes} bytes"));
            return new ZoomOutcome(destinationNow, null, false, report);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, thrown from inside either pass's loops, deletes the partial file and
            // reports neither a path nor an error.
            TryDelete(partial);
            Note("cancelled");
            return new ZoomOutcome(null, null, true, report);
        }
        catch (Exception ex) when (ex is SharpGenException or COMException or IOException
            or InvalidOperationException or UnauthorizedAccessException or OutOfMemoryException)
        {
            // Only the listed exception types become an error outcome; any other exception
            // propagates to the caller.
            TryDelete(partial);
            Note($"failed: {ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message}");
            return new ZoomOutcome(null, ex.Message, false, report);
        }
    }

    /// <summary>What the device would use, for the tool's periodic plan display.</summary>
    public static ZoomExportPlan? Plan(string source, Action<string>? log = null)
    {
        try
        {
            MediaFoundationRuntime.Start();
            using var probe = new VideoFrames(source);
            // A source with no duration or no picture gives no plan, which also keeps the
            // divisions below away from zero.
            if (probe.Grid.Duration <= 0 || probe.Width <= 0 || probe.Height <= 0)
                return null;
            // A frame rate with a zero denominator counts as 30 fps.
            double fps = probe.FrameRate.Item2 == 0 ? 30 : (double)probe.FrameRate.Item1 / probe.FrameRate.Item2;
            // The source's average video bitrate in bits per second: 3,000,000 bytes over 10 s
            // gives 2,400,000 bit/s.
            double sourceRate = probe.VideoBytes * 8.0 / probe.Grid.Duration;
            bool audio = AudioStreams(source).Count > 0;
            return ZoomExportPlan.For(probe.Width, probe.Height, fps, sourceRate, probe.Grid.Duration, false, audio);
        }
        catch (Exception ex) when (ex is SharpGenException or COMException or IOException
            or InvalidOperationException or UnauthorizedAccessException)
        {
            log?.Invoke($"zoom plan failed: {ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The frame count of the grid the picture arrives on: ⌊seconds × fps⌋ with 1 ms of
    /// tolerance. It is the number the checker's equality is about and the number the
    /// output's duration must be, so it lives where both read it.
    /// </summary>
    public static int FrameCount(double seconds, int fps) =>
        Math.Max(1, (int)Math.Floor(seconds * fps + 0.001));

    private sealed record PassResult(int Frames, double Seconds, long VideoBytes, double Wall);

    private static PassResult Pass(string source, string output, ZoomCamera camera, ZoomExportPlan plan,
        int? ceiling, int pass, double srcSeconds, Action<ZoomProgress>? progress, CancellationToken cancel,
        Action<string> note)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        int outW = plan.OutWidth, outH = plan.OutHeight;
        int fps = Math.Max(1, plan.Fps);
        // With the 1 ms tolerance, 10.0 s at 30 fps gives 300 frames even if the product comes out
        // as 299.9999, and a zero length still gives one frame. Check computes the same count from
        // the same inputs.
        int frames = FrameCount(srcSeconds, fps);
        var audioStreams = AudioStreams(source);

        if (File.Exists(output)) File.Delete(output);
        using var reader = new FrameStream(source);

        using (IMFAttributes attrs = MediaFactory.MFCreateAttributes(3))
        {
            // The container is MP4, hardware transforms may be used, and throttling is off so the
            // writer does not hold the caller back to pace it.
            attrs.Set(TranscodeAttributeKeys.TranscodeContainertype, TranscodeContainerTypeGuids.Mpeg4).CheckError();
            attrs.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u).CheckError();
            attrs.Set(SinkWriterAttributeKeys.DisableThrottling, 1u).CheckError();
            using var writer = MediaFactory.MFCreateSinkWriterFromURL(output, null, attrs);

            int videoStream;
            // The output stream is H.264 High profile at the plan's average bitrate; its rate
            // control is set afterwards, together with the input type, in SetEncoder.
            using (IMFMediaType outType = VideoType(VideoFormatGuids.H264, outW, outH, fps))
            {
                outType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)plan.VideoBitrate).CheckError();
                outType.Set(MfGuids.Mpeg2Profile, MfGuids.H264ProfileHigh).CheckError();
                videoStream = writer.AddStream(outType);
            }
            // The input is 32-bit RGB at the output size with a stride of four bytes per pixel,
            // the layout the resampler writes into canvas.
            using (IMFMediaType vinType = VideoType(VideoFormatGuids.Rgb32, outW, outH, fps))
            {
                vinType.Set(MediaTypeAttributeKeys.DefaultStride, (uint)(outW * 4)).CheckError();
                string settings = SetEncoder(writer, videoStream, vinType, fps, plan.VideoBitrate, ceiling);
                note($"pass {pass} encoder settings: {settings}");
            }

            // Audio is read through a reader of its own, created only when the source has audio
            // tracks.
            using var audio = audioStreams.Count > 0
                ? MediaFactory.MFCreateSourceReaderFromURL(source, null) : null;
            var audioOut = new Dictionary<int, int>();
            if (audio != null)
            {
                audio.SetStreamSelection(SourceReaderIndex.AllStreams, false);
                foreach (int index in audioStreams)
                {
                    using IMFMediaType? native = audio.GetNativeMediaType(index, 0);
                    // Each audio track keeps its native type on both sides of the writer, so its
                    // samples are copied through without decoding or encoding. audioOut maps the
                    // source stream index to the writer's stream index.
                    int stream = writer.AddStream(native);
                    writer.SetInputMediaType(stream, native!, null);
                    audioOut[index] = stream;
                    audio.SetStreamSelection(index, true);
                }
            }

            writer.BeginWriting();
            note($"pass {pass} encoder: H.264 {outW}x{outH} {fps} fps; " +
                 $"{EncoderProbe.Describe(writer, videoStream).Name}");

            long audioSamples = 0;
            if (audio != null)
            {
                var done = new HashSet<int>();
                // Every audio sample is written before any video frame. The loop reads from
                // whichever selected stream has data and ends once each audio stream has reported
                // its end.
                while (done.Count < audioOut.Count)
                {
                    cancel.ThrowIfCancellationRequested();
                    using IMFSample? sample = audio.ReadSample(SourceReaderIndex.AllStreams, 0,
                        out int index, out SourceReaderFlag flags, out long time);
                    if ((flags & SourceReaderFlag.Error) != 0) throw new InvalidOperationException("audio read error");
                    // The sample is handed to the writer as read, with the time the source gave
                    // it.
                    if (sample != null && audioOut.TryGetValue(index, out int stream))
                    {
                        writer.WriteSample(stream, sample);
                        audioSamples++;
                    }
                    if ((flags & SourceReaderFlag.EndOfStream) != 0) done.Add(index);
                }
            }

            var resampler = new ZoomResampler();
            // One canvas is reused for every frame. WriteFrame copies it into a fresh buffer, so
            // overwriting it for the next frame does not touch what was already written.
            var canvas = new byte[outW * outH * 4];
            var window = new List<(double, double)>(); // wall seconds, fraction
            double lastReport = -1;
            int zoomedOut = 0, rampFrames = 0;

            for (int i = 0; i < frames; i++)
            {
                cancel.ThrowIfCancellationRequested();
                // Output frame i shows the source at i / fps seconds; AdvanceTo must find a source
                // picture for that time or the pass fails.
                double t = i / (double)fps;
                if (!reader.AdvanceTo(t))
                    throw new InvalidOperationException($"no source picture for {t:F3} s");
                var state = camera.State(t);
                var rect = ZoomCamera.RectFor(state.Factor, state.Point, reader.Width, reader.Height);
                resampler.Render(reader.Current, reader.Width, reader.Height, rect, state.AtTarget, canvas,
                    outW, outH);
                // These counts serve only the report: frames with a factor above 1 are split into
                // those held at the target and those on a ramp.
                if (state.Factor > 1.000000001)
                {
                    if (state.AtTarget) zoomedOut++; else rampFrames++;
                }

                // Both ends are rounded from the frame index, so durations differ by one tick at
                // most and never drift. At 30 fps, frame 0 runs from 0 to 333,333 and frame 1 to
                // 666,667, giving 333,333 and 333,334, and 30 frames end at exactly 10,000,000.
                long start = (long)Math.Round(i * 10_000_000.0 / fps);
                long end = (long)Math.Round((i + 1) * 10_000_000.0 / fps);
                WriteFrame(writer, videoStream, canvas, start, end - start);

                double wall = clock.Elapsed.TotalSeconds;
                // Progress is reported at most every half second of wall time, and always for the
                // last frame. The window keeps the latest 200 points, from which ZoomEta estimates
                // the time left.
                if (wall - lastReport >= 0.5 || i == frames - 1)
                {
                    lastReport = wall;
                    double fraction = (i + 1) / (double)frames;
                    window.Add((wall, fraction));
                    if (window.Count > 200) window.RemoveAt(0);
                    progress?.Invoke(new ZoomProgress(fraction, wall,
                        ZoomEta.Remaining(window), false, pass));
                }
            }
            progress?.Invoke(new ZoomProgress(1, clock.Elapsed.TotalSeconds, null, true, pass));
            // Finalize completes the MP4; the byte count below is read only after the writer is
            // disposed at the end of this block.
            writer.Finalize();

            note($"pass {pass} written: {frames} frames at {fps} fps ({zoomedOut} held zoomed, {rampFrames} on a " +
                 $"ramp), {reader.Decoded} source frames decoded, {audioSamples} audio samples passed through");
        }

        // The video size is the sum of the video sample sizes in the written file, without
        // container or audio bytes; a file with no video track counts as 0.
        long videoBytes = Mp4Reader.Read(output).Video?.Samples.Sum(s => (long)s.Size) ?? 0;
        // Seconds is the grid's length, frames / fps, not the source's length.
        return new PassResult(frames, frames / (double)fps, videoBytes, clock.Elapsed.TotalSeconds);
    }

    /// <summary>
    /// Sets the encoder's input type with the first rate control it accepts: peak-constrained
    /// when a ceiling is given, then unconstrained, then the encoder's default.
    /// </summary>
    /// <remarks>
    /// A refusal is remembered and thrown only after every attempt fails, so one encoder
    /// refusing peak constraint does not fail the export that the next setting can still settle.
    /// </remarks>
    private static string SetEncoder(IMFSinkWriter writer, int stream, IMFMediaType vin, int fps, int bitrate,
        int? ceiling)
    {
        // The attempts run in order: peak-constrained only when a ceiling is given, then
        // unconstrained VBR, then no rate-control setting at all.
        var attempts = new List<(string Label, Action<IMFAttributes> Settings)>();
        if (ceiling is int cap)
        {
            attempts.Add(($"peak-constrained VBR mean {bitrate} max {cap}", a =>
            {
                a.Set(MfGuids.RateControlMode, 1u).CheckError();      // eAVEncCommonRateControlMode_PeakConstrainedVBR
                a.Set(ZoomGuids.MeanBitRate, (uint)bitrate).CheckError();
                a.Set(ZoomGuids.MaxBitRate, (uint)cap).CheckError();
            }));
        }
        attempts.Add(($"unconstrained VBR mean {bitrate}", a =>
        {
            a.Set(MfGuids.RateControlMode, MfGuids.UnconstrainedVbr).CheckError();
            a.Set(ZoomGuids.MeanBitRate, (uint)bitrate).CheckError();
        }));
        attempts.Add(("encoder default rate control", _ => { }));

        Exception? recorded = null;
        foreach ((string label, Action<IMFAttributes> settings) in attempts)
        {
            try
            {
                using IMFAttributes enc = MediaFactory.MFCreateAttributes(5);
                // Each attempt starts from fresh attributes with no B-pictures and a GOP of two
                // seconds of frames, which is 60 at 30 fps.
                enc.Set(MfGuids.BPictureCount, 0u).CheckError();
                enc.Set(MfGuids.GopSize, (uint)Math.Max(1, fps * 2)).CheckError();
                settings(enc);
                // The first attempt the writer accepts ends the search. Its label goes into the
                // report, with the code of the last refusal when one came before it.
                writer.SetInputMediaType(stream, vin, enc);
                return label + (recorded == null ? "" : $" (after a refusal: 0x{recorded.HResult:X8})");
            }
            catch (SharpGenException ex)
            {
                recorded = ex;
            }
        }
        // This is reached only when every attempt was refused, and it rethrows the last refusal.
        throw recorded ?? new InvalidOperationException("the encoder took no settings");
    }

    private static void TryDelete(string p)
    {
        // Deletion errors are swallowed, so cleaning up never replaces the outcome being returned.
        try { if (File.Exists(p)) File.Delete(p); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>Stream numbers of every audio track in a file, in file order.</summary>
    private static List<int> AudioStreams(string path)
    {
        var result = new List<int>();
        using IMFSourceReader reader = MediaFactory.MFCreateSourceReaderFromURL(path, null);
        // Stream indices are tried from 0 until the reader refuses one, which marks the end of the
        // list.
        for (int i = 0; ; i++)
        {
            IMFMediaType t;
            try
            {
                t = reader.GetNativeMediaType(i, 0);
            }
            catch (SharpGenException)
            {
                break; // past the last stream
            }
            using (t)
            {
                if (t.MajorType == MediaTypeGuids.Audio) result.Add(i);
            }
        }
        return result;
    }

    private static IMFMediaType VideoType(Guid subtype, int w, int h, int fps)
    {
        // Both the H.264 output type and the RGB32 input type are built here, so they share size,
        // rate, progressive scan and square pixels.
        IMFMediaType t = MediaFactory.MFCreateMediaType();
        t.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
        t.Set(MediaTypeAttributeKeys.Subtype, subtype).CheckError();
        t.Set(MediaTypeAttributeKeys.InterlaceMode, MfGuids.ProgressiveInterlace).CheckError();
        t.Set(MediaTypeAttributeKeys.FrameSize, MfGuids.Pack((uint)w, (uint)h)).CheckError();
        t.Set(MediaTypeAttributeKeys.FrameRate, MfGuids.Pack((uint)fps, 1)).CheckError();
        t.Set(MediaTypeAttributeKeys.PixelAspectRatio, MfGuids.Pack(1, 1)).CheckError();
        return t;
    }

    private static unsafe void WriteFrame(IMFSinkWriter writer, int stream, byte[] bgra, long time, long duration)
    {
        using IMFMediaBuffer buffer = MediaFactory.MFCreateMemoryBuffer(bgra.Length);
        buffer.Lock(out nint dst, out _, out _);
        try { Marshal.Copy(bgra, 0, dst, bgra.Length); }
        finally { buffer.Unlock(); }
        // A new buffer holds no valid bytes until its length is set, so CurrentLength is set after
        // the copy. The sample's time and duration are in 100 ns ticks, as computed in Pass.
        buffer.CurrentLength = bgra.Length;
        using IMFSample sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = time;
        sample.SampleDuration = duration;
        writer.WriteSample(stream, sample);
    }

    /// <summary>
    /// Reopens the copy by its own headers: every frame, an even grid at the plan's frame
    /// rate, the source's length, as many sound tracks as the source, and a complete decode
    /// of every stream.
    /// </summary>
    public static string? Check(string source, string output, ZoomExportPlan plan, double srcSeconds,
        Action<string> note)
    {
        var src = Mp4Reader.Read(source);
        var mov = Mp4Reader.Read(output);
        // The copy must have a video track; the rest of the check runs against it.
        if (mov.Video is not { } v) return "no video in the copy";
        int fps = Math.Max(1, plan.Fps);
        int frames = FrameCount(srcSeconds, fps);
        var durations = v.Samples.Select(s => s.Duration).Distinct().ToList();
        double wallSeconds = v.EndSeconds - v.StartSeconds;
        note(string.Create(CultureInfo.InvariantCulture,
             $"check: frames {v.Samples.Count} (expected {frames}), frame durations " +
             $"{string.Join("/", durations)} at timescale {v.Timescale}, length {wallSeconds:F3} s vs source " +
             $"{srcSeconds:F3} s, audio tracks source {src.Audio.Count()} copy {mov.Audio.Count()}"));

        // The count must match FrameCount exactly, the same number Pass wrote.
        if (v.Samples.Count != frames) return $"{v.Samples.Count} frames instead of {frames}";
        // Each sample's duration, in the track's own timescale, must lie within 0.5 ms of 1/fps.
        // At 30 fps with a timescale of 30,000, a duration of 1,000 is exactly 1/30 s.
        if (v.Samples.Any(s => Math.Abs(s.Duration / (double)v.Timescale - 1.0 / fps) > 0.0005))
            return "the frame rate is not constant";
        // The copy's length may differ from the source by one frame plus 1 ms, since FrameCount
        // rounds the source length down to whole frames.
        if (Math.Abs(wallSeconds - srcSeconds) > 1.0 / fps + 0.001)
            return string.Create(CultureInfo.InvariantCulture, $"length {wallSeconds:F3} s, source {srcSeconds:F3} s");
        // Only the number of audio tracks is compared.
        if (mov.Audio.Count() != src.Audio.Count()) return "the sound is missing from the copy";

        // The full decode runs last, after the cheaper header checks. Any stream with an error or
        // an early stop fails the copy, and the video must decode to exactly the expected frame
        // count.
        foreach (DecodedStream d in MfReadback.DecodeAll(output, _ => { }))
        {
            note($"decode {(d.IsVideo ? "video" : "audio")}: {d.Samples} samples, " +
                 $"{d.FirstSeconds:F3}–{d.EndSeconds:F3} s, end reached {d.ReachedEnd}, " +
                 $"error {d.Error ?? "none"}");
            if (d.Error != null || !d.ReachedEnd) return "the copy does not decode (" + (d.Error ?? "stopped early") + ")";
            if (d.IsVideo && d.Samples != frames) return $"{d.Samples} frames decode of {frames}";
        }
        return null;
    }

    /// <summary>
    /// One output frame of the export for the tool's preview, from a source picture and
    /// the camera: the same path the export uses, so what the preview shows is what a
    /// viewer sees. <paramref name="sourceFrame"/> is 32-bit picture of
    /// <paramref name="sw"/>×<paramref name="sh"/>.
    /// </summary>
    public static byte[] Preview(byte[] sourceFrame, int sw, int sh, ZoomCamera camera, double t, int w, int h)
    {
        (double scale, ZPoint center, bool sharp) = camera.State(t);
        var canvas = new byte[w * h * 4];
        // These are the same State, RectFor and Render steps as the video loop in Pass, with a
        // fresh resampler and canvas for each call.
        new ZoomResampler().Render(sourceFrame, sw, sh, ZoomCamera.RectFor(scale, center, sw, sh), sharp, canvas,
            w, h);
        return canvas;
    }
}
