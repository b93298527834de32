using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Priderel.Core;
using Priderel.Windows.Rescue;
using Priderel.Windows.Audio;
using Priderel.Windows.Capture;
using Priderel.Windows.Encoding;
using Priderel.Windows.Native;

namespace Priderel.Windows.Recording;

/// <summary>
/// Records one session on one clock: the primary file, any other parts of a take and an optional camera file.
/// The other parts are recorded in helper processes or in the app. Stopping delivers every file to the save folder.
/// </summary>
public sealed class RecorderEngine : IDisposable
{
    private readonly AppFolders folders;
    private D3DContext? d3d;
    private ScreenFileRecorder? primary;
    /// <summary>The other parts of a take in flight, each with its recorder.</summary>
    private readonly List<(TakeMember m, ITakeRecorder rec)> extras = [];
    private readonly List<string> extraErrors = [];
    private TakePlan? take;              // the structure in flight; decides where the files go when it stops
    private System.Threading.Timer? pump;
    private System.Threading.Timer? stats;
    private ActivityHooks? activity;
    /// <summary>
    /// The camera file of a session. Null when there is none. It uses the same clock as the primary file, so it
    /// begins and ends at the same instants.
    /// </summary>
    private CameraFileRecorder? cameraFile;
    /// <summary>The delivery name takes the camera file's suffix.</summary>
    private string cameraSuffix = "(camera)";
    private string tracksSuffix = "(separate tracks)";
    /// <summary>
    /// What the stop delivered for each file of a take, file one first. A part that failed says so here and the
    /// rest of the take is kept.
    /// </summary>
    public IReadOnlyList<TakeFileResult> TakeResults { get; private set; } = [];
    /// <summary>True while a session is being recorded as sound with a black picture.</summary>
    private bool soundOnly;

    public RecorderEngine(AppFolders folders)
    {
        this.folders = folders;
    }

    /// <summary>
    /// Repairs the files of a part whose helper process was lost; the helper client calls it. The result is the
    /// part's delivery.
    /// </summary>
    private async Task<StopDelivery.Result> RecoverLost(string dir)
    {
        RecoveryResult r = await new RecoveryService(folders).RecoverOneAsync(dir, EnglishNames)
            .ConfigureAwait(false);
        AppLog.Write($"lost take file {Path.GetFileName(dir)} repaired: {r.DeliveredPath ?? r.Error} " +
                     $"({r.DeliveredSeconds:F2} s)");
        return new StopDelivery.Result(r.DeliveredPath, r.DeliveredSeconds,
            r.DeliveredPath is null ? r.Error ?? "the parts could not be put together" : null);
    }

    /// <summary>
    /// Opens one extra part of a take in its own folder, usually through a helper process. If the
    /// helper cannot be reached, it falls back to a recorder in this process. The caller disposes
    /// nothing here: a recorder that fails to open is disposed before the exception leaves.
    /// </summary>
    private async Task<ITakeRecorder> OpenExtra(string xdir, TakeMember m, RecordOptions o, bool keep)
    {
        // Every part listens to the session's microphone device.
        AudioPlan audio = m.Audio with { MicDevice = o.MicDevice };

        // The part is recorded by a helper process of its own unless WHOLETAKE_TAKE_IN_PROCESS is "1". When the
        // helper cannot be used, the part is opened here, in the app.
        if (Environment.GetEnvironmentVariable("WHOLETAKE_TAKE_IN_PROCESS") != "1")
        {
            TakeHelperClient? c = null;
            try
            {
                // Test hook: WHOLETAKE_TEST_HELPER_CRASH=<file number>:<seconds> hands that moment to the helper
                // of that part. The other files are untouched.
                double at = 0;
                string? crash = Environment.GetEnvironmentVariable("WHOLETAKE_TEST_HELPER_CRASH");
                string[] cp;
                // The hook applies only when the value has exactly two fields, the first equals
                // this part's number and the second parses as an invariant-culture number. A part
                // with no number never matches. In every other case at stays 0.
                if (crash != null && (cp = crash.Split(':')).Length == 2 && cp[0] == m.File.Number?
                    .ToString(System.Globalization.CultureInfo.InvariantCulture)
                    && double.TryParse(cp[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double cs)) at = cs;

                // The helper reads the primary file's recorded seconds through this callback. It
                // gets 0 while there is no primary recorder.
                c = await TakeHelperClient.OpenAsync(
                        xdir, m.Target, audio, o.Fps, o.Quality, o.ShowCursor, keep,
                        o.Resolution, () => primary?.RecordedSeconds(HostClock.Now()) ?? 0, RecoverLost, at)
                    .ConfigureAwait(false);
                AppLog.Write($"take file {m.File.Number} records in helper process {c.ProcessId}");
                c.Lost += at => FileLost?.Invoke(m.File.Number, m.Label, at);
                return c;
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException
                                       or Win32Exception)
            {
                c?.Dispose();
                // Only an IOException whose message says the helper ended falls back to recording
                // in the app. Any other IOException goes to the caller, and exception types
                // outside the filter are never caught here.
                if (ex is IOException && !ex.Message.StartsWith("the recorder helper ended", StringComparison.Ordinal))
                    throw;
                AppLog.Write($"take file {m.File.Number}: helper process not available ({ex.Message}); recording it in the app");
            }
        }
        // d3d is already assigned, because StartAsync creates it before it opens any part.
        var rec = new ScreenFileRecorder(xdir, d3d!, m.Target, audio, o.Fps, o.Quality, o.ShowCursor,
            keepTracks: keep, resolution: o.Resolution);
        try { await rec.OpenAudioAsync(false).ConfigureAwait(false); }
        catch { rec.Dispose(); throw; }
        return rec;
    }
    /// <summary>Gives the delivered file's name from the session folder's name. Null keeps the default name.</summary>
    public Func<string, string>? FileNameForStamp { get; set; }
    /// <summary>Passed to the repair of a lost part's files. The application shell sets it.</summary>
    public bool EnglishNames { get; set; }
    /// <summary>The peak level of each audio source of the primary file.</summary>
    public IReadOnlyDictionary<AudioSourceKind, float> SourcePeaks =>
        primary?.SourcePeaks ?? new Dictionary<AudioSourceKind, float>();
    /// <summary>Recording levels of the primary file, 0..1.</summary>
    public (float mic, float system) Levels() => primary?.Levels() ?? (0, 0);
    /// <summary>The process ids of the take's helper processes.</summary>
    public IReadOnlyList<int> HelperProcessIds =>
        extras.Select(x => x.rec).OfType<TakeHelperClient>().Select(c => c.ProcessId).ToList();

    public MicSignal MicSignal() => primary?.MicSignal() ?? Core.MicSignal.Analog;
    /// <summary>A part of a take whose helper process was lost: its number, its label and the moment, counted
    /// from the moment recording began.</summary>
    public event Action<int?, string, double>? FileLost;
    /// <summary>
    /// The second item holds the part's label.
    /// </summary>
    public IReadOnlyList<(int? number, string label, double atSeconds)> ExtraLost =>
        extras.Where(x => x.rec.LostAt is not null)
            .Select(x => (x.m.File.Number, x.m.Label, x.rec.LostAt!.Value)).ToList();

    /// <summary>
    /// Opens the files and starts recording. Any failure propagates to the caller.
    /// </summary>
    public async Task StartAsync(RecordOptions o)
    {
        MediaFoundationRuntime.Start();
        folders.Ensure();
        take = o.Take;
        // A take's plan for file one wins over the session's audio options; the microphone choices apply either
        // way. System audio limited to chosen apps listens to exactly those processes.
        AudioPlan? taken = take?.FileOneAudio;
        // A process list is used only when system audio is on and not limited to the target
        // window. An empty list sets the last flag to true.
        IReadOnlyList<uint>? pids = o.SystemAudio && !o.OnlyWindowAppAudio ? o.AppPids : null;
        // Either way, the microphone device and delay come from the session options. For example,
        // a take plan that names no microphone device still gets o.MicDevice.
        AudioPlan plan = (taken ?? (pids is not null
            ? new AudioPlan(o.Microphone, false, pids.Distinct().ToList(), 0, null, 0, null, pids.Count == 0)
            : AudioPlan.From(o.Microphone, o.SystemAudio,
                o.SystemAudio && o.OnlyWindowAppAudio ? o.Target.WindowProcessId() : 0))) with
        {
            MicDevice = o.MicDevice,
            MicDelaySeconds = o.MicDelaySeconds,
        };
        string dir = SessionPaths.NewSessionDir(folders.SessionsRoot, DateTime.Now);
        d3d = new D3DContext();

        soundOnly = o.SoundOnly;
        tracksSuffix = o.TracksSuffix;
        bool keep = SeparateTracks.Wanted(o.SeparateTracks, true, o.SoundOnly);

        // Sound only records a black picture; camera mode records the camera at its own speed, 5 to 60 frames a
        // second; otherwise the target is captured.
        int fps = o.Fps;
        D3DContext ctx = d3d;
        if (o.SoundOnly)
        {
            // Sound only always uses 30 fps, Normal quality and the 1080p cap, whatever the
            // options say.
            fps = RecordModes.SoundPictureFps;
            primary = new ScreenFileRecorder(dir, ctx, () => new BlankFeed(ctx, RecordModes.SoundPictureSide, RecordModes.SoundPictureFps), plan, fps,
                VideoQuality.Normal, false, VideoResolution.P1080);
        }
        else if (o.CameraPicture is { } cp)
        {
            // The camera's own rate is clamped, for example 2 becomes 5 and 120 becomes 60. The
            // fps local is only for the start log line.
            fps = Math.Clamp(cp.Fps, 5, 60);
            primary = new ScreenFileRecorder(dir, ctx, () => new CameraFeed(cp, ctx), plan, fps, o.Quality,
                keep, o.Resolution);
        }
        else primary = new ScreenFileRecorder(dir, d3d, o.Target, plan, o.Fps, o.Quality, o.ShowCursor,
            keepTracks: keep, resolution: o.Resolution);
        primary.Problem += text => Problem?.Invoke(text);
        // File one's plan is written into the session folder before any audio is opened.
        take?.FileOne.Write(dir);

        // The parts are opened where they can say what is wrong: their files go to folders of their own and a
        // failed part is closed again. The one that failed is named in the log and in the start errors.
        await primary.OpenAudioAsync(take is null).ConfigureAwait(false);
        if (take is not null)
        {
            foreach (TakeMember m in take.Extras)
            {
                // Each part gets a session folder of its own, so a failed part can be deleted
                // without touching the others.
                string xdir = SessionPaths.NewSessionDir(folders.SessionsRoot, DateTime.Now);
                ITakeRecorder? rec = null;
                try
                {
                    m.File.Write(xdir);
                    rec = await OpenExtra(xdir, m, o, keep).ConfigureAwait(false);
                    // A part without a number is reported as file 0 in problem texts.
                    int num = m.File.Number ?? 0;
                    rec.Problem += text => Problem?.Invoke($"file {num}: {text}");
                    extras.Add((m, rec));
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // One failed part must not take the recording down. The reason is reported with the part's
                    // own number.
                    rec?.Dispose();
                    // A folder that cannot be deleted is left in place, and the start continues.
                    try { Directory.Delete(xdir, true); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    // With no number the first field is empty, as in "|label|reason".
                    extraErrors.Add($"{m.File.Number}|{m.Label}|{ex.Message}");
                    AppLog.Write($"take file {m.File.Number} ({m.Label}) did not start: {ex.Message}");
                }
            }
        }
        // A camera file that fails to open is reported through Problem and does not stop the
        // start.
        if (o.CameraFile is { } cf)
        {
            // The camera file is named with the suffix the options give.
            cameraSuffix = o.CameraSuffix;
            try
            {
                cameraFile = new CameraFileRecorder(dir, cameraSuffix, cf, d3d, o.CameraFileMic, o.MicDevice);
                take?.Camera?.Write(cameraFile.Dir);
                await cameraFile.OpenMicAsync().ConfigureAwait(false);
                if (cameraFile.MicProblem is { } micProblem)
                    AppLog.Write("camera file microphone not opened: " + micProblem);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Problem?.Invoke("camera file: " + ex.Message);
            }
        }
        // The activity log is kept only for a captured target, never in sound-only or
        // camera-picture mode.
        if (o.ActivityMode is not null && !o.SoundOnly && o.CameraPicture is null)
        {
            var hooks = new ActivityHooks(o.Target, o.ActivityMode, primary.Note, o.ClicksBaked, o.ShowCursor);
            try
            {
                string version = typeof(RecorderEngine).Assembly.GetName().Version?.ToString(3) ?? "";
                // When Open returns false the hooks are disposed and activity stays null.
                if (hooks.Open(primary.Dir, primary.RecordingID, version)) activity = hooks;
                else hooks.Dispose();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                hooks.Dispose();
                AppLog.Write("activity log: " + ex.Message);
            }
        }

        // One instant starts every recorder, so all files share the same zero.
        long t0 = HostClock.Now();
        primary.Start(t0);
        foreach ((TakeMember _, ITakeRecorder rec) in extras) rec.Start(t0);
        cameraFile?.Start(t0);
        // The activity log watches from the moment the recorders have started.
        activity?.MarkStarted();

        // The pump hands the captured material to the writers every 100 ms.
        pump = new System.Threading.Timer(_ =>
        {
            long now = HostClock.Now();
            primary?.Pump(now);
            foreach ((TakeMember _, ITakeRecorder rec) in extras) rec.Pump(now);
        }, null, 100, 100);
        EncoderInfo? encoder = primary.Encoder;
        AppLog.Write($"start {Path.GetFileName(dir)}: " +
            (o.SoundOnly ? "sound only (black picture), " : o.CameraPicture != null ? "camera mode, " : "") +
            $"{primary.Width}x{primary.Height}" +
            (primary.OutputWidth != primary.Width || primary.OutputHeight != primary.Height
                ? $" stored {primary.OutputWidth}x{primary.OutputHeight}" : "") +
            $" ({VideoResolutions.Key(o.Resolution)}) H.264 @ {fps}, quality {VideoQualities.Key(o.Quality)} " +
            $"{primary.VideoBitrate / 1000} kbit/s, cursor {(o.ShowCursor ? "on" : "off")}, encoder " +
            (encoder is null ? "not known yet"
                : (EncoderProbe.Clean(encoder.Name) ?? "not named") + (encoder.Hardware ? " [hardware]" : "")) +
            $", audio {primary.AudioDescription}" +
            (o.MicDelaySeconds > 0 ? $", microphone {o.MicDelaySeconds * 1000:F0} ms later (camera delay)" : "") +
            (activity == null ? "" : ", activity log on") +
            (cameraFile is null ? "" : $", camera file {o.CameraFile!.Width}x{o.CameraFile.Height} @ {o.CameraFile.Fps}" +
                (cameraFile.WithMic ? " with its own microphone" : "")) +
            string.Concat(extras.Select(x =>
                $", file {x.m.File.Number} {x.m.Label} {x.rec.Width}x{x.rec.Height} " +
                $"stored {x.rec.OutputWidth}x{x.rec.OutputHeight} {x.rec.VideoBitrate / 1000} kbit/s " +
                $"audio {x.rec.AudioDescription} in {Path.GetFileName(x.rec.Dir)}")));
        if (primary.Encoder is { } enc) AppLog.Write("encoder chain: " +
            (enc.Chain.Length > 0 ? enc.Chain : "(empty)"));
        // The timer fires every second and logs on every fifth tick, that is at 5 s, 10 s, 15 s
        // and so on.
        int ticks = 0;
        // Every five seconds for as long as the recording runs, so a capture that runs but records nothing can
        // be told from one that records.
        stats = new System.Threading.Timer(_ =>
        {
            if (++ticks % 5 != 0) return;
            // Nothing is logged while the primary recorder has no statistics.
            if (primary?.VideoStatistics is not { } v) return;
            AppLog.Write($"video: received {v.Received}, encoded {v.Encoded}, written {v.Processed} " +
                         $"(to {v.ProcessedUpToSeconds:F1} s), recorded {RecordedSeconds:F1} s");
        }, null, 1000, 1000);
    }

    public event Action<string>? Problem;

    // The session's camera file: kept after the stop and reported with its own delivery.
    public bool RecordsCameraFile => cameraFile is not null;
    public Core.StopDelivery.Result? CameraResult { get; private set; }
    public string? CameraMicProblem => cameraFile?.MicProblem;
    public bool CameraFileHasMic => cameraFile?.WithMic ?? false;

    /// <summary>True while this session records sound alone, with a black picture.</summary>
    public bool SoundOnly => soundOnly;
    /// <summary>Where the session's camera file is being written.</summary>
    public string? CameraSessionDir => cameraFile?.Dir;

    public void Note(string text) => primary?.Note(text);

    public Encoding.EncoderInfo? Encoder => primary?.Encoder;
    /// <summary>Name of the adapter the frames are read on, or null when nothing is recorded.</summary>
    public string? GpuAdapter => d3d?.AdapterName;
    /// <summary>Whether the adapter supports video; null when nothing is recorded.</summary>
    public bool? GpuVideoSupport => d3d?.VideoSupport;
    public (int width, int height)? FrameSize =>
        primary is null ? null : (primary.Width, primary.Height);                      // the picture as captured
    public VideoStatistics? VideoStatistics => primary?.VideoStatistics;               // received/encoded/written
    /// <summary>Frames the writer has had to repeat so far.</summary>
    public long RepeatedFrames => primary?.RepeatedFrames ?? 0;

    /// <summary>The session folder while recording, so the recording can be checked while it runs.</summary>
    public string? SessionDir => primary?.Dir;
    /// <summary>What the session has actually captured, enough to log with a problem report.</summary>
    public double RecordedSeconds => primary?.RecordedSeconds(HostClock.Now()) ?? 0;

    /// <summary>The other parts of a take: number, label, captured size and audio description.</summary>
    public IReadOnlyList<(int? number, string label, int width, int height, string audio)> ExtraFiles =>
        extras.Select(x => (x.m.File.Number, x.m.Label, x.rec.Width, x.rec.Height, x.rec.AudioDescription))
            .ToList();
    /// <summary>The part files that could not be started, as "number|label|reason".</summary>
    public IReadOnlyList<string> ExtraStartErrors => extraErrors;
    /// <summary>The structure's folder in the save folder, while a take is recorded.</summary>
    public string? TakeFolder => take is null ? null : Path.Combine(folders.SaveRoot, take.FileOne.Folder);

    /// <summary>The level of each part that listens to system audio.</summary>
    public IReadOnlyList<(int? number, string label, float peak)> ExtraLevels =>
        extras.Where(x => x.m.Audio.All || x.m.Audio.IncludePids.Count > 0)
            .Select(x => (x.m.File.Number, x.m.Label, x.rec.Levels().system)).ToList();

    /// <summary>What every part of a take is putting in each source, per file.</summary>
    public IReadOnlyList<(int? number, string label, IReadOnlyDictionary<AudioSourceKind, float> peaks, bool systemAudio)>
        ExtraPeaks => extras.Select(x => (x.m.File.Number, x.m.Label, x.rec.SourcePeaks,
            x.m.Audio.All || x.m.Audio.IncludePids.Count > 0)).ToList();

    /// <summary>
    /// All recorders pause at one shared instant, so every file leaves out the same span.
    /// </summary>
    public void Pause()
    {
        long now = HostClock.Now();
        primary?.Pause(now);
        foreach ((TakeMember _, ITakeRecorder rec) in extras) rec.Pause(now);
        cameraFile?.Pause(now);
        activity?.MarkPause(true);
    }

    public void Resume()
    {
        long now = HostClock.Now();
        primary?.Resume(now);
        foreach ((TakeMember _, ITakeRecorder rec) in extras) rec.Resume(now);
        cameraFile?.Resume(now);
        activity?.MarkPause(false);
    }

    /// <summary>
    /// Stops capture, then lets every file writer catch up to the stop instant and delivers the files to the save
    /// folder. The delivery runs on a thread-pool thread. The result is the primary file's delivery (file one of
    /// a take).
    /// </summary>
    public async Task<StopDelivery.Result> StopAsync()
    {
        // Calling this before StartAsync, or after a start that threw before the primary recorder
        // existed, throws.
        ScreenFileRecorder s = primary ?? throw new InvalidOperationException("not recording");
        long stopQpc = HostClock.Now(); // shared by all files so durations match
        // The pictures stand still from the moment the recording stops: no frame after that instant.
        s.Pause(stopQpc);
        foreach ((TakeMember _, ITakeRecorder rec) in extras) rec.Pause(stopQpc);
        cameraFile?.Pause(stopQpc);
        // The activity log stops being read now, before the files are written.
        activity?.Close();

        // The statistics timer goes first so it stops logging during delivery.
        stats?.Dispose();
        // The delivery's own duration is measured from here.
        var sw = Stopwatch.StartNew();
        AppLog.Write($"stop at {RecordedSeconds:F2} s recorded");
        pump?.Dispose();
        s.StopCapture();
        foreach ((TakeMember _, ITakeRecorder rec) in extras) rec.StopCapture();
        var cam = cameraFile;
        cam?.Detach();
        // The background task works on a copy of the parts list.
        List<(TakeMember m, ITakeRecorder rec)> members = extras.ToList();
        TakePlan? t = take;
        return await Task.Run(async () =>
        {
            // Audio is stopped everywhere before any file is finished at stopQpc.
            s.StopAudio();
            foreach ((TakeMember _, ITakeRecorder rec) in members) rec.StopAudio();
            cam?.StopAudio();
            // Every file, the camera file with them, ends at the same stop instant.
            cam?.Stop(stopQpc);
            s.Stop(stopQpc);

            foreach ((TakeMember _, ITakeRecorder rec) in members) rec.Stop(stopQpc);
            // Without a take a single file goes to the save folder. A null FileNameForStamp keeps
            // the default name.
            if (t is null)
            {
                StopDelivery.Result r = s.Deliver(folders.SaveRoot,
                    FileNameForStamp?.Invoke(Path.GetFileName(s.Dir)), soundOnly, tracksSuffix);
                if (r.TracksPath is { } tp)
                    AppLog.Write("separate tracks: " + Path.GetFileName(tp));
                if (cam is not null)
                {
                    // Next to the main file: the camera file takes the main file's name and its suffix.
                    string? mainPath = r.DeliveredPath;
                    // If the main file is delivered as "Clip.mp4", the camera file is named "Clip
                    // (camera)". If main delivery failed, the session folder's name is used
                    // instead.
                    string cameraName = (mainPath is not null ? Path.GetFileNameWithoutExtension(mainPath) : Path.GetFileName(s.Dir))
                                        + " " + cameraSuffix;
                    CameraResult = cam.Deliver(folders.SaveRoot, cameraName);
                    AppLog.Write($"camera file: {CameraResult.DeliveredPath ?? CameraResult.Error} " +
                                 $"({CameraResult.Seconds:F2} s), {cam.FramesWritten} frames in");
                }
                AppLog.Write($"delivered {r.DeliveredPath ?? r.Error} ({r.Seconds:F2} s) in " +
                             $"{sw.Elapsed.TotalSeconds:F1} s");
                return r;
            }
            // Each part of a take is delivered on its own into the structure's folder; the camera file belongs
            // to the take as well.
            string root = Path.Combine(folders.SaveRoot, t.FileOne.Folder);
            // File one is added first, and WhenAll keeps the order of the tasks, so results[0] is
            // file one. Take files pass false where the single-file path passes soundOnly.
            var jobs = new List<Task<TakeFileResult>>
            {
                Task.Run(() => new TakeFileResult(t.FileOne.Number, "", s.Dir,
                    s.Deliver(root, t.FileOne.Name, false, tracksSuffix)))
            };
            // Each part is delivered in parallel into the same structure folder.
            foreach (var (m, rec) in members)
                jobs.Add(Task.Run(() => new TakeFileResult(m.File.Number, m.Label, rec.Dir,
                    rec.Deliver(root, m.File.Name, false, tracksSuffix))));
            if (cam is not null)
                jobs.Add(Task.Run(() =>
                {
                    // When the plan names no camera file, the camera file is named after the
                    // session folder plus the suffix.
                    var r = cam.Deliver(root, t.Camera?.Name ?? Path.GetFileName(s.Dir) + " " + cameraSuffix);
                    AppLog.Write($"camera file: {r.DeliveredPath ?? r.Error} ({r.Seconds:F2} s), " +
                                 $"{cam.FramesWritten} frames in");
                    // A null number marks the camera entry. CameraResult is found by that mark,
                    // and the log names it "camera".
                    return new TakeFileResult(null, cameraSuffix, cam.Dir, r);
                }));
            TakeFileResult[] results = await Task.WhenAll(jobs).ConfigureAwait(false);
            TakeResults = results;
            CameraResult = results.FirstOrDefault(r => r.Number is null)?.Result;
            foreach (TakeFileResult r in results)
            {
                string name = r.Number is { } n ? n.ToString() : "camera";
                AppLog.Write($"take file {name}: {r.Result.DeliveredPath ?? r.Result.Error} ({r.Result.Seconds:F2} s)" +
                             (r.Result.TracksPath != null ? ", separate tracks: " + Path.GetFileName(r.Result.TracksPath) : ""));
            }
            AppLog.Write($"take delivered in {sw.Elapsed.TotalSeconds:F1} s");
            return results[0].Result; // the file one
        }).ConfigureAwait(false);
    }

    /// <summary>Disposes the timers, the activity log, the recorders and the Direct3D context.</summary>
    public void Dispose()
    {
        // The timers are disposed first, so their callbacks stop calling into recorders. d3d goes
        // last because the recorders were built on it.
        stats?.Dispose();
        pump?.Dispose();
        activity?.Dispose();
        primary?.Dispose();
        foreach ((TakeMember _, ITakeRecorder rec) in extras) rec.Dispose();
        cameraFile?.Dispose();
        d3d?.Dispose();
    }
}
