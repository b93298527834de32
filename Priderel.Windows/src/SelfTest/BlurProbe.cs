/*
 * Runs end-to-end checks of the redaction export and logs each step to a file in the chosen
 * directory. `Run` sends `--probe-copies` to `Copies`. Otherwise it writes a six-second
 * checkerboard video, exports it with three timed regions, and compares decoded frames of source
 * and output around the first region's start and end. It then tries a soundless export and a
 * cancelled one. `Real` exports any given recordings with two regions, and `Copies` copies
 * recordings in, calls `Real` on each copy and burns a generated subtitle file into it. Each step
 * returns a problem count that `Run` or `Copies` sums into an exit code of 0 or 1.
 */
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using Priderel.Core;
using Priderel.Windows.Editing;
using Priderel.Windows.Encoding;
using Vortice.MediaFoundation;

namespace Priderel.Windows.SelfTest;

using System.IO;

/// <summary>
/// `--probe-blur` [dir] [recording.mp4 …] — exporting blur with real media.
///
/// Synthetic first (always): a textured image, three regions that overlap and
/// end at different times, six seconds. Writes `synthetic.mp4` and exports it. It then
/// reads the exported frames around the first region's edges back and compares them
/// with the original: inside the region the detail has to be gone, outside it has
/// to stay. It also exports without sound and cancels an export partway.
///
/// Then each given recording, with two regions.
/// </summary>
public static partial class BlurProbe
{
    /// <summary>
    /// Size and timing of the synthetic source: 180 frames at 30 fps is six seconds. `R`, `Media`
    /// and the read-back stride W * 4 all depend on these values.
    /// </summary>
    private const int W = 640, H = 360, Fps = 30, Frames = 180;
    /// <summary>
    /// Pixel rectangle of the first region and also the area measured in the frame checks; as
    /// fractions of 640x360 it is x 0.25, y 0.333, width 0.5, height 0.333.
    /// </summary>
    private static readonly PixelRect Busy = new(160, 120, 320, 120);

    public static bool Is(IReadOnlyList<string> args) => args.Count > 0 && (args[0] == "--probe-blur" || args[0] == "--probe-copies");

    public static int Run(IReadOnlyList<string> args)
    {
        // Any args[0] other than `--probe-copies` runs the blur probe.
        if (args[0] == "--probe-copies") return Copies(args);
        // args[1], when present, is the output directory; recordings start at args[2].
        var outDir = args.Count > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "wholetake-probe-blur");
        Directory.CreateDirectory(outDir);

        using var log = new SelfTestLog(Path.Combine(outDir, "probe-blur.log"));
        int problems = 0;
        try
        {
            // Media Foundation is started before any reading or writing.
            MediaFoundationRuntime.Start();

            problems += Synthetic(outDir, log);

            foreach (var rec in args.Skip(2))
            {
                problems += Real(rec, outDir, log);
            }
        }
        catch (Exception error)
        {
            log.Line("FAILED: " + error);
            // An exception skips the remaining recordings and counts as one problem.
            problems++;
        }

        log.Line(problems == 0 ? "DONE" : $"DONE with {problems} problem(s)");
        // The exit code is 1 whatever the number of problems, and 0 only when there were none.
        return problems == 0 ? 0 : 1;
    }

    private static int Synthetic(string outDir, SelfTestLog log)
    {
        var source = Path.Combine(outDir, "synthetic.mp4");
        WriteSource(source);
        log.Line($"synthetic source {source}: {new FileInfo(source).Length} bytes");

        FrameGrid grid;
        // The grid is kept after the reader is disposed; it turns frame numbers into the region
        // times used below.
        using (var read = new VideoFrames(source)) { grid = read.Grid; log.Line("source: " + read.Describe); }

        // Two regions overlap for part of it, the third ends by itself. Frames
        // 90..120 are seconds 3..4.
        var first = grid.SetEnd(grid.SetStart(grid.WholeVideo(R(Busy, RedactStyle.Pixelate)), 90), 120);
        // The corner blur spans the whole video, so it overlaps the first region during frames
        // 90..120.
        var corner = grid.WholeVideo(R(new PixelRect(16, 16, 96, 64), RedactStyle.Blur));
        // The box runs from frame 0 to frame 30, so it ends after one second while the other
        // regions go on.
        var last = grid.SetEnd(grid.SetStart(grid.WholeVideo(R(new PixelRect(520, 260, 100, 80), RedactStyle.Box)), 0), Fps);
        var regions = new List<RedactRegion> { first, corner, last };

        // Logs the first region's times with its first and last frame numbers, so the log shows
        // whether frames 90 and 120 fall inside it.
        log.Line($"blur region {FrameGrid.Clock(first.Start, ",")}–{FrameGrid.Clock(first.End, ",")} = frames {string.Join(",", grid.FramesOf(first).Take(1))}…{grid.FramesOf(first).Last()}");

        var output = RedactNames.Destination(source, " (blurred)");
        var clock = Stopwatch.StartNew();
        var outcome = BlurExport.Video(source, output, regions, share: false, log: log.Line);
        log.Line($"export {clock.Elapsed.TotalSeconds:F2} s for {Frames / (double)Fps:F1} s of video: {(outcome.Path is null ? "FAILED " + outcome.Error : "OK")}");
        // A failed export skips every later check and counts as one problem.
        if (outcome.Path is null) return 1;

        int bad = 0;
        // Frames around the first region's edges: inside it the detail has to be
        // gone, outside it the detail has to stay.
        using (var original = new VideoFrames(source))
        using (var made = new VideoFrames(output))
        {
            // Runs from six frames before frame 90 to six after frame 120, so each edge is checked
            // from both sides.
            for (int i = 84; i <= 126; i++)
            {
                // The stride W * 4 matches 32-bit pixels, and both frames are measured over the
                // same Busy rectangle.
                var before = RedactCheck.Measure(original.Frame(i), W * 4, Busy)!.Value;
                var after = RedactCheck.Measure(made.Frame(i), W * 4, Busy)!.Value;
                bool hidden = after.Detail <= before.Detail * 0.5;
                bool shouldBe = i >= 90 && i <= 120;
                // Inside frames 90..120 the detail must drop to half or less. Outside it must not
                // count as hidden and must keep at least 80 %. With before = 100: after 40 passes
                // inside, after 85 passes outside, and after 70 fails outside.
                bool ok = hidden == shouldBe && (shouldBe || after.Detail >= before.Detail * 0.8);
                if (!ok) bad++;
                log.Line(string.Create(CultureInfo.InvariantCulture, $"frame {i} t {original.Grid.TimeOf(i):F4} readout {FrameGrid.Clock(original.Grid.TimeOf(i), ",")}: detail {before.Detail:F1} -> {after.Detail:F1} hidden={hidden} want={shouldBe} {(ok ? "PASS" : "FAIL")}"));
            }
        }

        // The same export for sharing, without sound.
        var noSound = RedactNames.Destination(source, " (blurred)");
        // Only the first region is exported here, with share set to true.
        var muted = BlurExport.Video(source, noSound, new[] { first }, share: true, log: log.Line);
        log.Line("without sound: " + (muted.Path ?? "FAILED " + muted.Error));
        if (muted.Path is null) bad++;

        // Cancelling writes nothing and leaves nothing to clean.
        using (var cts = new CancellationTokenSource())
        {
            var cancelledTo = RedactNames.Destination(source, " (blurred)");
            // The progress callback cancels the token once reported progress passes 0.3, which
            // stops the export partway.
            var stopped = BlurExport.Video(source, cancelledTo, new[] { first }, share: false, onProgress: p => { if (p > 0.3) cts.Cancel(); }, cancel: cts.Token, log: log.Line);
            // Passes only when the outcome reports cancellation and neither the destination nor
            // its partial path exists.
            bool clean = stopped.Cancelled && !File.Exists(cancelledTo) && !File.Exists(RedactNames.PartialPath(cancelledTo));
            log.Line($"cancel at 30 %: cancelled={stopped.Cancelled}, nothing left={clean} {(clean ? "PASS" : "FAIL")}");
            if (!clean) bad++;
        }

        log.Line("synthetic: " + (bad == 0 ? "PASS" : bad + " FAIL"));
        return bad;
    }

    /// <summary>
    /// Turns a pixel rectangle into fractions of the 640x360 frame, spanning times 0 to
    /// double.MaxValue so callers narrow it with SetStart and SetEnd. For example, (16,16,96,64)
    /// becomes 0.025, 0.044, 0.15, 0.178.
    /// </summary>
    internal static RedactRegion R(PixelRect p, RedactStyle s) =>
        RedactRegion.Make(p.X / (double)W, p.Y / (double)H, p.Width / (double)W, p.Height / (double)H, 0, double.MaxValue, s);

    /// <summary>
    /// Builds a progressive video media type of 640x360 at 30/1 fps with square pixels;
    /// `WriteSource` disposes each one it creates.
    /// </summary>
    internal static IMFMediaType Media(Guid sub)
    {
        var t = MediaFactory.MFCreateMediaType();
        t.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
        t.Set(MediaTypeAttributeKeys.Subtype, sub).CheckError();
        t.Set(MediaTypeAttributeKeys.InterlaceMode, MfGuids.ProgressiveInterlace).CheckError();
        t.Set(MediaTypeAttributeKeys.FrameSize, MfGuids.Pack(W, H)).CheckError();
        t.Set(MediaTypeAttributeKeys.FrameRate, MfGuids.Pack(Fps, 1)).CheckError();
        t.Set(MediaTypeAttributeKeys.PixelAspectRatio, MfGuids.Pack(1, 1)).CheckError();
        return t;
    }

    /// <summary>
    /// Writes the synthetic source: six seconds of one still picture, a grey checkerboard of 8-pixel
    /// squares, so every region has detail to lose. No sound.
    /// </summary>
    private static void WriteSource(string path)
    {
        using var attrs = MediaFactory.MFCreateAttributes(1);
        attrs.Set(TranscodeAttributeKeys.TranscodeContainertype, TranscodeContainerTypeGuids.Mpeg4).CheckError();
        using var writer = MediaFactory.MFCreateSinkWriterFromURL(path, null, attrs);
        using var output = Media(VideoFormatGuids.H264);
        // The output stream is H.264 at 4,000,000 bits per second in an MPEG-4 container.
        output.Set(MediaTypeAttributeKeys.AvgBitrate, 4_000_000u).CheckError();
        var stream = writer.AddStream(output);
        using var input = Media(VideoFormatGuids.Rgb32);
        // The input is uncompressed RGB32 with rows of 2560 bytes, matching the picture buffer.
        input.Set(MediaTypeAttributeKeys.DefaultStride, (uint)W * 4).CheckError();
        writer.SetInputMediaType(stream, input, null);
        writer.BeginWriting();
        var picture = new byte[W * H * 4];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
                picture.AsSpan((y * W + x) * 4, 4).Fill((x / 8 + y / 8) % 2 == 0 ? (byte)40 : (byte)215);
        // Frame i starts at i/30 s in Units.PerSecond units and lasts one thirtieth of a second;
        // the same picture is written 180 times.
        for (int i = 0; i < Frames; i++) BlurExport.WriteFrame(writer, stream, picture, i * Units.PerSecond / Fps, Units.PerSecond / Fps);
        // Finalize must follow the last frame for the MPEG-4 file to be complete.
        writer.Finalize();
    }

    /// <summary>
    /// `--probe-copies` [dir] [recording.mp4 …] — copies each recording into the
    /// directory, runs the blur export on the copy, then burns two subtitles into
    /// it and logs the sizes.
    /// </summary>
    private static int Copies(IReadOnlyList<string> args)
    {
        // Formats seconds as an SRT timestamp; for example, 65.25 becomes 00:01:05,250.
        static string Ts(double seconds) => TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss\,fff", CultureInfo.InvariantCulture);

        var outDir = args.Count > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "wholetake-probe-copies");
        Directory.CreateDirectory(outDir);
        using var log = new SelfTestLog(Path.Combine(outDir, "probe-copies.log"));
        int problems = 0;
        try
        {
            MediaFoundationRuntime.Start();
            foreach (var given in args.Skip(2))
            {
                var path = Path.Combine(outDir, Path.GetFileName(given));
                // Overwrites any copy from an earlier run; the copy, not the given file, is
                // exported and subtitled.
                File.Copy(given, path, overwrite: true);
                double duration;
                using (var read = new VideoFrames(path))
                {
                    // The duration is kept after the reader is disposed and is used to place the
                    // subtitle times.
                    duration = read.Grid.Duration;
                    log.Line("video " + Path.GetFileName(given) + ": " + read.Describe);
                    log.Line($"SIZE {Path.GetFileName(given)} {read.Width}x{read.Height}");
                }
                // Passing copyIn: false stops `Real` from copying the file again.
                problems += Real(path, outDir, log, copyIn: false);

                var subtitles = Path.ChangeExtension(path, ".srt");
                // Writes two cues: 0.2 s to 45 % of the duration (at least 0.5 s), then half-way
                // to 0.1 s before the end (at least 0.3 s after the cue's start). For a 10 s video
                // these are 0.2–4.5 and 5.0–9.9.
                File.WriteAllText(subtitles, $"1\n{Ts(0.2)} --> {Ts(Math.Max(0.5, duration * 0.45))}\nFirst line of text\n\n2\n{Ts(duration * 0.5)} --> {Ts(Math.Max(duration * 0.5 + 0.3, duration - 0.1))}\nSecond line, at the end\n");
                var burned = Path.Combine(outDir, Path.GetFileNameWithoutExtension(path) + " (subtitled).mp4");
                // Removes an output left at that name by an earlier run.
                if (File.Exists(burned)) File.Delete(burned);

                var clock = Stopwatch.StartNew();
                var burn = SubtitleBurn.Video(path, subtitles, burned, null, CancellationToken.None, log.Line);
                // A failed burn logs its error, marked "(check)" when CheckFailed is set.
                log.Line($"BURN {Path.GetFileName(given)} {clock.Elapsed.TotalSeconds:F1} s: {(burn.Path is null ? "FAILED " + burn.Error + (burn.CheckFailed ? " (check)" : "") : "OK " + burn.Path)}");
                if (burn.Path is null)
                {
                    problems++;
                }
                else
                {
                    using var made = new VideoFrames(burn.Path);
                    log.Line($"SIZE {Path.GetFileName(burn.Path)} {made.Width}x{made.Height}");
                }
            }
        }
        catch (Exception error)
        {
            log.Line("FAILED: " + error);
            problems++;
        }
        log.Line(problems == 0 ? "DONE" : $"DONE with {problems} problem(s)");
        return problems == 0 ? 0 : 1;
    }

    private static int Real(string rec, string outDir, SelfTestLog log, bool copyIn = true)
    {
        // The copies dispatcher has already put the recording in `outDir`.
        var copy = copyIn ? Path.Combine(outDir, Path.GetFileName(rec)) : rec;
        // Copies the file only when called from `Run`.
        if (copyIn) File.Copy(rec, copy, overwrite: true);

        FrameGrid grid;
        using (var read = new VideoFrames(copy)) { grid = read.Grid; log.Line("recording: " + read.Describe); }
        // Quarter and three-quarter frame numbers by integer division; for example, 180 frames
        // give 45 and 135, and 7 frames give 1 and 5.
        var f = grid.Count / 4;
        var l = grid.Count * 3 / 4;

        // One region over the middle half of the recording, one over all of it.
        var regions = new List<RedactRegion>
        {
            grid.SetEnd(grid.SetStart(grid.WholeVideo(RedactRegion.Make(0.05, 0.05, 0.4, 0.3, 0, double.MaxValue, RedactStyle.Pixelate)), f), l),
            grid.WholeVideo(RedactRegion.Make(0.55, 0.6, 0.3, 0.2, 0, double.MaxValue, RedactStyle.Box)),
        };

        var output = RedactNames.Destination(copy, " (blurred)");
        var clock = Stopwatch.StartNew();
        var outcome = BlurExport.Video(copy, output, regions, share: false, log: log.Line);
        log.Line($"recording export {clock.Elapsed.TotalSeconds:F2} s for {grid.Duration:F1} s: {(outcome.Path is null ? "FAILED " + outcome.Error : "OK " + outcome.Path)}");

        // Output dimensions are logged only when the export succeeded.
        if (outcome.Path is not null)
        {
            using var made = new VideoFrames(outcome.Path);
            log.Line($"SIZE {Path.GetFileName(outcome.Path)} {made.Width}x{made.Height}");
        }

        // Counts one problem for a failed export and none otherwise.
        return outcome.Path is null ? 1 : 0;
    }
}
