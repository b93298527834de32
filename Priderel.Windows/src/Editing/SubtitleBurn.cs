using System.IO;
using System.Runtime.InteropServices;
using Priderel.Core;
using Priderel.Windows.Encoding;
using Vortice.MediaFoundation;
using Mf = Vortice.MediaFoundation.MediaFactory;

namespace Priderel.Windows.Editing;

/// <summary>
/// Burns a finished SRT into the picture of an .mp4, and proves the result.
///
/// <para>Every video sample is decoded through the Media Foundation source reader, the text is drawn onto the
/// picture, and the picture is written back through the sink writer at the same size and with per-slot timing,
/// while every audio sample is passed through and written again verbatim.</para>
///
/// <para>Each cue is laid out once with WPF's <c>TextBlock</c>/<c>Border</c> in Segoe UI and drawn into a
/// premultiplied bitmap that is blended onto every picture the cue is on screen for.</para>
///
/// <para><b>The proof is not "it wrote a file".</b> Before the file is delivered, <see cref="Check"/> reads the
/// copy back, measures the box with the line in it and the picture outside it against the untouched original at
/// the same moment, and requires timing, size and the audio count to agree.</para>
///
/// <para>The writer is pointed at a partial name, and the result is moved to the destination only once it has
/// passed the check.</para>
/// </summary>
public static class SubtitleBurn
{
    /// <summary>Text height: 5% of the video height, at least 12 pixels.</summary>
    public static int FontPixels(int height) => Math.Max(12, (int)Math.Round(height * .05, MidpointRounding.AwayFromZero));

    /// <param name="progress">0..1 through the file. May be null.</param>
    /// <param name="log">One factual line per step; may be null.</param>
    public static BurnOutcome Video(string source, string srt, string destination,
        Action<double>? progress, CancellationToken cancel, Action<string>? log = null)
    {
        var report = new List<string>();
        void Say(string s) { report.Add(s); log?.Invoke(s); }
        var intermediate = RedactNames.PartialPath(destination);
        List<SubtitleCue> cues;
        try
        {
            // A missing SRT file is treated as empty text and ends in the "no cues" outcome.
            cues = SubtitleEmbed.ParseSrt(File.Exists(srt) ? File.ReadAllText(srt) : "");
            if (cues.Count == 0)
            {
                Say($"no cues in {Path.GetFileName(srt)}");
                return new BurnOutcome(null, null, false, true, false, report, false);
            }
            MediaFoundationRuntime.Start();
            VideoFrames frames;
            try
            {
                frames = new VideoFrames(source);
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("no video", StringComparison.Ordinal))
            {
                // No picture to burn into; reported as such rather than as a failure.
                Say(ex.Message);
                return new BurnOutcome(null, null, false, false, true, report, false);
            }
            using (frames)
            {
                Say($"source: {frames.Describe}");
                var grid = frames.Grid;
                int width = frames.Width, height = frames.Height;
                var timeline = SubtitleEmbed.Timeline(cues, grid.Duration);
                CueImage?[] images = RenderCues(timeline, width, height);
                Say($"{cues.Count} cues, {timeline.Count(c => c.Text.Length > 0)} on the timeline, text {FontPixels(height)} px");
                var audio = AudioStreams(source);
                // Picture times are converted from 100-ns units to seconds for the plan.
                var plan = FramePlan.For(Enumerable.Range(0, grid.Count).Select(k => frames.Time100ns(k) / 1e7).ToList(),
                    frames.FrameRate);
                if (plan.Resampled)
                    Say($"variable frame rate: written at {plan.Rate.timescale} fps, {plan.SlotTimes.Count} pictures for {grid.Count}, {plan.Skipped} shorter than a slot left out");

                // A leftover partial file from an earlier run is removed before the writer opens
                // the name.
                if (File.Exists(intermediate)) File.Delete(intermediate);
                int written = 0;
                using (var attrs = Mf.MFCreateAttributes(3))
                {
                    attrs.Set(TranscodeAttributeKeys.TranscodeContainertype, TranscodeContainerTypeGuids.Mpeg4).CheckError();
                    attrs.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u).CheckError();
                    attrs.Set(SinkWriterAttributeKeys.DisableThrottling, 1u).CheckError();
                    using var writer = Mf.MFCreateSinkWriterFromURL(intermediate, null, attrs);

                    // At least 0.1 s, so a zero-length grid never reaches the bitrate division.
                    double duration = Math.Max(.1, grid.Duration);
                    uint bitrate = FramePlan.CopyBitrate(frames.VideoBytes, duration);
                    int videoStream;
                    using (var outType = VideoType(VideoFormatGuids.H264, width, height, plan.Rate))
                    {
                        outType.Set(MediaTypeAttributeKeys.AvgBitrate, bitrate).CheckError();
                        outType.Set(MfGuids.Mpeg2Profile, MfGuids.H264ProfileHigh).CheckError();
                        videoStream = writer.AddStream(outType);
                    }
                    // The input is 32-bit BGRA, four bytes per pixel.
                    using (var inType = VideoType(VideoFormatGuids.Rgb32, width, height, plan.Rate))
                    {
                        // The stride is width·4 bytes with no row padding, which is the same
                        // layout as the decoded frames.
                        inType.Set(MediaTypeAttributeKeys.DefaultStride, (uint)(width * 4)).CheckError();
                        using var enc = Mf.MFCreateAttributes(2);
                        // With no B-pictures the encoder does not reorder, so pictures leave it in
                        // the order they are written.
                        enc.Set(MfGuids.BPictureCount, 0u).CheckError();
                        // The GOP is the frame rate rounded, so a key picture comes about once a
                        // second: 30000/1001 gives 29.97, which rounds to 30. The inner Max guards
                        // a zero denominator, and the outer one keeps the GOP at least 1 below 0.5
                        // fps.
                        enc.Set(MfGuids.GopSize, (uint)Math.Max(1, Math.Round((double)plan.Rate.timescale / Math.Max(1u, plan.Rate.delta)))).CheckError();
                        writer.SetInputMediaType(videoStream, inType, enc);
                    }

                    using var audioReader = audio.Count > 0 ? Mf.MFCreateSourceReaderFromURL(source, null) : null;
                    var audioStream = new Dictionary<int, int>();
                    if (audioReader is not null)
                    {
                        // Everything is deselected first, so this reader yields only the audio
                        // streams chosen below, not the video.
                        audioReader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
                        foreach (int a in audio)
                        {
                            using var t = audioReader.GetNativeMediaType(a, 0);
                            int s = writer.AddStream(t);
                            writer.SetInputMediaType(s, t, null);
                            audioStream[a] = s;
                            audioReader.SetStreamSelection(a, true);
                        }
                    }
                    writer.BeginWriting();
                    Say($"encoder: H.264 {width}x{height} {bitrate / 1e6:F1} Mbit/s; {EncoderProbe.Describe(writer, videoStream).Name}");

                    long audioOut = 0;
                    // Audio is read first, from the start, and everything it holds is written as it is read. The
                    // pictures follow, each stamped with its slot's time and duration.
                    if (audioReader is not null)
                    {
                        var endedAudio = new HashSet<int>();
                        // Reading continues until every selected audio stream has reported end of
                        // stream. A sample from a stream not in the map is dropped.
                        while (endedAudio.Count < audioStream.Count)
                        {
                            cancel.ThrowIfCancellationRequested();
                            using var sample = audioReader.ReadSample(SourceReaderIndex.AllStreams,
                                SourceReaderControlFlag.None, out int si, out var flags, out _);
                            if ((flags & SourceReaderFlag.Error) != 0) throw new InvalidOperationException("audio read error");
                            if (sample is not null && audioStream.TryGetValue(si, out int os))
                            {
                                writer.WriteSample(os, sample);
                                audioOut++;
                            }
                            // The end-of-stream flag is tested after the write, because the call
                            // that reports the end may also carry a last sample, or none at all.
                            if ((flags & SourceReaderFlag.EndOfStream) != 0) endedAudio.Add(si);
                        }
                    }

                    for (int k = 0; k < plan.SlotTimes.Count; k++)
                    {
                        cancel.ThrowIfCancellationRequested();
                        int shown = plan.SourceOfSlot[k];
                        byte[] bgra = frames.Frame(shown) ?? throw new InvalidOperationException($"frame {shown} could not be decoded");
                        double t = plan.SlotTimes[k];
                        int? cue = SubtitleEmbed.CueAt(timeline, t);
                        if (cue is int i && images[i] is { } im)
                        {
                            Blend(bgra, width, height, im);
                            written++;
                        }
                        long start = (long)Math.Round(t * Units.PerSecond);
                        // Each picture lasts until the next slot starts, and the last one until
                        // the end of the grid. For example, slots at 2.00 s and 2.04 s give a
                        // length of 400,000 units of 100 ns.
                        long length = k + 1 < plan.SlotTimes.Count ? (long)Math.Round(plan.SlotTimes[k + 1] * Units.PerSecond) - start : (long)Math.Round((grid.Duration - t) * Units.PerSecond);
                        // Math.Max keeps the duration positive when the last slot sits at or past
                        // the grid's end.
                        WriteFrame(writer, videoStream, bgra, start, Math.Max(1, length));
                        // Writing fills progress up to 0.9, the check starts at 0.92, and delivery
                        // sets 1.
                        progress?.Invoke((k + 1d) / plan.SlotTimes.Count * .9);
                    }
                    writer.Finalize();
                    Say($"written: {plan.SlotTimes.Count} frames ({written} with a subtitle), {audioOut} audio samples passed through");
                }
                // The writer is finalized and disposed by here, so Check reads a closed file.
                progress?.Invoke(.92);

                string? refusal = Check(source, intermediate, timeline, images, audio.Count, Say, cancel);
                if (refusal is not null)
                {
                    TryDelete(intermediate);
                    Say("CHECK FAILED: " + refusal);
                    return new BurnOutcome(null, refusal, false, false, false, report, true);
                }
            }
            // The file is moved only after the check has passed. This overload throws IOException
            // when the destination already exists, and the handler below then deletes the partial
            // file.
            File.Move(intermediate, destination);
            progress?.Invoke(1);
            Say($"delivered {destination}");
            return new BurnOutcome(destination, null, false, false, false, report, false);
        }
        catch (OperationCanceledException)
        {
            TryDelete(intermediate);
            Say("cancelled");
            return new BurnOutcome(null, null, true, false, false, report, false);
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or COMException or IOException
            or InvalidOperationException or UnauthorizedAccessException)
        {
            TryDelete(intermediate);
            Say($"failed: {ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message}");
            return new BurnOutcome(null, ex.Message, false, false, false, report, false);
        }
    }

    /// <summary>
    /// One cue, rendered the way the operator will read it: white Segoe UI SemiBold on a semi-transparent black
    /// box with rounded corners, centred near the bottom, drawn by WPF with grayscale text rendering.
    /// </summary>
    /// <remarks>
    /// The drawing runs on its own STA thread, which WPF requires, and the thread's dispatcher is shut down when
    /// it is done.
    /// </remarks>
    public static CueImage?[] RenderCues(IReadOnlyList<SubtitleCue> timeline, int width, int height)
    {
        var result = new CueImage?[timeline.Count];
        Exception? error = null;
        var t = new Thread(() =>
        {
            try
            {
                // One bitmap per distinct text. RenderTargetBitmap reads back premultiplied BGRA.
                var byText = new Dictionary<string, CueImage>();
                for (int k = 0; k < timeline.Count; k++)
                {
                    string text = timeline[k].Text;
                    // Cues with no text get no image, and no picture is blended for them.
                    if (text.Length == 0) continue;
                    if (!byText.TryGetValue(text, out var im))
                        byText[text] = im = RenderOne(text, width, height);
                    // Cues with the same text share one CueImage.
                    result[k] = im;
                }
            }
            catch (Exception ex) { error = ex; }
            finally { System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown(); }
        })
        { IsBackground = true, Name = "subtitle text" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        // A drawing failure on the STA thread is passed to the caller here.
        if (error is not null) throw new InvalidOperationException("subtitle text could not be drawn: " + error.Message, error);
        return result;
    }

    static CueImage RenderOne(string text, int width, int height)
    {
        double px = FontPixels(height);
        // At 1080 lines the text is 54 px. The padding is then 24 px across (24.3 rounded) and 9
        // px down (8.64 rounded).
        double padH = Math.Round(px * .45), padV = Math.Round(px * .16);
        // The box wraps at 92% of the width, which is 1766 px at 1920. The text gets that width
        // minus both paddings.
        double maxW = Math.Max(40, width * .92);
        var tb = new System.Windows.Controls.TextBlock
        {
            Text = text, FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontWeight = System.Windows.FontWeights.SemiBold, FontSize = px,
            Foreground = System.Windows.Media.Brushes.White,
            TextAlignment = System.Windows.TextAlignment.Center,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            MaxWidth = maxW - 2 * padH,
        };
        var box = new System.Windows.Controls.Border
        {
            Child = tb,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xA6, 0x00, 0x00, 0x00)),
            CornerRadius = new System.Windows.CornerRadius(Math.Round(px * .20)),
            Padding = new System.Windows.Thickness(padH, padV, padH, padV),
            SnapsToDevicePixels = true,
        };
        System.Windows.Media.TextOptions.SetTextRenderingMode(box, System.Windows.Media.TextRenderingMode.Grayscale);
        System.Windows.Media.TextOptions.SetTextFormattingMode(box, System.Windows.Media.TextFormattingMode.Ideal);
        // The element is not in a window, so it must be measured and arranged here before
        // RenderTargetBitmap can draw it.
        box.Measure(new System.Windows.Size(maxW, double.PositiveInfinity));
        box.Arrange(new System.Windows.Rect(box.DesiredSize));
        box.UpdateLayout();
        // The box is clamped to the frame, so the later blend and comparison stay inside the
        // picture.
        int w = Math.Min(width, (int)Math.Ceiling(box.ActualWidth));
        int h = Math.Min(height, (int)Math.Ceiling(box.ActualHeight));
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(Math.Max(1, w), Math.Max(1, h), 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(box);
        // All sizes are at least 1, so a bitmap is never zero-sized.
        var pixels = new byte[Math.Max(1, w) * Math.Max(1, h) * 4];
        bmp.CopyPixels(pixels, Math.Max(1, w) * 4, 0);
        int x = (width - w) / 2;
        // For example, at 1080 lines the foot is 65 px above the bottom, at y = 1015.
        int y = height - (int)Math.Round(height * .06); // the foot of the box, 6% of the height above the bottom
        // A box taller than the space above its foot is pushed down to the top edge.
        int top = Math.Max(0, y - h);
        return new CueImage(pixels, Math.Max(1, w), Math.Max(1, h), Math.Max(0, x), top);
    }

    /// <summary>
    /// Source-over of one premultiplied CueImage onto a BGRA frame. Both operands are premultiplied, so it is
    /// dest = src + dest*(255-alpha)/255 and the result never needs unpremultiplying.
    /// </summary>
    public static void Blend(byte[] frame, int width, int height, CueImage img)
    {
        for (int row = 0; row < img.Height; row++)
        {
            int y = img.Y + row;
            // Rows outside the frame are skipped, so a box lower than the picture is cut, not
            // written out of range.
            if (y < 0 || y >= height) continue;
            int s = row * img.Width * 4;
            int d = (y * width + img.X) * 4;
            // Columns past the right edge are clipped. X is never negative, because RenderOne
            // clamps it.
            for (int col = 0; col < img.Width && img.X + col < width; col++)
            {
                int a = img.Pbgra[s + 3];
                if (a != 0)
                {
                    // The blend rounds to nearest through +127. For example, the box alpha 0xA6 is
                    // 166, so k is 89. A frame byte of 200 becomes (200·89+127)/255 = 70 under the
                    // black box.
                    int k = 255 - a;
                    frame[d] = (byte)Math.Min(255, img.Pbgra[s] + (frame[d] * k + 127) / 255);
                    frame[d + 1] = (byte)Math.Min(255, img.Pbgra[s + 1] + (frame[d + 1] * k + 127) / 255);
                    frame[d + 2] = (byte)Math.Min(255, img.Pbgra[s + 2] + (frame[d + 2] * k + 127) / 255);
                    // A covered pixel becomes opaque; pixels with zero alpha keep the frame
                    // untouched.
                    frame[d + 3] = 255;
                }
                s += 4; d += 4;
            }
        }
    }

    static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

    static List<int> AudioStreams(string path)
    {
        var list = new List<int>();
        using var src = Mf.MFCreateSourceReaderFromURL(path, null);
        // Stream indices are probed upward until the reader throws, which marks the end of the
        // list.
        for (int i = 0; ; i++)
        {
            IMFMediaType t;
            try { t = src.GetNativeMediaType(i, 0); } catch (SharpGen.Runtime.SharpGenException) { break; }
            using (t) if (t.MajorType == MediaTypeGuids.Audio) list.Add(i);
        }
        return list;
    }

    static IMFMediaType VideoType(Guid subtype, int w, int h, (uint Num, uint Den) rate)
    {
        var t = Mf.MFCreateMediaType();
        t.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
        t.Set(MediaTypeAttributeKeys.Subtype, subtype).CheckError();
        // A plain progressive picture.
        t.Set(MediaTypeAttributeKeys.InterlaceMode, MfGuids.ProgressiveInterlace).CheckError();
        t.Set(MediaTypeAttributeKeys.FrameSize, MfGuids.Pack((uint)w, (uint)h)).CheckError();
        // Math.Max keeps a zero denominator out of the frame rate.
        t.Set(MediaTypeAttributeKeys.FrameRate, MfGuids.Pack(rate.Num, Math.Max(1, rate.Den))).CheckError();
        // The pixels are square, so players do not stretch the picture.
        t.Set(MediaTypeAttributeKeys.PixelAspectRatio, MfGuids.Pack(1, 1)).CheckError();
        return t;
    }

    static void WriteFrame(IMFSinkWriter writer, int stream, byte[] bgra, long time, long duration)
    {
        using var buffer = Mf.MFCreateMemoryBuffer(bgra.Length);
        buffer.Lock(out nint data, out _, out _);
        try { Marshal.Copy(bgra, 0, data, bgra.Length); } finally { buffer.Unlock(); }
        // CurrentLength marks the copied bytes as valid. The array must hold width·height·4 bytes
        // to match the declared stride.
        buffer.CurrentLength = bgra.Length;
        using var sample = Mf.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = time;
        sample.SampleDuration = duration;
        writer.WriteSample(stream, sample);
    }

    /// <summary>
    /// The guarantee, read back. Returns null on an acceptable copy, else the reason it is not one.
    /// </summary>
    public static string? Check(string source, string output, IReadOnlyList<SubtitleCue> timeline,
        CueImage?[] images, int audioTracks, Action<string> note, CancellationToken cancel = default)
    {
        var s = Mp4Reader.Read(source);
        var d = Mp4Reader.Read(output);
        var dv = d.Video;
        if (dv is null) return "no video in the copy";
        var sv = s.Video;
        note($"frames: source {sv?.Samples.Count} copy {dv.Samples.Count}; length source {s.LengthSeconds:F3} s copy {d.LengthSeconds:F3} s; audio tracks source {audioTracks} copy {d.Audio.Count()}");

        // The copy's picture times have to match the slots planned from the source's picture times.
        var plan = sv is null ? null : FramePlan.For(FrameMatch.Times(sv), (0u, 1u));
        if (plan is not null && FrameMatch.Problem(plan.SlotTimes, FrameMatch.Times(dv)) is { } problem) return problem;
        // The end may differ by one average picture plus 2 ms. For example, 300 pictures over 10 s
        // allow 0.0353 s. With one picture or none, 1/30 s is used instead.
        double dur = sv is { Samples.Count: > 1 } ? (sv.EndSeconds - sv.StartSeconds) / sv.Samples.Count : 1d / 30;
        if (sv is not null && Math.Abs(dv.EndSeconds - sv.EndSeconds) > dur + .002)
            return $"video ends at {dv.EndSeconds:F3} s instead of {sv.EndSeconds:F3} s";
        if (d.Audio.Count() != audioTracks)
            return $"the sound is missing from the copy";

        // Every stream of the copy has to decode to its end.
        foreach (var ds in Priderel.Windows.SelfTest.MfReadback.DecodeAll(output, _ => { }))
        {
            note($"decode {(ds.IsVideo ? "video" : "audio")}: {ds.Samples} samples, {ds.FirstSeconds:F3}–{ds.EndSeconds:F3} s, end reached {ds.ReachedEnd}, error {ds.Error ?? "none"}");
            if (ds.Error is not null || !ds.ReachedEnd) return "the copy does not decode (" + (ds.Error ?? "stopped early") + ")";
            if (ds.IsVideo && ds.Samples != dv.Samples.Count) return $"{ds.Samples} frames decode of {dv.Samples.Count} in the copy";
        }

        // Same pictures, compared at the same moments.
        using var orig = new VideoFrames(source);
        using var copy = new VideoFrames(output);
        if (orig.Width != copy.Width || orig.Height != copy.Height) return $"size {copy.Width}x{copy.Height} instead of {orig.Width}x{orig.Height}";
        // The copy's first picture must start within 2 ms of the original's.
        double off = (copy.Time100ns(0) - orig.Time100ns(0)) / 1e7;
        if (Math.Abs(off) > .002) return $"the picture starts {off:F3} s later than in the original";

        // The first, the middle and the last drawn cue, each at the middle of its time on screen.
        var spans = Enumerable.Range(0, timeline.Count).Where(i => images[i] is not null).ToList();
        // These are the first, middle and last drawn cues. Distinct folds repeats, so one drawn
        // cue is checked once, and two are checked as 0 and 1.
        var checkIdx = new[] { 0, spans.Count / 2, spans.Count - 1 }.Where(i => i >= 0 && i < spans.Count).Select(i => spans[i]).Distinct().ToList();
        int ok = 0;
        foreach (int i in checkIdx)
        {
            cancel.ThrowIfCancellationRequested();
            var im = images[i]!;
            double t = (timeline[i].Start + timeline[i].End) / 2;
            int k = orig.Grid.IndexAt(t);
            double shownAt = orig.Time100ns(k) / 1e7;
            // A cue shorter than a picture can have its midpoint fall on a picture shown before it
            // starts; that cue is skipped, not failed.
            if (shownAt < timeline[i].Start || shownAt >= timeline[i].End) continue;
            int slot = SlotOf(plan, k);
            // The original is compared with the source picture that filled the slot, so a
            // resampled copy is measured against what was actually written.
            var a = orig.Frame(ShownIn(plan, slot, k)); var b = copy.Frame(slot);
            if (a is null || b is null) return $"frame {k} could not be read back";
            var box = new Core.PixelRect(im.X, im.Y, im.Width, im.Height);
            double inside = ChangedShare(a, b, orig.Width, box);
            double outside = Core.RedactCheck.OutsideDifference(a, b, orig.Width, orig.Height, orig.Width * 4,
                [box], 16, 2);
            note(FormattableString.Invariant($"cue {i} frame {k} t {shownAt:F3}: box {box.Width}x{box.Height} at {box.X},{box.Y}, {inside:P1} of it changed; outside diff {outside:F2}"));
            // A cue must change more than 24 levels of luma on at least 4% of the sampled box
            // pixels to count as present.
            if (inside < 0.04)
                return $"no subtitle in the picture at {shownAt:F2} s";
            if (outside > BlurExport.OutsideLimit)
                return $"the picture outside the subtitle changed at {shownAt:F2} s (difference {outside:F1})";
            ok++;
        }
        // A timeline with no drawn cues passes. Otherwise at least one cue must have been
        // measured.
        return ok > 0 || spans.Count == 0 ? null : "no frame could be checked";
    }

    /// <summary>The first slot made from source picture k; k itself when there is no plan or k lies outside it.</summary>
    internal static int SlotOf(FramePlan? plan, int k) => plan is null || k < 0 || k >= plan.FirstSlotOf.Count ? k : plan.FirstSlotOf[k];

    /// <summary>
    /// The source picture the slot was made from; k itself when there is no plan, the plan did not resample, or
    /// the slot lies outside it.
    /// </summary>
    internal static int ShownIn(FramePlan? plan, int slot, int k) =>
        plan is null || !plan.Resampled || slot < 0 || slot >= plan.SourceOfSlot.Count ? k : plan.SourceOfSlot[slot];

    /// <summary>
    /// How much of the box changed: the share of pixels, sampled every other pixel both ways, whose luma differs
    /// by more than 24 between the two pictures.
    /// </summary>
    static double ChangedShare(byte[] a, byte[] b, int width, Core.PixelRect r)
    {
        long n = 0, changed = 0;
        for (int y = r.Y; y < r.Y + r.Height; y += 2)
        for (int x = r.X; x < r.X + r.Width; x += 2)
        {
            int o = (y * width + x) * 4;
            // This approximates luma as (B + 2G + R)/4. Stepping by 2 both ways samples a quarter
            // of the box, so an 800×100 box gives 20,000 samples.
            double la = (a[o] + 2 * a[o + 1] + a[o + 2]) / 4.0;
            double lb = (b[o] + 2 * b[o + 1] + b[o + 2]) / 4.0;
            n++;
            if (Math.Abs(la - lb) > 24.0) changed++;
        }
        // An empty box gives 0, which counts as "no subtitle".
        return n == 0 ? 0 : (double)changed / n;
    }

    /// <summary>One cue, drawn: premultiplied BGRA and where it goes.</summary>
    public sealed record CueImage(byte[] Pbgra, int Width, int Height, int X, int Y);
}
