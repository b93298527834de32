/*
 * Runs the real recorder and recovery code in-process as a self-test, and turns the outcome into a
 * JSON report, a text log and a process exit code. The static Run parses the arguments and makes
 * the output folder. The instance Run then installs handlers for unhandled and unobserved
 * exceptions and a one-shot watchdog, and dispatches to one of three scenarios: a normal recording
 * with a pause and a stop, a crash run that kills its own process mid-recording, or a recover run
 * that rescues what the crash run left. Named stages go through Step, which marks them in the
 * report and saves it before and after. Finish and Abort share the ended flag, so only one of them
 * writes the final verdict and terminates the process. The recover run reads the crash run's
 * report and work folder, so it needs a crash run into the same output folder first.
 */
using System.Globalization;
using System.IO;
using System.Runtime;
using System.Text;
using Priderel.Core;
using Priderel.Windows.Capture;
using Priderel.Windows.Encoding;
using Priderel.Windows.Native;
using Priderel.Windows.Recording;
using Priderel.Windows.Rescue;

namespace Priderel.Windows.SelfTest;

/// <summary>
/// The self-test that is part of the program, started with <c>--selftest</c> and its variants. It runs the real
/// recorder and the real recovery service for about eight seconds, writes an ordinary recording, and writes
/// everything it knows into one JSON file and one text log in the output folder, the temp folder by default, so that
/// the result can be read afterwards without anyone having to watch the machine.
///
/// <para>The exit code settles the run without opening the file: 0 for a successful self-test, 1 for everything
/// else.</para>
/// </summary>
public sealed class SelfTestHost
{
    /// <summary>Nothing in a healthy run needs more than a fraction of this; more means a call is stuck.</summary>
    private static readonly TimeSpan Watchdog = TimeSpan.FromSeconds(180);

    private readonly SelfTestMode mode;
    private readonly string outDir;
    private readonly string jsonPath;
    private readonly SelfTestReport report;
    private readonly SelfTestLog log;
    /// <summary>
    /// Samples of (seconds on the wall stopwatch, bytes in the part files) appended by RecordFor
    /// about every quarter second and judged in ReportGrowth; samples from every recording phase of
    /// a run collect here.
    /// </summary>
    private readonly List<(double wallSeconds, long bytes)> growth = [];
    /// <summary>
    /// Restarted in Start only once the engine is running, so growth timestamps and wallSeconds
    /// count from the start of recording and include any pause.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch wall = new();
    /// <summary>
    /// 0 until Finish or Abort claims the end; whichever sets it to 1 first writes the verdict and
    /// terminates the process, and the other backs off.
    /// </summary>
    private int ended;

    /// <summary>
    /// Both output files share the base name from SelfTestCli.Name(mode), so each mode writes its
    /// own pair and the recover run can find the crash run's JSON by the same naming.
    /// </summary>
    private SelfTestHost(SelfTestMode mode, string outDir)
    {
        this.mode = mode;
        this.outDir = outDir;
        string baseName = SelfTestCli.Name(mode);
        this.jsonPath = Path.Combine(outDir, baseName + ".json");
        this.report = new SelfTestReport(baseName);
        this.log = new SelfTestLog(Path.Combine(outDir, baseName + ".log"));
    }

    // ---------- running ----------

    /// <summary>Called with the arguments that start with <c>--selftest</c>.</summary>
    public static int Run(string[] args)
    {
        // Parse returns null for arguments it rejects and explains why in diagnostic; a report is
        // still written in that case.
        SelfTestCli.Request? request = SelfTestCli.Parse(args, out string diagnostic);
        // Without a parsed request the folder falls back to args[1] when it is not blank, else the
        // temp folder; for example a rejected "--selftest-x" with no second argument reports into
        // the temp path.
        string outDir = request?.OutDir
            ?? (args.Length > 1 && !string.IsNullOrWhiteSpace(args[1]) ? args[1] : Path.GetTempPath());
        try
        {
            // If the folder cannot be resolved or created there is nowhere to put a report, so
            // exit code 1 is the only result.
            outDir = Path.GetFullPath(outDir);
            Directory.CreateDirectory(outDir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Nothing is logged here, because the log file itself would live in the folder that
            // could not be made.
            return 1;
        }
        // A rejected command line still gets a host, in Record mode, so that the report has a name
        // and a folder; the command-line error is added as fatal and Finish ends the run without
        // recording anything.
        var host = new SelfTestHost(request?.Mode ?? SelfTestMode.Record, outDir);
        if (request is null)
        {
            host.report.AddException("command-line", new ArgumentException(diagnostic), fatal: true);
            return host.Finish();
        }
        return host.Run();
    }

    private int Run()
    {
        // Written before a step, not after: a step that dies inside a native call yields nothing.
        Save();
        // Written after the first Save, so the JSON exists even if opening or writing the log
        // fails early.
        log.Line("Wholetake self-test: mode " + report.Mode + ", output " + outDir + ", process " + Environment.ProcessId);
        // The recorder's own log lines go into this log, not into an app log of their own.
        AppLog.Forward = log.Line;

        // Whatever fails from here on still ends with a written report and a truthful exit code.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // A thrown object that is not an Exception is wrapped with its text, so the report
            // always gets an entry.
            var ex = e.ExceptionObject as Exception ?? new InvalidOperationException(e.ExceptionObject?.ToString() ?? "unknown");
            // CurrentStep names the step that was open when the exception escaped, which tells
            // where a background failure happened.
            report.AddException("unhandled:" + (report.CurrentStep ?? "between steps"), ex, fatal: true);
            log.Line("UNHANDLED " + ex);
            // The process is ended from inside the handler with the report saved, instead of
            // leaving its end to the runtime.
            Abort("unhandled exception: " + ex.Message);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Unobserved task exceptions are recorded as non-fatal and marked observed, so on
            // their own they do not fail the run.
            report.AddException("unobserved-task", e.Exception, fatal: false);
            log.Line("unobserved task exception: " + e.Exception);
            e.SetObserved();
        };

        // Due once after Watchdog with an infinite period, so it fires at most once; its callback
        // runs on a pool thread and can end the process while the main thread is blocked inside a
        // step.
        using var watchdog = new Timer(_ => Abort("watchdog: not finished after " + Watchdog.TotalSeconds.ToString("F0", CultureInfo.InvariantCulture)
            + " s, stuck in step " + (report.CurrentStep ?? "(between steps)")), null, Watchdog, Timeout.InfiniteTimeSpan);

        try
        {
            // The environment step is shared by all modes and fills the machine description before
            // any recording starts.
            Step("environment", () => MachineInfo.Collect(report, log.Line));
            // Any mode other than Record and Crash runs recovery.
            switch (mode)
            {
                case SelfTestMode.Record: RunRecord(); break;
                case SelfTestMode.Crash: RunCrash(); break;
                default: RunRecover(); break;
            }
        }
        catch (StepFailed failed)
        {
            // A StepFailed was already recorded and logged by Step, so only the stop line is
            // written here.
            log.Line("stopped: " + failed.Message);
        }
        catch (Exception ex)
        {
            // Exceptions raised outside Step, such as in the bookkeeping between steps, are
            // recorded here as fatal under the step that was open, if any.
            report.AddException("top-level:" + (report.CurrentStep ?? "between steps"), ex, fatal: true);
            log.Line("EXCEPTION " + ex);
        }
        // Reached for every outcome, including StepFailed, so each run ends with a verdict and a
        // termination.
        return Finish();
    }

    /// <summary>
    /// Returns false when the report could not be written; only Finish acts on that, by logging it.
    /// </summary>
    private bool Save() => report.Save(jsonPath);

    private int Finish()
    {
        // Exchange returns the old value, so only the first caller sees 0 and goes on to write the
        // verdict.
        if (Interlocked.Exchange(ref ended, 1) == 1)
        {
            // The watchdog fired while this run was ending; let it finish rather than write twice.
            Thread.Sleep(2000);
            // The sleep gives Abort time to terminate the process with its own verdict; returning
            // 1 only happens if it has not.
            return 1;
        }
        // Conclude with no abort reason decides the verdict, and its result alone sets the exit
        // code.
        bool ok = report.Conclude(null);
        foreach (SelfTestCheck check in report.Checks)
        {
            // ok for a passed check, FAIL for a failed required one, warn for a failed one that is
            // not required.
            log.Line((check.Ok ? "ok  " : check.Required ? "FAIL" : "warn") + " " + check.Name + ": " + check.Detail);
        }
        foreach (string warning in report.Warnings)
        {
            log.Line("warning: " + warning);
        }
        log.Line("verdict: " + report.Verdict);
        // Saved after every check and warning has been logged, so the final JSON carries the
        // verdict the log shows.
        if (!Save())
        {
            log.Line("THE REPORT COULD NOT BE WRITTEN to " + jsonPath);
        }
        int code = ok ? 0 : 1;
        log.Line("exit code " + code);
        // Disposed before the termination, since TerminateProcess runs no further managed code
        // that could write the log out.
        log.Dispose();
        // TerminateProcess for every self-test alike: the report is already on disk and only the exit code is read,
        // so stop without running finalizers over anything Media Foundation still owns.
        Win32.TerminateProcess(Win32.GetCurrentProcess(), (uint)code);
        return code;
    }

    /// <summary>Writes the report and ends the process now, whatever the main thread is doing.</summary>
    private void Abort(string reason)
    {
        // If Finish or an earlier Abort already claimed the end, this one returns and leaves the
        // termination to it.
        if (Interlocked.Exchange(ref ended, 1) == 1)
        {
            return;
        }
        // The reason text goes to Conclude, while the exit code is 1 whatever Conclude returns.
        report.Conclude(reason);
        Save();
        log.Line("verdict: " + report.Verdict);
        log.Line("exit code 1");
        log.Dispose();
        Win32.TerminateProcess(Win32.GetCurrentProcess(), 1);
    }

    /// <summary>
    /// Runs body as a named step; saving right after BeginStep puts the step's name on disk as the
    /// current step, so a hang or native crash inside body still shows where the run stopped.
    /// </summary>
    private T Step<T>(string name, Func<T> body)
    {
        report.BeginStep(name);
        Save();
        log.Line("> " + name);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            T result = body();
            // Elapsed is read for both the report and the log line, so the two durations can
            // differ slightly.
            report.EndStep(name, true, clock.Elapsed.TotalSeconds, null);
            log.Line(string.Create(CultureInfo.InvariantCulture, $"< {name} ok ({clock.Elapsed.TotalSeconds:F3} s)"));
            Save();
            return result;
        }
        catch (Exception ex)
        {
            // On failure the step is closed as failed, the exception is recorded as fatal and the
            // report is saved before rethrowing.
            report.EndStep(name, false, clock.Elapsed.TotalSeconds, ex.Message);
            report.AddException(name, ex, fatal: true);
            log.Line(string.Create(CultureInfo.InvariantCulture, $"< {name} FAILED: {ex}"));
            Save();
            // Wrapping in StepFailed lets Run's catch clauses tell failures that are already
            // reported from raw exceptions.
            throw new StepFailed(name, ex);
        }
    }

    /// <summary>
    /// Wraps the Action in a Func&lt;bool&gt; returning true, so both overloads share the same
    /// bookkeeping.
    /// </summary>
    private void Step(string name, Action body) => Step(name, new Func<bool>(() => { body(); return true; }));

    /// <summary>
    /// A soft step is reported by Step like any other, including its fatal exception entry, but its
    /// StepFailed is swallowed and null returned, so the steps after it still run.
    /// </summary>
    private T? Soft<T>(string name, Func<T> body) where T : class
    {
        try
        {
            return Step(name, body);
        }
        catch (StepFailed)
        {
            return null;
        }
    }

    /// <summary>
    /// Invariant culture with three decimals, for example 2.5 becomes "2.500" whatever the
    /// machine's locale.
    /// </summary>
    private static string F(double v) => v.ToString("F3", CultureInfo.InvariantCulture);

    /// <summary>
    /// Sums the current sizes of the part files PartNames.OnDisk lists; a null folder counts as 0
    /// bytes.
    /// </summary>
    private static long PartBytes(string? dir)
    {
        if (dir is null)
        {
            return 0;
        }
        long total = 0;
        foreach (string part in PartNames.OnDisk(dir))
        {
            string path = Path.Combine(dir, part);
            try
            {
                // Shares ReadWrite and Delete so opening a part does not fail against the
                // recorder, which still has it open for writing.
                using var shared = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                total += shared.Length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // When the file cannot be opened even so, PartNames.Size supplies the size
                // instead.
                total += PartNames.Size(dir, part);
            }
        }
        return total;
    }

    // ---------- the recording shared by all three modes ----------

    private Recording Start(AppFolders folders)
    {
        (bool mic, bool output) = Step("audio-devices", () => MachineInfo.Audio(report));
        log.Line("microphone device: " + report.Info["microphoneDevice"] + "; output device: " + report.Info["outputDevice"]);
        // Recording goes on without system audio; only the warning records the missing output
        // device.
        if (!output)
        {
            report.Warn("no audio output device: system audio cannot be recorded");
        }

        // Stays null until one of the starts below succeeds.
        RecorderEngine? engine = null;
        if (mic)
        {
            try
            {
                // The first attempt uses the microphone and, when an output device exists, system
                // audio too.
                engine = Step("start-with-microphone", () => StartEngine(folders, microphone: true, systemAudio: output));
            }
            catch (StepFailed failed)
            {
                // Recording without the microphone is still a recording. The failed start may have left an
                // unfinished session behind that a second start would pick up again, so clear the work folder first.
                report.Warn("the microphone exists but recording could not start with it; started again without it: "
                    + failed.InnerException?.Message);
                report.Forgive("start-with-microphone");
                // Cleared so AnyAudio and audioSources describe what is really being recorded.
                mic = false;
                Step("clean-after-failed-start", () => CleanWorkFolder(folders.SaveRoot));
            }
        }
        // Starts without the microphone when there was none or the microphone start failed; if
        // this start fails too, its StepFailed ends the run.
        engine ??= Step("start", () => StartEngine(folders, microphone: false, systemAudio: output));
        // Problems the engine reports become warnings and log lines, not failed steps.
        engine.Problem += text =>
        {
            report.Warn("recorder problem: " + text);
            log.Line("recorder problem: " + text);
        };

        EncoderInfo? encoder = engine.Encoder;
        // Encoder stays null when no part was opened yet, and the report says so instead of
        // leaving the key out.
        report.SetInfo("encoder", encoder?.Name ?? "unknown (no part was opened)");
        report.SetInfo("encoderKind", encoder is null ? "unknown" : encoder.Hardware ? "hardware" : "software");
        report.SetInfo("encoderClsid", encoder?.Clsid);
        report.SetInfo("encoderChain", encoder?.Chain);
        report.SetInfo("gpuAdapter", engine.GpuAdapter ?? "unknown");
        // The is-true test maps both false and null to "no".
        report.SetInfo("gpuVideoSupport", engine.GpuVideoSupport is true ? "yes" : "no (device made without D3D11 video support)");
        if (engine.FrameSize is { } frame)
        {
            report.SetNumber("frameWidth", frame.width);
            report.SetNumber("frameHeight", frame.height);
        }
        report.SetInfo("sessionDir", engine.SessionDir);
        // Example: microphone on and no output device gives "microphone"; with neither, the join
        // gives an empty string and "none" is stored, which RunRecover later tests for.
        report.SetInfo("audioSources", string.Join("+", new[] { mic ? "microphone" : null, output ? "system" : null }
            .Where(x => x is not null)) is { Length: > 0 } sources ? sources : "none");
        log.Line("recording: " + report.Info["encoder"] + " (" + report.Info["encoderKind"] + "); chain: " + report.Info["encoderChain"]);
        log.Line("adapter " + report.Info["gpuAdapter"] + ", frame " + engine.FrameSize + ", audio " + report.Info["audioSources"]
            + ", session " + engine.SessionDir);
        // Saved so the encoder and device facts are on disk before recording starts, in case a
        // later step never returns.
        Save();

        // Restarted only after the engine has started, so start-up time is not counted in the
        // growth timeline.
        wall.Restart();
        return new Recording(engine, mic, output);
    }

    /// <summary>
    /// Blocks on StartAsync until the engine is recording: primary monitor, 30 fps, normal quality,
    /// cursor shown, no camera. On any failure the engine is disposed before the exception goes on
    /// to Step.
    /// </summary>
    private static RecorderEngine StartEngine(AppFolders folders, bool microphone, bool systemAudio)
    {
        var engine = new RecorderEngine(folders);
        try
        {
            engine.StartAsync(new RecordOptions(
                CaptureTarget.PrimaryMonitor(), microphone, systemAudio, OnlyWindowAppAudio: false,
                Fps: 30, Quality: VideoQuality.Normal, ShowCursor: true, CameraFile: null,
                CameraSuffix: "(camera)", Take: null, CameraPicture: null)).GetAwaiter().GetResult();
            return engine;
        }
        catch
        {
            engine.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Deletes the whole SaveRoot tree; a folder that does not exist is left alone. Starting empty
    /// keeps sessions from an earlier run out of this one.
    /// </summary>
    private static void CleanWorkFolder(string root)
    {
        if (Directory.Exists(root))
        {
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Plays a tone only when there is an output device, since only system-audio capture would pick
    /// it up; a failure here is a warning and a non-fatal entry, not a failed step.
    /// </summary>
    private TestTone? StartTone(bool output)
    {
        if (!output)
        {
            return null;
        }
        try
        {
            var tone = TestTone.Start();
            log.Line("playing a quiet 440 Hz tone on the output device");
            return tone;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            report.Warn("the test tone could not be played, the audio track may be silent: " + ex.Message);
            report.AddException("test-tone", ex, fatal: false);
            log.Line("test tone failed: " + ex);
            return null;
        }
    }

    /// <summary>Records for the given wall-clock time, sampling the part size.</summary>
    private void RecordFor(RecorderEngine engine, double seconds, string label)
    {
        // Each pass sleeps at most 0.25 s, cutting the last sleep to what is left; for 2 seconds
        // that is about eight samples, each also written to the log.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            double left = seconds - clock.Elapsed.TotalSeconds;
            if (left <= 0)
            {
                break;
            }
            Thread.Sleep(TimeSpan.FromSeconds(Math.Min(0.25, left)));
            long bytes = PartBytes(engine.SessionDir);
            // Timestamps come from wall, not clock, so samples from separate recording phases fall
            // on one timeline from the start of recording.
            growth.Add((wall.Elapsed.TotalSeconds, bytes));
            log.Line(label + ": wall " + F(wall.Elapsed.TotalSeconds) + " s, recorded " + F(engine.RecordedSeconds)
                + " s, parts on disk " + bytes + " bytes");
        }
    }

    /// <summary>What the sink writer had received, encoded and written out when recording stopped.</summary>
    private void ReportEncoderBacklog(RecorderEngine engine)
    {
        // Null when the sink writer gave no statistics; the check is then skipped, with a warning
        // in its place.
        VideoStatistics? s = engine.VideoStatistics;
        if (s is null)
        {
            report.Warn("the sink writer gave no statistics, so the encoder backlog was not measured");
            return;
        }
        // Frames handed over but not yet written out; for example 210 received and 195 processed
        // leave 15 waiting.
        long backlog = (long)(s.Received - s.Processed);
        report.SetNumber("videoFramesHandedToEncoder", s.Received);
        report.SetNumber("videoFramesEncoded", s.Encoded);
        report.SetNumber("videoFramesWrittenOut", s.Processed);
        report.SetNumber("encoderBacklogFrames", backlog);
        report.SetNumber("writtenOutUpToSeconds", s.ProcessedUpToSeconds);
        // At the 30 fps StartEngine asks for, 30 waiting frames equal one second of video still
        // held only in memory.
        report.AddChecks(new SelfTestCheck("encoder.keeps.up", backlog <= 30, false,
            s.Received + " frames in, " + s.Encoded + " encoded, " + s.Processed + " written out: " + backlog
            + " waiting (more than " + 30 + " = over a second that a kill would lose)"));
        log.Line("sink writer: " + s.Received + " frames in, " + s.Encoded + " encoded, " + s.Processed + " written out, written out up to " + F(s.ProcessedUpToSeconds) + " s");
    }

    // ---------- disk evidence ----------

    private void ReportGrowth()
    {
        (double? first, double? longest) = SelfTestChecks.Growth(growth);
        // Growth yields the time of the first bytes on disk and the longest wait between writes,
        // either null when it cannot be measured.
        if (first is { } afterSeconds)
        {
            report.SetNumber("firstBytesOnDiskAfterSeconds", afterSeconds);
        }
        if (longest is { } gap)
        {
            report.SetNumber("longestWaitBetweenDiskWritesSeconds", gap);
        }
        // Passes only when the longest wait is at most 1.5 s; a file that never grew gives null
        // and fails. Sampling every 0.25 s makes each measured wait a multiple of about a quarter
        // second.
        report.AddChecks(new SelfTestCheck("disk.writes.every.second", longest is { } longWait && longWait <= 1.5, false,
            longest is null
                ? "the part file never grew while recording"
                : "first bytes after " + F(first ?? 0) + " s, longest wait between writes " + F(longest.Value) + " s (sampled every 0.25 s)"));
    }

    /// <summary>
    /// Logs the folder's files in ordinal name order and the raw manifest lines, then copies the
    /// parsed manifest state, parts and stats into the report under the prefix.
    /// </summary>
    private void DumpSession(string? dir, string prefix)
    {
        if (dir is null || !Directory.Exists(dir))
        {
            log.Line("session folder " + (dir ?? "(none)") + " does not exist");
            return;
        }
        try
        {
            foreach (string file in Directory.EnumerateFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
            {
                log.Line("  " + Path.GetFileName(file) + "  " + new FileInfo(file).Length + " bytes");
            }
            string manifestPath = Path.Combine(dir, "manifest.json");
            if (File.Exists(manifestPath))
            {
                foreach (string line in File.ReadAllLines(manifestPath))
                {
                    log.Line("  manifest| " + line);
                }
            }
            Manifest? manifest = ManifestStore.Load(dir);
            if (manifest is null)
            {
                return;
            }
            report.SetInfo(prefix + "ManifestState", manifest.State);
            report.SetInfo(prefix + "ManifestNotes", string.Join(" | ", manifest.Notes));
            report.SetInfo(prefix + "Parts", string.Join(" | ", manifest.Parts.Select(p => p.File + " " + p.Status + (p.Error is null ? "" : " (" + p.Error + ")"))));
            // With the prefix "session" this is the count that the recording.in.one.part check
            // reads back as sessionParts.
            report.SetNumber(prefix + "Parts", manifest.Parts.Count);
            if (manifest.Stats.Count > 0)
            {
                // The stats are taken by position: the first entry is read as video, the second as
                // audio.
                report.SetNumber(prefix + "VideoFramesWritten", manifest.Stats[0].Written);
                report.SetNumber(prefix + "VideoFramesDroppedLate", manifest.Stats[0].DroppedLate);
                report.SetNumber(prefix + "VideoFramesDroppedPaused", manifest.Stats[0].DroppedPaused);
            }
            if (manifest.Stats.Count > 1)
            {
                report.SetNumber(prefix + "AudioBlocksWritten", manifest.Stats[1].Written);
                report.SetNumber(prefix + "AudioGapFilledSamples", manifest.Stats[1].GapFilledSamples);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A read error ends only this dump, not the run.
            log.Line("session dump failed: " + ex.Message);
        }
    }

    // ---------- checking a delivered file three ways ----------

    private void Verify(string path, double expectedSeconds, double maxShort, double maxLong, bool audioExpected)
    {
        // Checks the delivered file three independent ways, each as a soft step so that one
        // failing reader does not stop the others, then judges them all together in
        // SelfTestChecks.Delivered.
        report.SetInfo("deliveredFile", path);
        report.SetNumber("expectedSeconds", expectedSeconds);

        // 1. What the boxes say.
        Mp4Info? info = Soft("verify-structure", () =>
        {
            Mp4Info parsed = Mp4Inspector.Inspect(path);
            log.Line("structure: " + parsed.TopLevelSummary + "; " + parsed.FileBytes + " bytes; problems: "
                + (parsed.Problems.Count == 0 ? "none" : string.Join(" | ", parsed.Problems)));
            foreach (Mp4Track track in parsed.Tracks)
            {
                log.Line("  track " + track.Id + " " + track.Handler + " " + track.Codec + ": " + track.SampleCount
                    + " samples, " + F(track.StartSeconds) + " → " + F(track.EndSeconds) + " s, " + track.SampleBytes + " bytes");
            }
            return parsed;
        });
        // A failed structure read leaves the box numbers out of the report, and Delivered receives
        // a null info.
        if (info is not null)
        {
            report.SetNumber("fileBytes", info.FileBytes);
            if (info.Video is { } v)
            {
                report.SetNumber("videoFrames", v.SampleCount);
                report.SetNumber("videoSeconds", v.DurationSeconds);
            }
            if (info.Audio is { } a)
            {
                report.SetNumber("audioPackets", a.SampleCount);
                report.SetNumber("audioSeconds", a.DurationSeconds);
            }
        }

        // 2. What the platform's own reader computes without decoding.
        double? container = null;
        // The duration is passed out through the captured variable, and the lambda returns a
        // string only to satisfy Soft's class constraint.
        Soft("verify-container", () =>
        {
            container = new MfPartProbe().DurationSeconds(path);
            // A part Media Foundation cannot open gives null and is logged as not opening, without
            // failing the step.
            log.Line("container length by Media Foundation: " + (container is { } seconds ? F(seconds) + " s" : "does not open"));
            return "done";
        });
        if (container is { } containerSeconds)
        {
            report.SetNumber("containerSeconds", containerSeconds);
        }

        // 3. Whether the bytes really decode.
        List<DecodedStream>? decoded = Soft("verify-decode", () => MfReadback.DecodeAll(path, log.Line));
        // Each decoded stream writes its numbers under a video or an audio prefix.
        if (decoded is not null)
        {
            foreach (DecodedStream stream in decoded)
            {
                string prefix = stream.IsVideo ? "decodedVideo" : "decodedAudio";
                report.SetNumber(prefix + (stream.IsVideo ? "Frames" : "Buffers"), stream.Samples);
                report.SetNumber(prefix + "EndSeconds", stream.EndSeconds);
                // The peak key has no prefix, so whichever stream reports a peak sets it.
                if (stream.Peak is { } decodedPeak)
                {
                    report.SetNumber("decodedAudioPeak", decodedPeak);
                }
                log.Line("decoded " + (stream.IsVideo ? "video" : "audio") + ": " + stream.Samples + " samples, "
                    + F(stream.FirstSeconds) + " → " + F(stream.EndSeconds) + " s, " +
                    "end reached " + stream.ReachedEnd + ", gaps " + stream.Gaps + ", error " + (stream.Error ?? "none"));
            }
        }

        // maxShort and maxLong are the allowed shortfall and excess against expectedSeconds, and
        // 30 matches the frame rate the recorder was started with.
        report.AddChecks(SelfTestChecks.Delivered(expectedSeconds, maxShort, maxLong, audioExpected,
            info, decoded, container, 30));
        // Saved so the verification numbers reach the JSON even if the run ends before Finish.
        Save();
    }

    // ---------- runs ----------

    private void RunRecord()
    {
        // Uses its own selftest-work folder, separate from the crash-work folder that the crash
        // and recover runs share.
        var folders = new AppFolders(Path.Combine(outDir, "selftest-work"));
        Step("clean-work-folder", () => CleanWorkFolder(folders.SaveRoot));
        Recording rec = Start(folders);
        RecorderEngine engine = rec.Engine;
        // Started after Start and before the tone, so it spans both recording phases and the
        // pause; the pause stopwatch is subtracted from it below.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        using TestTone? tone = StartTone(rec.SystemAudio);

        Step("record-2s", () => RecordFor(engine, 2, "recording"));

        // Paused for a fixed wall-clock second.
        var paused = System.Diagnostics.Stopwatch.StartNew();
        // The plan is 2 s recording, a 1 s pause, then 5 s recording, 7 s of recorded time in all.
        Step("pause", engine.Pause);
        // RecordedSeconds is read on both sides of the sleep; pause.holds requires them to differ
        // by under 0.05 s.
        double recordedBeforePause = engine.RecordedSeconds;
        Step("paused-1s", () => Thread.Sleep(TimeSpan.FromSeconds(1)));
        double recordedDuringPause = engine.RecordedSeconds;
        Step("resume", engine.Resume);
        paused.Stop();

        Step("record-5s", () => RecordFor(engine, 5, "recording"));
        double recordedBeforeStop = engine.RecordedSeconds;
        // Example: 8.30 s on the clock less a 1.10 s pause gives 7.20 s, and recorded.matches.plan
        // accepts a recorded time within 0.5 s either way of that.
        double recordingWall = clock.Elapsed.TotalSeconds - paused.Elapsed.TotalSeconds;
        report.SetNumber("wallSeconds", wall.Elapsed.TotalSeconds);
        report.SetNumber("recordedSeconds", recordedBeforeStop);
        report.SetNumber("plannedRecordedSeconds", 7);
        report.SetNumber("measuredRecordingWallSeconds", recordingWall);
        report.SetNumber("advancedWhilePausedSeconds", recordedDuringPause - recordedBeforePause);
        report.SetNumber("repeatedFrames", engine.RepeatedFrames);

        ReportEncoderBacklog(engine);
        report.AddChecks(
            new SelfTestCheck("pause.holds", Math.Abs(recordedDuringPause - recordedBeforePause) < 0.05, true,
                "the recorded time moved " + F(recordedDuringPause - recordedBeforePause) + " s during the 1 s pause"),
            new SelfTestCheck("recorded.matches.plan", SelfTestChecks.Within(recordedBeforeStop, recordingWall, 0.5, 0.5), true,
                F(recordedBeforeStop) + " s recorded, " + F(recordingWall) + " s on the wall clock while recording, less the "
                + F(paused.Elapsed.TotalSeconds) + " s pause (nominal " + F(7) + " s)"),
            new SelfTestCheck("audio.recorded", rec.AnyAudio, true,
                rec.AnyAudio ? report.Info["audioSources"] : "no output device and no microphone: there was nothing to record sound from"));
        ReportGrowth();

        // Captured before stopping, since DumpSession in the finally block needs it even when the
        // stop fails.
        string? sessionDir = engine.SessionDir;
        StopDelivery.Result result;
        try
        {
            result = Step("stop-and-assemble", () =>
            {
                StopDelivery.Result r = engine.StopAsync().GetAwaiter().GetResult();
                // A stop that returns without a delivered path is turned into an exception so the
                // step counts as failed.
                if (r.DeliveredPath is null)
                {
                    throw new InvalidOperationException("the recording was not delivered: " + (r.Error ?? "no reason given"));
                }
                return r;
            });
        }
        finally
        {
            DumpSession(sessionDir, "session");
        }
        log.Line("delivered " + result.DeliveredPath + " (" + F(result.Seconds) + " s)");
        report.SetNumber("deliveredSeconds", result.Seconds);
        // sessionParts is the part count DumpSession stored; GetValueOrDefault gives 0 when the
        // manifest could not be read, which passes.
        report.AddChecks(new SelfTestCheck("recording.in.one.part", report.Numbers.GetValueOrDefault("sessionParts") <= 1, false,
            report.Numbers.GetValueOrDefault("sessionParts") + " part(s): more than one means a writer failed and the recording rolled on"));
        // The delivered file is measured against the recorded time at the stop, not the nominal 7
        // s.
        Verify(result.DeliveredPath, recordedBeforeStop, 0.5, 0.5, rec.AnyAudio);
        engine.Dispose();
    }

    /// <summary>
    /// Records into crash-work, the folder RunRecover later scans, and ends with the process
    /// killing itself while the engine is still recording.
    /// </summary>
    private void RunCrash()
    {
        var folders = new AppFolders(Path.Combine(outDir, "crash-work"));
        Step("clean-work-folder", () => CleanWorkFolder(folders.SaveRoot));
        Recording rec = Start(folders);
        RecorderEngine engine = rec.Engine;
        // The tone is not disposed here; this run ends by termination, not by cleanup.
        GC.KeepAlive(StartTone(rec.SystemAudio));

        Step("record-5s", () => RecordFor(engine, 5, "recording"));

        // Both values are read just before the kill, and the recover run compares its rescue with
        // recordedSecondsAtKill.
        double recordedAtKill = engine.RecordedSeconds;
        long bytesAtKill = PartBytes(engine.SessionDir);
        report.SetNumber("recordedSecondsAtKill", recordedAtKill);
        report.SetNumber("partBytesAtKill", bytesAtKill);
        report.SetNumber("repeatedFrames", engine.RepeatedFrames);
        // For the crash run this is how much of an in-memory backlog dies with the process.
        ReportEncoderBacklog(engine);
        report.SetInfo("ending", "this process then ended itself with TerminateProcess: no stop, no finalize, no cleanup");
        report.AddChecks(
            new SelfTestCheck("recorded.before.kill", recordedAtKill >= 4.5, true,
                F(recordedAtKill) + " s were being recorded when the process was killed"),
            new SelfTestCheck("bytes.on.disk.before.kill", bytesAtKill > 0, false,
                bytesAtKill + " bytes in the part files at the kill"));
        ReportGrowth();

        // A kill in the middle of the recording, as a power cut or a task manager kill would do.
        log.Line("killing this process now: " + F(recordedAtKill) + " s recorded, " + bytesAtKill + " bytes in parts");
        // Finish saves the report, including recordedSecondsAtKill, and terminates the process
        // while the engine is still recording.
        Finish();
    }

    private void RunRecover()
    {
        // The same crash-work folder the crash run recorded into.
        var folders = new AppFolders(Path.Combine(outDir, "crash-work"));

        // The crash run wrote how much it had recorded at the kill into its own report.
        string crashJson = Path.Combine(outDir, SelfTestCli.Name(SelfTestMode.Crash) + ".json");
        // A missing crash report or missing key throws, failing the step and ending the run.
        double killedAt = Step("read-crash-report", () =>
            (SelfTestReport.ReadNumber(crashJson, "recordedSecondsAtKill")
             ?? throw new FileNotFoundException("run --selftest-crash with the same output folder first: its report with recordedSecondsAtKill was not found", crashJson))
            + 0);
        string? audioSources = SelfTestReport.ReadInfo(crashJson, "audioSources");
        // False when the crash report has no audioSources or says "none".
        bool anyAudio = audioSources is not null and not "none";
        report.SetNumber("recordedSecondsAtKill", killedAt);
        report.SetInfo("encoder", SelfTestReport.ReadInfo(crashJson, "encoder") ?? "unknown (not in the crash report)");
        report.SetInfo("encoderKind", SelfTestReport.ReadInfo(crashJson, "encoderKind") ?? "unknown");
        report.SetInfo("gpuAdapter", SelfTestReport.ReadInfo(crashJson, "gpuAdapter") ?? "unknown");
        report.SetInfo("audioSources", SelfTestReport.ReadInfo(crashJson, "audioSources") ?? "unknown");

        // ToList runs inside the step, so errors while enumerating are reported as the scan step's
        // failure.
        List<RecoveryDecision> decisions = Step("scan", () => RecoveryScanner.Scan(folders.SessionsRoot).ToList());
        foreach (RecoveryDecision d in decisions)
        {
            log.Line("listed: " + d.SessionDir + " → " + d.Action + " (" + d.Reason + "); parts " + string.Join(", ", d.PartsInOrder)
                + "; lease held " + d.WaitForLease);
        }
        report.SetNumber("sessionsListed", decisions.Count);
        report.AddChecks(new SelfTestCheck("session.listed", decisions.Count > 0, true,
            decisions.Count > 0
                ? decisions.Count + " unfinished session(s) found under " + folders.SessionsRoot
                : "no unfinished session under " + folders.SessionsRoot));
        // With no session, only the failed session.listed check is left to decide the verdict.
        if (decisions.Count == 0)
        {
            return;
        }

        // The first listed session is the one described in the report, probed, dumped and
        // compared.
        string sessionDir = decisions[0].SessionDir;
        report.SetInfo("sessionDir", sessionDir);
        // Everything found on disk is logged, not only the first session listed.
        Soft("inspect-torn-parts", () =>
        {
            // Every listed session and every part is logged, while only the first part of the
            // first session is copied into the report fields.
            foreach (RecoveryDecision d in decisions)
            {
                foreach (string part in PartNames.OnDisk(d.SessionDir))
                {
                    string partPath = Path.Combine(d.SessionDir, part);
                    Mp4Info partInfo = Mp4Inspector.Inspect(partPath);
                    log.Line(part + " as the kill left it: " + partInfo.TopLevelSummary + "; " + partInfo.FileBytes
                        + " bytes, torn tail " + partInfo.TornTailBytes + " bytes, orphan track fragments " + partInfo.OrphanTrackFragments);
                    foreach (string problem in partInfo.Problems)
                    {
                        log.Line("  problem: " + problem);
                    }
                    foreach (Mp4Track track in partInfo.Tracks)
                    {
                        log.Line("  track " + track.Id + " " + track.Handler + " " + track.Codec + ": " + track.SampleCount
                            + " samples in whole fragments, " + F(track.StartSeconds) + " → " + F(track.EndSeconds)
                            + " s; fragment lengths " + string.Join(" ", partInfo.FragmentSeconds(track).Select(F)));
                    }
                    // The first part of the first session listed is also described in the report itself.
                    if (d.SessionDir == sessionDir && part == PartNames.OnDisk(sessionDir).FirstOrDefault())
                    {
                        // These fields describe the part as the kill left it, before recovery
                        // touches it.
                        report.SetInfo("tornPartLayout", partInfo.TopLevelSummary);
                        report.SetNumber("tornPartBytes", partInfo.FileBytes);
                        report.SetNumber("tornPartFragments", partInfo.MoofCount);
                        report.SetNumber("tornPartTornTailBytes", partInfo.TornTailBytes);
                        report.SetNumber("tornPartOrphanTrackFragments", partInfo.OrphanTrackFragments);
                        if (partInfo.Video is { } video)
                        {
                            report.SetNumber("tornPartVideoSeconds", video.DurationSeconds);
                            IReadOnlyList<double> lengths = partInfo.FragmentSeconds(video);
                            if (lengths.Count > 0)
                            {
                                report.SetNumber("tornPartLongestVideoFragmentSeconds", lengths.Max());
                            }
                        }
                        if (partInfo.Audio is { } audio)
                        {
                            report.SetNumber("tornPartAudioSeconds", audio.DurationSeconds);
                        }
                    }
                }
            }
            return "done";
        });
        Soft("media-foundation-on-torn-part", () =>
        {
            // Media Foundation is started before probing, since both probes read the parts through
            // it.
            MediaFoundationRuntime.Start();
            var lines = new List<string>();
            foreach (string part in PartNames.OnDisk(sessionDir))
            {
                // On a background thread with a time limit: reading a torn part may not return, and that must cost
                // only this read-back, not the recovery verdict.
                Task<List<string>> probe = Task.Run(() =>
                {
                    // Diagnose lines come first, then the number of tracks the probe finds in the
                    // same part.
                    List<string> found = MfPartProbe.Diagnose(Path.Combine(sessionDir, part));
                    found.Add("MfPartProbe gives " + new MfPartProbe().Probe(sessionDir, new ManifestPart { File = part }).Tracks.Count + " track(s)");
                    return found;
                });
                // Wait gives up after 20 s; the task is not cancelled and keeps running in the
                // background while its result is ignored and the next part is tried.
                List<string> answers = probe.Wait(TimeSpan.FromSeconds(20)) ? probe.Result : ["Media Foundation did not answer within 20 s"];
                foreach (string line in answers)
                {
                    log.Line("  " + part + ": " + line);
                }
                lines.Add(part + ": " + string.Join("; ", answers));
            }
            // All parts' answers are joined into one report field, separated by bars.
            report.SetInfo("mediaFoundationOnTornPart", string.Join(" | ", lines));
            return "done";
        });

        // The rescue runs on the sessions under the same folders; a failure here is a hard step
        // and ends the run.
        IReadOnlyList<RecoveryResult> results = Step("recover", () =>
            new RecoveryService(folders).RecoverAllAsync().GetAwaiter().GetResult());

        // Media Foundation is started here for reading the delivered file back.
        Step("start-media-foundation", () =>
        {
            MediaFoundationRuntime.Start();
            return "started (for the read-back; the rescue did not use it)";
        });

        foreach (RecoveryResult r in results)
        {
            log.Line("result: " + r.Session + ": delivered " + (r.DeliveredPath ?? "nothing") + " (" + F(r.DeliveredSeconds)
                + " s), parts kept " + r.PartsKept + ", empty " + r.Empty + ", manifest rebuilt " + r.ManifestRebuilt
                + ", error " + (r.Error ?? "none"));
        }
        DumpSession(sessionDir, "session");

        // The first result with a delivered file is the one measured and verified.
        RecoveryResult? delivered = results.FirstOrDefault(r => r.DeliveredPath is not null);
        if (delivered?.DeliveredSeconds is { } rescued)
        {
            report.SetNumber("rescuedSeconds", rescued);
            // LossSeconds compares the time recorded at the kill with the seconds the rescue
            // delivered.
            report.SetNumber("lostSeconds", SelfTestChecks.LossSeconds(killedAt, rescued));
            // The parts-kept flag is stored as a number, 1 or 0.
            report.SetNumber("partsKept", delivered.PartsKept ? 1 : 0);
        }
        else
        {
            // Each result contributes its error text or, when it has none, says whether its
            // session was empty.
            report.Warn("nothing was delivered: "
                + string.Join(" | ", results.Select(r => r.Error ?? (r.Empty ? "session was empty" : "no error text"))));
        }
        // CrashLoss is called even when nothing was delivered, then with null for the rescued
        // seconds.
        report.AddChecks(SelfTestChecks.CrashLoss(killedAt, delivered?.DeliveredSeconds));

        // With no delivered file there is nothing to verify.
        if (delivered is null)
        {
            return;
        }

        // Not required: kept parts still pass the run, but are reported as a rescue not proven
        // complete.
        report.AddChecks(new SelfTestCheck("rescue.proven.complete", !delivered.PartsKept, false,
            delivered.PartsKept
                ? "the recovery could not prove the file complete and kept the parts"
                : "the recovery judged the file complete and removed the parts"));
        // Allows the rescued file to fall up to 1.5 s short of the time recorded at the kill,
        // against 0.5 s in the record run, and at most 0.5 s over.
        Verify(delivered.DeliveredPath!, killedAt, 1.5, 0.5, anyAudio);
    }

    /// <summary>A step failed; its exception is already in the report.</summary>
    private sealed class StepFailed(string step, Exception inner) : Exception("step " + step + " failed: " + inner.Message, inner);

    /// <summary>
    /// AnyAudio decides whether the audio checks in RunRecord and Verify expect a sound track.
    /// </summary>
    private sealed record Recording(RecorderEngine Engine, bool Microphone, bool SystemAudio)
    {
        public bool AnyAudio => Microphone || SystemAudio;
    }
}
