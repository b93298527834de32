using System.Collections.Generic;
using Priderel.Core;
using Priderel.Windows.Audio;
using Priderel.Windows.Rescue;

namespace Priderel.Windows.Recording;

/// <summary>
/// Opens the plan's audio sources, gives each its own track in the session, and keeps per-source
/// levels for the meters. Sources are added under sourcesGate because the rest-of-apps callback can
/// wire one at any time.
/// </summary>
public sealed class AudioFeed : IDisposable
{
    readonly RecordingSession session;
    readonly AudioPlan plan;
    readonly List<WasapiSource> sources = new();
    readonly object sourcesGate = new();
    RestAudio? rest;
    volatile bool started;
    int nextId;

    /// <summary>
    /// How long, in milliseconds, a source's last peak still counts as current.
    /// </summary>
    const long RecentMs = 300;
    /// <summary>
    /// The last block's peak for one source, and when it arrived. At is read and written through
    /// Interlocked.
    /// </summary>
    sealed class Recent
    {
        public volatile float Peak;
        public long At;
        public volatile bool Zeros;
    }
    /// <summary>
    /// One array per source kind: a second source of the same kind reuses the first one's array, so
    /// the meter shows the loudest of them. The value only rises.
    /// </summary>
    readonly Dictionary<AudioSourceKind, float[]> peaks = new();
    /// <summary>
    /// One entry per wired source, appended under sourcesGate and never removed.
    /// </summary>
    readonly List<(AudioSourceKind Kind, Recent Recent)> recent = new();

    public AudioFeed(RecordingSession session, AudioPlan plan)
    {
        this.session = session;
        this.plan = plan;
    }

    public event Action<string>? Problem;

    public int Count { get { lock (sourcesGate) return sources.Count; } }

    /// <summary>What this recording takes audio from, for the dialog's note.</summary>
    public string Description { get; private set; } = "none";

    /// <summary>
    /// The peak level the recording has seen from each source kind, 0..1, for
    /// the test meters. Read from the same callback that writes the tracks.
    /// </summary>
    public IReadOnlyDictionary<AudioSourceKind, float> Peaks
    {
        get
        {
            var result = new Dictionary<AudioSourceKind, float>();
            lock (sourcesGate)
                foreach (var (kind, peak) in peaks)
                    result[kind] = Math.Max(result.GetValueOrDefault(kind), peak[0]);
            return result;
        }
    }

    /// <summary>
    /// Opens the plan's sources. One that fails is reported and recorded; the
    /// rest keep recording. If nothing at all opens, the recording is silent,
    /// and that too is said rather than left to be found out afterwards.
    /// </summary>
    public async Task OpenAsync(bool strict = false)
    {
        var made = new List<string>();

        // A source is wired before it is listed in the description. OutOfMemoryException always
        // propagates; in strict mode every fault does.
        async Task Try(Func<Task<WasapiSource>> open, string what)
        {
            try
            {
                var source = await open().ConfigureAwait(false);
                Wire(source, what);
                made.Add(what);
            }
            catch (Exception e) when (e is not OutOfMemoryException && !strict)
            {
                // A problem with one source is reported, not fatal: the others
                // still record. In strict mode the fault propagates instead.
                Problem?.Invoke($"{what}: {e.Message}");
                Priderel.Windows.Rescue.AppLog.Write($"audio source {what} not opened: {e.Message}");
            }
        }

        if (plan.Microphone)
            await Try(() => Task.FromResult(WasapiSource.Microphone(plan.MicDevice)), "mic").ConfigureAwait(false);

        if (plan.All)
        {
            // This branch is not wrapped by Try, so a fault from Scan propagates even when strict
            // is false.
            if (plan.RestExcept is { Count: > 0 } except)
            {
                // All the apps except a few: one source per attributable
                // stream, added as streams come and go; the named processes
                // are left out.
                rest = new RestAudio(except, (src, pid, name) =>
                {
                    // A stream that appears mid-recording gets its own track,
                    // and is started at once if the recording is running.
                    Wire(src, $"app-{pid}");
                    AppLog.Write($"rest of the apps: {name} ({pid}) added{(started ? " while recording" : "")}");
                    // Sources wired before Start are started by Start; one wired after it starts
                    // here.
                    if (started)
                        try { src.Start(); }
                        catch (Exception e) when (e is InvalidOperationException or
                            System.Runtime.InteropServices.COMException)
                        {
                            AppLog.Write($"rest of the apps: {name} did not start: {e.Message}");
                        }
                });
                var existing = await Task.Run(rest.Scan).ConfigureAwait(false);
                made.Add($"rest-of-apps except {string.Join(",", except)} ({existing} app(s) now, more as they play)");
            }
            else if (plan.ExcludePid != 0)
                // A loopback that leaves out the named process's own audio:
                // the global mix minus that app is the rest.
                await Try(() => WasapiSource.AppAudioAsync(
                    plan.ExcludePid, includeTree: false), $"loopback-except-{plan.ExcludePid}").ConfigureAwait(false);
            else
                await Try(() => Task.FromResult(WasapiSource.SystemAudio()), "loopback-all").ConfigureAwait(false);
        }

        // A pid listed twice gets one track.
        foreach (var pid in plan.IncludePids.Distinct())
        {
            // Each named process, with the processes it started, gets a source of its own.
            await Try(() => WasapiSource.AppAudioAsync(pid, includeTree: true), $"app-{pid}").ConfigureAwait(false);
        }

        // Gives the recording an app track even with no app chosen; its label stays "app-none".
        if (plan.SilentApps && plan.IncludePids.Count == 0)
        {
            await Try(() => Task.FromResult(WasapiSource.Silence(AudioSourceKind.AppAudio)), "app-none").ConfigureAwait(false);
        }

        Description = made.Count == 0 ? "none" : string.Join(" + ", made);
    }

    /// <summary>
    /// One open source: it gets a track of its own, and its samples go to the
    /// recording and to the level meter. The plan's microphone delay is set on
    /// the microphone's track.
    /// </summary>
    void Wire(WasapiSource s, string what)
    {
        int id;
        // Ids start at 1 and follow the order the sources are wired.
        lock (sourcesGate) { sources.Add(s); id = ++nextId; }
        session.AddAudioSource(id, StemLabel(what));
        if (what == "mic" && plan.MicDelaySeconds > 0)
            session.SetSourceDelay(id, plan.MicDelaySeconds);

        var peak = new[] { 0f };
        // Half of long.MinValue makes now - At huge but positive, so a source not heard yet is
        // never "recent". With long.MinValue the subtraction would wrap negative and count as
        // recent.
        var rc = new Recent { At = long.MinValue / 2 };
        lock (sourcesGate)
        {
            if (!peaks.TryAdd(s.Kind, peak)) peak = peaks[s.Kind];
            recent.Add((s.Kind, rc));
        }
        s.Data += (samples, host) =>
        {
            var p = peak[0];
            var m = 0f;
            // An empty block gives m = 0, which marks the source as Zeros.
            foreach (var v in samples) { var a = Math.Abs(v); if (a > m) m = a; }
            if (m > p) peak[0] = m;
            // The time stamp is a long: written and read atomically.
            rc.Peak = m;
            rc.Zeros = m == 0;
            // Written last, after Peak and Zeros, with a full fence.
            System.Threading.Interlocked.Exchange(ref rc.At, Environment.TickCount64);
            session.DeliverAudio(id, samples, host);
        };
        s.Failed += (e) => Problem?.Invoke($"{s.Kind}: {e.Message}");
    }

    /// <summary>
    /// Track names by role, for every source the recording opens: the
    /// microphone is "mic", the global loopback is "system", and anything
    /// scoped to an application is "app-N" under the process the editor lists.
    /// </summary>
    public static string StemLabel(string what) =>
        what == "mic" ? "mic"
        : what.StartsWith("app-", StringComparison.Ordinal) ? what : "system";

    /// <summary>
    /// Starts every source, then watches for application streams that appear
    /// while recording.
    /// </summary>
    public void Start()
    {
        WasapiSource[] all;
        // Set under the same gate as the snapshot, so a source wired after this point sees started
        // and starts itself.
        lock (sourcesGate) { started = true; all = sources.ToArray(); }
        foreach (var s in all) s.Start();
        rest?.Watch();
    }

    /// <summary>
    /// The recent peak levels: the first from the microphone-kind sources, the second
    /// from every other source heard within the last RecentMs. A loopback sends nothing
    /// while nothing plays; a microphone always sends, so one that stops keeps its last
    /// level, and the level that no longer changes is what tells a stalled feed.
    /// </summary>
    public (float Mic, float System) Levels()
    {
        long now = Environment.TickCount64;
        float mic = 0, system = 0;
        (AudioSourceKind kind, Recent r)[] sample;
        // Under the same gate Wire appends under.
        lock (sourcesGate) sample = recent.ToArray();
        foreach (var (kind, r) in sample)
        {
            // For example, At = 1000 and now = 1350 is 350 ms, more than 300 ms, so the source is
            // skipped unless it is a microphone.
            if (kind != AudioSourceKind.Microphone && now - System.Threading.Interlocked.Read(ref r.At) > RecentMs) continue;
            if (kind == AudioSourceKind.Microphone) mic = Math.Max(mic, r.Peak);
            else system = Math.Max(system, r.Peak);
        }
        return (mic, system);
    }

    /// <summary>The microphone's verdict NOW, for the Setup listing.</summary>
    public MicSignal MicSignal()
    {
        long now = Environment.TickCount64;
        (AudioSourceKind kind, Recent r)[] sample;
        lock (sourcesGate) sample = recent.ToArray();
        foreach (var (kind, r) in sample)
        {
            if (kind != AudioSourceKind.Microphone) continue;
            // The first microphone entry decides, with a 500 ms window instead of RecentMs. For
            // example, 600 ms since the last block gives NonZero with a level that stays put,
            // which the microphone watch reads as a feed that stopped.
            if (now - System.Threading.Interlocked.Read(ref r.At) > 500) return Priderel.Core.MicSignal.NonZero;
            return r.Zeros ? Priderel.Core.MicSignal.DigitalSilence : Priderel.Core.MicSignal.NonZero;
        }
        // No microphone source was wired.
        return Priderel.Core.MicSignal.Analog;
    }

    public void Stop()
    {
        rest?.Stop();
        WasapiSource[] all;
        lock (sourcesGate) all = sources.ToArray();
        foreach (var s in all) s.Stop();
    }

    /// <summary>
    /// Releases the rest-of-apps watcher and every source.
    /// </summary>
    public void Dispose()
    {
        rest?.Dispose();
        WasapiSource[] all;
        // Cleared under the gate, so Count reads 0 from here on.
        lock (sourcesGate) { all = sources.ToArray(); sources.Clear(); }
        if (all.Length == 0) return;
        // Bounded: a device that stopped answering is abandoned after three
        // seconds rather than blocking the caller.
        var disposeTask = Task.Run(() => { foreach (var s in all) s.Dispose(); });
        // The result of Wait is ignored. Sources still disposing after three seconds finish on the
        // pool thread.
        disposeTask.Wait(3000);
    }
}
