using System.IO;
using System.Threading.Tasks;
using Priderel.Core;
using Priderel.Windows.Audio;
using Priderel.Windows.Capture;
using Priderel.Windows.Encoding;
using Priderel.Windows.Rescue;

namespace Priderel.Windows.Recording;

/// <summary>
/// One camera, written to a FILE: its own session, its own parts, closed when
/// the take stops.
/// </summary>
public sealed class CameraFileRecorder : IDisposable
{
    readonly RecordingSession session;
    readonly SessionLease lease;
    readonly Priderel.Windows.Capture.CameraCapture camera;

    /// <summary>The chosen microphone APPENDED to a camera-only recording:
    /// its own track in the same session, so the camera's writer does the
    /// encoding and there is one file with both.</summary>
    readonly AudioFeed? mic;

    /// <summary>One mutex section does every state change: frames arrive on
    /// the camera's thread while START comes from the recording's.</summary>
    readonly object gate = new();

    /// <summary>Pre-start frames, replaced rather than queued unboundedly.</summary>
    Priderel.Windows.Capture.TextureFrame? pending;

    bool started, stopped;

    public CameraFileRecorder(
        string screenSessionDir, string suffix,
        Priderel.Windows.Capture.CameraCapture camera,
        Priderel.Windows.Capture.D3DContext d3d,
        bool withMic = false, string? micDevice = null)
    {
        this.camera = camera;
        string dir = DirectoryFor(screenSessionDir, suffix);
        Directory.CreateDirectory(dir);
        lease = SessionLease.Acquire(dir) ?? throw new IOException("the session folder is held by another recorder: " + dir);
        // For example, a camera reporting 0 fps records at 5, and one reporting 120 fps records at
        // 60.
        int width = camera.Width, height = camera.Height, fps = Math.Clamp(camera.Fps, 5, 60);
        // 0.1 bit per pixel per frame, at least 1 Mbit/s. At 1280x720 and 30 fps that is
        // 2,764,800, so 2764 kbit/s. At 640x480 and 15 fps it is 460,800, raised to 1,000,000. The
        // long cast keeps width x height x fps from wrapping.
        int bitrate = Math.Max(1_000_000, (int)(width * (long)height * fps * 0.1));
        var factory = new MfPartWriterFactory(
            new EncoderSettings(width, height, fps, bitrate, 160_000, withMic), d3d);
        session = withMic
            ? new RecordingSession(dir, factory, 48000, 2)
            : new RecordingSession(dir, factory, 48000, 2);
        // A stall in this camera file's writer pipeline is reported to the
        // session like any other backlog.
        session.SetBacklogProbe(factory.Backlogged);
        session.Note($"camera file: {width}x{height} @ {fps} fps, {bitrate / 1000} kbit/s; origin = the screen session's origin");
        session.SetConstantFrameRate(fps);
        session.Prepare();
        if (withMic)
        {
            mic = new AudioFeed(session, new AudioPlan(
                true, false, Array.Empty<uint>(), 0, micDevice));
            mic.Problem += text =>
            {
                // Only the first problem is kept for MicProblem; every one goes to the session
                // notes.
                MicProblem ??= text;
                session.Note("camera file microphone: " + text);
            };
        }
        // Attached under d3d: this recorder writes its own copies and never
        // hands the source's textures out.
        camera.Device = d3d;
        // Subscribed now, so frames that arrive before Start are held rather than lost.
        camera.Frame += OnFrame;
    }

    public string Dir => session.Dir;
    public long FramesWritten { get; private set; }

    /// <summary>
    /// Whether the microphone chosen with the camera records its own track in
    /// the same session (false when the camera records alone).
    /// </summary>
    public bool WithMic => mic != null;
    public string? MicProblem { get; private set; }

    /// <summary>Sustained microphone peaks by kind (single key: the mic),
    /// for the recorder window's meter.</summary>
    public IReadOnlyDictionary<Priderel.Windows.Audio.AudioSourceKind, float> MicPeaks =>
        mic?.Peaks ?? new Dictionary<Priderel.Windows.Audio.AudioSourceKind, float>();

    /// <summary>
    /// Opens the microphone AFTER the camera's own start. Not strict: a
    /// microphone that will not open is reported in MicProblem and the camera
    /// records alone. No-op camera-only.
    /// </summary>
    public async Task OpenMicAsync()
    {
        if (mic == null) return;
        await mic.OpenAsync(strict: false).ConfigureAwait(false);
        // Covers the case where nothing opened and no problem was reported.
        if (mic.Count == 0 && MicProblem == null) MicProblem = "no microphone opened";
        session.Note("camera file microphone: " + mic.Description);
    }


    /// <summary>
    /// The camera file's folder: beside the screen session's, named after it
    /// with the suffix appended.
    /// </summary>
    public static string DirectoryFor(string screenSessionDir, string suffix) =>
        Path.Combine(Path.GetDirectoryName(screenSessionDir)!, Path.GetFileName(screenSessionDir) + " " + suffix);

    void OnFrame(Priderel.Windows.Capture.TextureFrame frame, long host)
    {
        // Settlement and frames serialize: a frame whose turn comes after
        // Stop is disposed (its texture must not outlive the session), and
        // one arriving before start is HELD, not dropped: a dropped frame is
        // silently missing video with no recorded reason.
        lock (gate)
        {
            if (stopped) { frame.Dispose(); return; }
            // Only the latest pre-start frame is kept; an older held one is disposed.
            if (!started) { pending?.Dispose(); pending = frame; return; }
            // Holding the lock for the writer's acceptance is the
            // serialization the gate exists for.
            session.DeliverVideo(frame, host);
            FramesWritten++;
        }
    }

    /// <summary>Starts numbering frames at the recording's origin.</summary>
    public void Start(long origin)
    {
        lock (gate)
        {
            // The session starts before the microphone, so its first samples reach a started
            // session.
            session.Start(origin);
            // The microphone writes the SAME session: its frames align to
            // the same origin the camera's do.
            mic?.Start();
            started = true;
            // The held frame goes out FIRST, at the origin.
            var first = pending;
            if (first != null)
            {
                pending = null;
                // Stamped at the origin, not at its arrival time.
                session.DeliverVideo(first, origin);
                FramesWritten++;
            }
        }
    }

    public void Pause(long t) => session.Pause(t);
    public void Resume(long t) => session.Resume(t);

    /// <summary>
    /// Stops taking frames from the camera and releases the held frame; any
    /// frame arriving afterwards is disposed. The session is not finalized.
    /// </summary>

    public void Detach()
    {
        // Unsubscribed before the lock. A frame already in flight still finds stopped set and is
        // disposed.
        camera.Frame -= OnFrame;
        lock (gate)
        {
            stopped = true;
            pending?.Dispose();
            pending = null;
        }
        camera.Device = null;
    }

    /// <summary>
    /// Stops the microphone (no-op camera-only).
    /// </summary>
    public void StopAudio()
    {
        mic?.Stop();
    }

    /// <summary>Detaches from the camera, ends the session at the cut and releases the folder lease.</summary>
    public void Stop(long cut)
    {
        Detach();
        // After Detach, so no frame is delivered past the cut.
        session.Stop(cut, false);
        lease.Dispose();
    }

    /// <summary>
    /// Joins the parts into the save folder after the writer drained, with
    /// the session folder marked busy for the whole assembly.
    /// </summary>
    public StopDelivery.Result Deliver(string saveRoot, string fileName)
    {
        if (FramesWritten == 0)
        {
            // A picture that never arrived is not a recording: do not leave an
            // empty folder in the save location. The reason travels back in an
            // error string rather than by throwing, so read-only media can never
            // turn this shutdown path into an unhandled exception.
            try { Directory.Delete(Dir, recursive: true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return new StopDelivery.Result(null, 0, "the camera delivered no picture");
        }
        // The camera's chosen microphone is its own track in the same
        // session; the assembler joins it like any other stream.
        using var busy = SessionBusy.Scope(Dir);
        return new StopDelivery(new MfPartProbe(), new MfSessionAssembler()).Deliver(
            Dir, saveRoot, fileName,
            exporter: null, encoder: null, "(separate tracks)");
    }


    public void Dispose()
    {
        // The microphone is released first, before the camera is unsubscribed.
        mic?.Dispose();
        camera.Frame -= OnFrame;
        lock (gate)
        {
            pending?.Dispose();
            pending = null;
        }
        // The camera's device is the source's to dispose; only the lease is
        // this object's.
        lease.Dispose();
    }
}
