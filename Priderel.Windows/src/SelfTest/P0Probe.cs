/*
 * Runs checks that need real audio and video hardware, and logs their results. For audio, it
 * starts copies of the same executable as tone-playing child processes. It captures their sound
 * per process and through the default endpoint loopback, then measures single frequencies in the
 * captured streams. For video, it writes HEVC MP4 files through the Media Foundation sink writer
 * and decodes them back. Run sends each selected phase through Guard, so an exception is logged
 * and counted while later phases still run. The static stsd field carries a sample description
 * from the setup steps into later WriteHevc calls, which must therefore come after it is set.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Priderel.Core;
using Priderel.Windows.Encoding;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Priderel.Windows.Audio;
using Priderel.Windows.Native;
using Vortice.MediaFoundation;

namespace Priderel.Windows.SelfTest;

// Checks on real machines for what a build cannot prove: recording an app that is muted or
// turned down (#21), the rest file built from per-app captures (#20), and HEVC encoding and
// decoding through the installed MFTs (#69, #69b). Endpoint volume and mute are restored
// afterwards.
//
//   Wholetake.SelfTest --probe-p0 [out]                 run all, log to out\p0.log
//   Wholetake.SelfTest --probe-p0 [out] 21              only phase 21
//   Wholetake.SelfTest --probe-p0 [out] setvol:<0..1>   set the default output volume
//   Wholetake.SelfTest --probe-tone <hz> <secs> [window]  play a sine tone
public static class P0Probe
{
    /// <summary>
    /// Sample rate for the generated tones, the analysis, the WAV files and the mapping from host
    /// time to frame index; changing it moves all of them together.
    /// </summary>
    private const int Rate = 48000;
    /// <summary>
    /// Sample description box set by HevcFragmented or HevcChild; null until one of them sets it,
    /// and read by WriteHevc only for labels that ask for it.
    /// </summary>
    private static byte[]? stsd;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint owner, string text, string caption, uint type);

    public static bool Is(IReadOnlyList<string> args) => args.Count > 0 && args[0] == "--probe-p0";
    public static bool IsTone(IReadOnlyList<string> args) => args.Count > 0 && args[0] == "--probe-tone";

    public static int Tone(IReadOnlyList<string> args)
    {
        // The arguments are hz then seconds, parsed with the invariant culture so "0.5" reads the
        // same on every locale; a missing argument throws.
        var hz = double.Parse(args[1], CultureInfo.InvariantCulture);
        var secs = double.Parse(args[2], CultureInfo.InvariantCulture);
        // The optional message box runs on a background thread, so it does not keep the process
        // alive once the tone ends.
        if (args.Count > 3 && args[3] == "window")
            new Thread(() => MessageBoxW(0, "Test tone", FormattableString.Invariant($"Tone {hz} Hz"), 0))
            { IsBackground = true }.Start();
        // Stereo sine at 48 kHz with gain 0.1. If it is captured at its original level, the mono
        // average keeps 0.1 and Db reads it as about -20 dBFS.
        var gen = new SignalGenerator(Rate, 2) { Type = SignalGeneratorType.Sin, Frequency = hz, Gain = 0.1 };
        // Shared-mode output with 50 ms latency gives this process an ordinary audio session on
        // the default device, which the parent finds by process ID.
        using var o = new WasapiOut(AudioClientShareMode.Shared, 50);
        o.Init(gen.ToWaveProvider());
        o.Play();
        // Playback runs on the output's own thread; this thread only waits out the duration.
        Thread.Sleep(TimeSpan.FromSeconds(secs));
        o.Stop();
        return 0;
    }

    public static int Run(IReadOnlyList<string> args)
    {
        // Without an output folder argument, results go to a fixed folder under the temp
        // directory.
        var outDir = args.Count > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "wholetake-probe-p0");
        Directory.CreateDirectory(outDir);
        using var log = new SelfTestLog(Path.Combine(outDir, "p0.log"));
        log.Line($"process {RuntimeInformation.ProcessArchitecture}, OS {RuntimeInformation.OSArchitecture} {Environment.OSVersion.VersionString}");
        // The third argument selects one phase. With none, "all" runs phases 21, 20 and 69; 69b
        // and 69child run only when named.
        var only = args.Count > 2 ? args[2] : "all";
        // "setvol:0.25" sets the default render endpoint's scalar volume to 0.25 and logs it;
        // only[7..] skips the seven characters of "setvol:".
        if (only.StartsWith("setvol:", StringComparison.Ordinal))
        {
            using var set = new MMDeviceEnumerator();
            set.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
               .AudioEndpointVolume!.MasterVolumeLevelScalar = float.Parse(only[7..], CultureInfo.InvariantCulture);
            Endpoint(log, "after setvol");
            return 0;
        }

        // Counts phases whose Guard caught an exception; the exit code is 1 if any did.
        var failed = 0;
        Endpoint(log, "start");
        if (only is "all" or "21") failed += Guard(log, "#21", () => Unheard(outDir, log));
        if (only is "all" or "20") { Endpoint(log, "before #20"); failed += Guard(log, "#20", () => RestFile(outDir, log)); }
        if (only is "all" or "69") failed += Guard(log, "#69", () => Hevc(outDir, log));
        if (only == "69b") failed += Guard(log, "#69b", () => HevcFragmented(outDir, log));
        // 69child is the mode the 69b phase starts in a separate process. args[3] is the file to
        // write, and this mode returns without the end-of-run endpoint line or DONE.
        if (only == "69child") { HevcChild(args[3], log); return 0; }
        Endpoint(log, "end");
        log.Line("DONE");
        return failed == 0 ? 0 : 1;
    }

    private static int Guard(SelfTestLog log, string name, Action a)
    {
        // Turns any exception into a logged line and a count of 1, so one failing phase does not
        // stop the rest.
        try { a(); return 0; }
        catch (Exception e) { log.Line($"{name} FAILED: {e}"); return 1; }
    }

    private static Process StartTone(double hz, double seconds)
    {
        // Starting the same executable gives each tone its own process ID and audio session, which
        // per-process capture and FindSession rely on.
        var exe = Environment.ProcessPath!;
        return Process.Start(new ProcessStartInfo(exe, FormattableString.Invariant($"--probe-tone {hz} {seconds}"))
        { UseShellExecute = false })!;
    }

    // Magnitude of one frequency over [a, b) seconds; NaN when the range holds no audio.
    private static double Db(float[] x, double hz, double a, double b)
    {
        // Converts seconds to sample indices. For a = 0.5 and b = 2.5 the range is samples 24000
        // to 120000, so n = 96000; the end is clipped to the array length.
        var from = (int)(a * Rate);
        var to = Math.Min(x.Length, (int)(b * Rate));
        var n = to - from;
        // An empty or reversed range, such as a window starting past the end of the recording,
        // yields NaN, which F prints as "n/a".
        if (n <= 0) return double.NaN;
        // Goertzel recurrence: s = x + 2cos(w)·s1 − s2 filters the range at one frequency w in
        // radians per sample. For example, 440 Hz gives w = 2π·440/48000 ≈ 0.0576.
        var w = 2 * Math.PI * hz / Rate;
        var coeff = 2 * Math.Cos(w);
        var prev = 0.0;
        var prev2 = 0.0;
        for (var i = from; i < to; i++)
        {
            var s = x[i] + coeff * prev - prev2;
            prev2 = prev;
            prev = s;
        }
        // Squared magnitude of that frequency bin, taken from the last two recurrence states.
        var power = prev * prev + prev2 * prev2 - coeff * prev * prev2;
        // 2·sqrt(power)/n turns the bin magnitude into the sine's amplitude, so a full-scale sine
        // reads about 0 dB and amplitude 0.1 about -20 dB. The 1e-9 floor caps silence at -180 dB
        // instead of minus infinity.
        return 20 * Math.Log10(Math.Max(2 * Math.Sqrt(Math.Max(power, 0)) / n, 1e-9));
    }

    private static string F(double d) => double.IsNaN(d) ? "n/a" : d.ToString("F1", CultureInfo.InvariantCulture);

    private static void Wav(string path, float[] mono)
    {
        // Writes mono 32-bit float WAV at Rate so each captured stream can be checked by ear.
        using var w = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(Rate, 1));
        w.WriteSamples(mono, 0, mono.Length);
    }

    // An application's active session on a given endpoint, polled until it appears or the
    // wait runs out.
    private static AudioSessionControl? FindSession(MMDevice dev, int pid, int waitMs = 3000)
    {
        // Sessions are re-read on every pass because a new process's session can appear after the
        // list was taken. Polling runs every 50 ms and returns null after waitMs, 3 s by default.
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < waitMs)
        {
            var mgr = dev.AudioSessionManager;
            mgr.RefreshSessions();
            var sessions = mgr.Sessions;
            for (var i = 0; i < sessions.Count; i++)
            {
                var s = sessions[i];
                // Only an active session matches, so an inactive session of the same process is
                // passed over.
                if ((int)s.GetProcessID == pid && s.State == AudioSessionState.AudioSessionStateActive) return s;
            }
            Thread.Sleep(50);
        }
        return null;
    }

    private static void Endpoint(SelfTestLog log, string when)
    {
        try
        {
            // Reads the current default endpoint each time. A failure is logged instead of thrown,
            // so the logging cannot fail a phase.
            using var enumerator = new MMDeviceEnumerator();
            var dev = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            log.Line(FormattableString.Invariant($"endpoint at {when}: volume {dev.AudioEndpointVolume!.MasterVolumeLevelScalar:F3}, mute {dev.AudioEndpointVolume.Mute}"));
        }
        catch (Exception e) { log.Line($"endpoint at {when}: not readable " + e.Message); }
    }

    private static void ListEndpoints(SelfTestLog log)
    {
        using var enumerator = new MMDeviceEnumerator();
        foreach (var dev in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            log.Line("render endpoint: " + dev.FriendlyName);
        foreach (var dev in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            log.Line("capture endpoint: " + dev.FriendlyName);
    }

    // #21: after ISimpleAudioVolume.SetMute / SetVolume(0) on the session, does the
    // managed process-loopback INCLUDE capture see A's unheard tone, while the default
    // render loopback (speakers) does not.
    private static void Unheard(string outDir, SelfTestLog log)
    {
        log.Line("#21 record unheard — app A = 440 Hz child; file = process loopback INCLUDE A; speakers = default endpoint loopback");
        ListEndpoints(log);
        using var enumerator = new MMDeviceEnumerator();
        var dev = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        Process? child = null;
        try
        {
            // The 16 s tone outlasts the five measured phases of about 2.6 s each (about 13 s), so
            // A plays through every phase.
            child = StartTone(440, 16);
            // Without A's session the mute and volume phases have nothing to act on, so the phase
            // fails here through Guard.
            var session = FindSession(dev, child.Id) ?? throw new InvalidOperationException("A's audio session not found");
            log.Line(FormattableString.Invariant($"A pid {child.Id}: session found"));

            // includeTree: true captures A's process and its child processes, and
            // GetAwaiter().GetResult() waits for the asynchronous activation on this thread. The
            // speakers capture is the whole default endpoint loopback, kept for comparison.
            using var file = new Capture("file-inclA", WasapiSource.AppAudioAsync((uint)child.Id, includeTree: true).GetAwaiter().GetResult());
            using var speakers = new Capture("speakers-loopback", WasapiSource.SystemAudio());
            // t0 is taken before either source starts, so every packet's host time is later than
            // it.
            var t0 = HostClock.Now();
            file.Source.Start();
            speakers.Source.Start();
            var marks = new List<(string Phase, double From, double To)>();
            // Each phase applies its setting and waits 300 ms to settle. It then records a 2 s
            // window, undoes the setting and waits 300 ms more, so no measured window contains a
            // transition.
            void Mark(string name, Action set, Action reset)
            {
                set();
                Thread.Sleep(300);
                var from = Units.Seconds(HostClock.Now() - t0);
                Thread.Sleep(2000);
                var to = Units.Seconds(HostClock.Now() - t0);
                marks.Add((name, from, to));
                reset();
                Thread.Sleep(300);
            }
            Mark("normal", () => { }, () => { });
            Mark("session mute (ISimpleAudioVolume.SetMute)", () => session.SimpleAudioVolume!.Mute = true, () => session.SimpleAudioVolume!.Mute = false);
            Mark("session volume 0", () => session.SimpleAudioVolume!.Volume = 0, () => session.SimpleAudioVolume!.Volume = 1);
            // The endpoint mute state is saved first, so the reset puts back what was set before
            // rather than forcing unmute.
            var epMute = dev.AudioEndpointVolume!.Mute;
            Mark("speaker endpoint mute (IAudioEndpointVolume)", () => dev.AudioEndpointVolume!.Mute = true, () => dev.AudioEndpointVolume!.Mute = epMute);
            // Volume is saved both in dB and as a scalar. The reset writes the dB level back; the
            // scalar is kept for the log line comparing before and after.
            var volDb = dev.AudioEndpointVolume!.MasterVolumeLevel;
            var scalar = dev.AudioEndpointVolume!.MasterVolumeLevelScalar;
            Mark("speaker endpoint volume 0", () => dev.AudioEndpointVolume!.MasterVolumeLevelScalar = 0, () => dev.AudioEndpointVolume!.MasterVolumeLevel = volDb);
            log.Line(FormattableString.Invariant($"endpoint volume before {scalar:F3} ({volDb:F2} dB), restored {dev.AudioEndpointVolume.MasterVolumeLevelScalar:F3}")); // #21 restoration
            var end = Units.Seconds(HostClock.Now() - t0);
            file.Source.Stop();
            speakers.Source.Stop();

            // For example, end = 13.2 s gives buffers of 633,600 samples.
            var len = (int)(end * Rate);
            var fileMono = file.Mono(t0, len);
            var spkMono = speakers.Mono(t0, len);
            Wav(Path.Combine(outDir, "21-file-inclA.wav"), fileMono);
            Wav(Path.Combine(outDir, "21-speakers-loopback.wav"), spkMono);
            log.Line($"frames: file {file.Frames}, speakers {speakers.Frames} over {end:F2} s");
            log.Line("phase | file 440 Hz dBFS | speakers 440 Hz dBFS");
            // One RESULT21 row per phase compares 440 Hz in the per-process capture with the
            // endpoint loopback over the same window.
            foreach (var (name, from, to) in marks)
                log.Line(FormattableString.Invariant($"RESULT21 {name} | {F(Db(fileMono, 440, from, to))} | {F(Db(spkMono, 440, from, to))}"));
        }
        finally { if (child != null && !child.HasExited) child.Kill(); }
    }

    /// <summary>
    /// Collects a WasapiSource's packets with their host times and later lays them on a mono
    /// timeline. The Data handler runs on the source's thread, so the list and Frames are updated
    /// under the lock.
    /// </summary>
    private sealed class Capture : IDisposable
    {
        public readonly string Name;
        public readonly WasapiSource Source;
        /// <summary>
        /// Stereo frames received, two samples each, summed over all packets.
        /// </summary>
        public long Frames;
        private readonly List<(long Host, float[] S)> packets = new(); // guarded by lock
        public Capture(string name, WasapiSource src)
        {
            Name = name;
            Source = src;
            src.Data += (s, host) =>
            {
                lock (packets) { packets.Add((host, s)); Frames += s.Length / 2; }
            };
        }
        public float[] Mono(long t0, int length)
        {
            var buffer = new float[length];
            lock (packets)
                foreach (var (host, s) in packets)
                {
                    // First frame index of the packet: host ticks since t0 times Rate over
                    // Units.PerSecond. A packet stamped half a second after t0 starts at frame
                    // 24000.
                    var at = (host - t0) * Rate / Units.PerSecond;
                    // Samples are read as interleaved stereo, and each frame averages left and
                    // right into one mono value.
                    for (var f = 0; f < s.Length / 2; f++)
                    {
                        var i = at + f;
                        // Frames before t0 or past length are dropped. Frames no packet covers
                        // stay zero, and where packets overlap the later one in the list wins.
                        if (i < 0 || i >= length) continue;
                        buffer[i] = (s[2 * f] + s[2 * f + 1]) * 0.5f;
                    }
                }
            return buffer;
        }
        public void Dispose() => Source.Dispose();
    }

    // #20: the rest file — every other app captured by process loopback INCLUDE and summed,
    // a late starter picked up as its session appears; A excluded only for comparison.
    private static void RestFile(string outDir, SelfTestLog log)
    {
        log.Line("#20 rest file — A 440 Hz claimed by another file; B 1000, C 1500 from the start; D 2200 starts 3 s in");
        using var enumerator = new MMDeviceEnumerator();
        var dev = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var children = new List<Process>();
        try
        {
            // A, B and C each play 10 s, which matches the 3 s wait, at most 4 s of searching for
            // D and the 3 s tail.
            var a = StartTone(440, 10);
            var b = StartTone(1000, 10);
            var c = StartTone(1500, 10);
            children.AddRange(new[] { a, b, c });
            // A missing session is only logged here; the captures below are still attempted.
            foreach (var ch in children)
                if (FindSession(dev, ch.Id) == null) log.Line(FormattableString.Invariant($"pid {ch.Id}: no session seen"));

            // Survey the active sessions and try an INCLUDE activation on the system-sounds session.
            var surveyMgr = dev.AudioSessionManager;
            surveyMgr.RefreshSessions();
            for (var i = 0; i < surveyMgr.Sessions.Count; i++)
            {
                var s = surveyMgr.Sessions[i];
                log.Line(FormattableString.Invariant($"session pid {s.GetProcessID} state {s.State} systemSounds {s.IsSystemSoundsSession}"));
                if (s.IsSystemSoundsSession)
                    try
                    {
                        // The capture is disposed at once: only whether activation succeeds is
                        // recorded, with the HRESULT when it fails.
                        using var sysCap = WasapiSource.AppAudioAsync(s.GetProcessID, includeTree: true).GetAwaiter().GetResult();
                        log.Line(FormattableString.Invariant($"RESULT20 system-sounds session (pid {s.GetProcessID}) INCLUDE activation: OK"));
                    }
                    catch (Exception ex)
                    {
                        log.Line(FormattableString.Invariant($"RESULT20 system-sounds session (pid {s.GetProcessID}) INCLUDE activation: FAILED 0x{ex.HResult:X8} {ex.Message}"));
                    }
            }

            // B and C are captured by INCLUDE as parts of the rest file, and A by EXCLUDE only for
            // comparison. The speakers loopback is the reference for what was audible.
            var captures = new List<Capture>
            {
                new("rest-inclB", WasapiSource.AppAudioAsync((uint)b.Id, includeTree: true).GetAwaiter().GetResult()),
                new("rest-inclC", WasapiSource.AppAudioAsync((uint)c.Id, includeTree: true).GetAwaiter().GetResult()),
                new("today-exclA", WasapiSource.AppAudioAsync((uint)a.Id, includeTree: false).GetAwaiter().GetResult()),
                new("speakers-loopback", WasapiSource.SystemAudio()),
            };
            var t0 = HostClock.Now();
            foreach (var cap in captures) cap.Source.Start();

            // Holds every PID that must not count as a late starter. It starts with the children
            // and this process, and gains every session present after the 3 s wait, so the next
            // new PID should be D's.
            var known = new HashSet<int>(children.Select(p => p.Id)) { Environment.ProcessId };
            double? notifiedAt = null;
            using var wake = new AutoResetEvent(false);
            // The handler only records the first notification time and wakes the polling loop; the
            // capture itself starts in the loop below, on this thread.
            void Notification(object? ctx, AudioSessionControl ctrl) { notifiedAt ??= Since(); wake.Set(); }
            double Since() => Units.Seconds(HostClock.Now() - t0);
            var mgr = dev.AudioSessionManager;
            mgr.OnSessionCreated += Notification;
            // Three seconds of A, B and C alone before D starts.
            Thread.Sleep(3000);
            mgr.RefreshSessions();
            for (var i = 0; i < mgr.Sessions.Count; i++) known.Add((int)mgr.Sessions[i].GetProcessID);
            var d = StartTone(2200, 5);
            children.Add(d);
            var dStart = Since();

            double? seen = null;
            double? capturing = null;
            Capture? dCap = null;
            var deadline = Stopwatch.StartNew();
            // Polls for up to 4 s and captures the first session with a new non-zero PID as
            // another rest stream, whichever process it belongs to.
            while (deadline.ElapsedMilliseconds < 4000 && dCap == null)
            {
                mgr.RefreshSessions();
                for (var i = 0; i < mgr.Sessions.Count; i++)
                {
                    var pid = (int)mgr.Sessions[i].GetProcessID;
                    if (pid == 0 || known.Contains(pid)) continue;
                    known.Add(pid);
                    seen = Since();
                    dCap = new Capture($"rest-incl-new-pid{pid}", WasapiSource.AppAudioAsync((uint)pid, includeTree: true).GetAwaiter().GetResult());
                    dCap.Source.Start();
                    captures.Add(dCap);
                    capturing = Since();
                    break;
                }
                // Waits 50 ms or until the session-created notification fires, whichever comes
                // first.
                if (dCap == null) wake.WaitOne(50);
            }
            // Three more seconds of audio after the late capture starts, or after the search times
            // out.
            Thread.Sleep(3000);
            var end = Since();
            foreach (var cap in captures) cap.Source.Stop();

            var len = (int)(end * Rate);
            // Every capture is rendered once onto the same t0 timeline and length, so streams can
            // be summed and compared sample by sample.
            var rendered = captures.ToDictionary(cap => cap.Name, cap => cap.Mono(t0, len));
            var sum = new float[len];
            // The rest sum adds only captures named "rest-": B, C and any late capture, leaving
            // out A's exclude capture and the speakers.
            foreach (var cap in captures.Where(x => x.Name.StartsWith("rest-", StringComparison.Ordinal)))
                for (var i = 0; i < len; i++) sum[i] += rendered[cap.Name][i];
            foreach (var (id, x) in rendered) Wav(Path.Combine(outDir, "20-" + id + ".wav"), x);
            Wav(Path.Combine(outDir, "20-rest-sum.wav"), sum);

            log.Line("D session-created notification at " + (notifiedAt is { } n ? n.ToString("F3", CultureInfo.InvariantCulture) : "never") + " s");
            log.Line($"D started at {dStart:F3} s, session seen at {seen?.ToString("F3", CultureInfo.InvariantCulture) ?? "never"} s, capturing at {capturing?.ToString("F3", CultureInfo.InvariantCulture) ?? "never"} s");
            foreach (var cap in captures) log.Line($"frames {cap.Name}: {cap.Frames} over {end:F2} s");
            log.Line("stream | 440 (A, claimed) | 1000 (B) | 1500 (C) | 2200 (D, late) — dBFS over 0.5–2.5 s and (D) its own window");
            // D's window starts 0.3 s after its capture began and lasts at most 2 s, clipped to
            // end. If nothing was captured, dFrom = end + 0.3, so Db returns NaN and the row shows
            // "n/a".
            var dFrom = (capturing ?? end) + 0.3;
            // rest-sum is appended, so the summed stream gets its own row beside each capture.
            foreach (var (id, x) in rendered.Append(new("rest-sum", sum)))
                log.Line(FormattableString.Invariant($"RESULT20 {id} | {F(Db(x, 440, 0.5, 2.5))} | {F(Db(x, 1000, 0.5, 2.5))} | {F(Db(x, 1500, 0.5, 2.5))} | {F(Db(x, 2200, dFrom, Math.Min(end, dFrom + 2)))}"));

            // D onset: the first 10 ms step from 0.2 s before D's start where 2200 Hz rises above -40 dBFS.
            double Onset(float[] x)
            {
                // Steps through 10 ms windows of 480 samples, starting 0.2 s before D was started.
                // The first window above -40 dBFS at 2200 Hz is the onset in seconds; NaN if there
                // is none.
                for (var at = dStart - 0.2; at < end - 0.01; at += 0.01)
                    if (Db(x, 2200, at, at + 0.01) > -40) return at;
                return double.NaN;
            }
            // Multiplying by 1000 gives milliseconds; NaN stays NaN and prints as "n/a".
            var dOnset = Onset(rendered["speakers-loopback"]) * 1000;
            var sumOnset = Onset(sum) * 1000;
            log.Line(FormattableString.Invariant($"RESULT20 D onset: speakers {F(dOnset)} ms, rest {F(sumOnset)} ms (ms on the probe clock)"));
        }
        finally
        {
            // Kill can throw InvalidOperationException if a child exits between the check and the
            // call. It is swallowed so the remaining children are still killed.
            foreach (var ch in children) try { if (!ch.HasExited) ch.Kill(); } catch (InvalidOperationException) { }
        }
    }

    // #69: video/ISO BMFF HEVC by sink writer, proved by reading it back
    // (the produced file must not be carried forward on faith).
    private static void Hevc(string outDir, SelfTestLog log)
    {
        // Media Foundation is started before any enumeration or writer call.
        MediaFoundationRuntime.Start();
        var hevcOut = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.Hevc };
        // Lists HEVC-producing encoders, either hardware only or both synchronous and asynchronous
        // software MFTs. A failed enumeration is logged as "none" with its HRESULT instead of
        // failing the phase.
        void Enumerate(bool hardware)
        {
            try
            {
                using var activates = MediaFactory.MFTEnumEx(
                    TransformCategoryGuids.VideoEncoder,
                    (uint)((hardware ? MftEnumFlag.Hardware : MftEnumFlag.SyncMft | MftEnumFlag.AsyncMft) | MftEnumFlag.SortAndFilter),
                    null,
                    hevcOut)!;
                var count = 0;
                foreach (var a in activates)
                {
                    count++;
                    string name;
                    // A missing friendly name shows as "(unnamed)" instead of ending the listing.
                    try { name = a.GetString(TransformAttributeKeys.MftFriendlyNameAttribute); }
                    catch (SharpGen.Runtime.SharpGenException) { name = "(unnamed)"; }
                    log.Line("RESULT69 HEVC encoder (" + (hardware ? "hardware" : "software") + "): " + name);
                }
                if (count == 0) log.Line("RESULT69 HEVC encoders (" + (hardware ? "hardware" : "software") + "): none");
            }
            catch (SharpGen.Runtime.SharpGenException e)
            { log.Line($"RESULT69 HEVC encoders ({(hardware ? "hardware" : "software")}): none (0x{e.HResult:X8})"); }
        }
        Enumerate(true);
        Enumerate(false);
        var hevcIn = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.Hevc };
        try
        {
            // Decoders are matched by HEVC input type, with the hardware, sync and async flags all
            // set together.
            using var decoders = MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoDecoder,
                (uint)(MftEnumFlag.Hardware | MftEnumFlag.SyncMft | MftEnumFlag.AsyncMft | MftEnumFlag.SortAndFilter), hevcIn, null)!;
            var count = 0;
            foreach (var a in decoders)
            {
                count++;
                string name;
                try { name = a.GetString(TransformAttributeKeys.MftFriendlyNameAttribute); }
                catch (SharpGen.Runtime.SharpGenException) { name = "(unnamed)"; }
                log.Line("RESULT69 HEVC decoder: " + name);
            }
            if (count == 0) log.Line("RESULT69 HEVC decoders: none");
        }
        catch (SharpGen.Runtime.SharpGenException e) { log.Line($"RESULT69 HEVC decoders: none (0x{e.HResult:X8})"); }

        // Both containers: fragmented and plain.
        foreach (var (container, label) in new[] { (TranscodeContainerTypeGuids.Fmpeg4, "fragmented mp4"), (TranscodeContainerTypeGuids.Mpeg4, "mp4") })
            WriteHevc(outDir, log, container, label);
    }

    // #69b: fragmented HEVC variants — parameter sets and sample description given up front,
    // a passthrough without an encoder, and a writer killed mid-recording.
    private static void HevcFragmented(string outDir, SelfTestLog log)
    {
        MediaFoundationRuntime.Start();
        foreach (var e in HevcSupport.Encoders()) log.Line($"RESULT69B encoder: {e.Name} ({(e.Hardware ? "hardware" : "software")})");
        var sw = Stopwatch.StartNew();
        // The 1280x720, 30 fps, 2 Mbps header is the one the later writes use; the 1920x1080 at 15
        // fps call is only timed and logged.
        var header = HevcSupport.ParameterSets(1280, 720, 30, 2_000_000, msg => log.Line("  " + msg));
        log.Line($"RESULT69B parameter sets 1280x720: {(header != null ? header.Length + " bytes, complete " + HevcSupport.Complete(header) : "NONE")} in {sw.ElapsedMilliseconds} ms");
        sw.Restart();
        var header2 = HevcSupport.ParameterSets(1920, 1080, 15, 600_000, msg => log.Line("  " + msg));
        log.Line($"RESULT69B parameter sets 1920x1080@15: {(header2 != null ? header2.Length + " bytes" : "NONE")} in {sw.ElapsedMilliseconds} ms");
        // Without the first header none of the variants below can be built, so the phase ends
        // here.
        if (header == null) return;
        // Three fragmented writes: header with NV12 input, header with ARGB32 input, and NV12
        // without a header as the control.
        WriteHevc(outDir, log, TranscodeContainerTypeGuids.Fmpeg4, "fragmented+header NV12", VideoFormatGuids.NV12, header);
        WriteHevc(outDir, log, TranscodeContainerTypeGuids.Fmpeg4, "fragmented+header ARGB32", VideoFormatGuids.Argb32, header);
        WriteHevc(outDir, log, TranscodeContainerTypeGuids.Fmpeg4, "fragmented no header (control)", VideoFormatGuids.NV12, null);
        sw.Restart();
        // Setting the static stsd here makes the next two writes attach it, since their labels
        // contain "stsd".
        stsd = HevcSupport.StsdBox(outDir, 1280, 720, 30, 2_000_000, header, msg => log.Line("  " + msg));
        // Logs at most the first 48 bytes in hex, to keep the line short.
        log.Line($"RESULT69B stsd from plain mp4: {(stsd != null ? stsd.Length + " bytes " + Convert.ToHexString(stsd.AsSpan(0, Math.Min(48, stsd.Length))) : "NONE")} in {sw.ElapsedMilliseconds} ms");
        if (stsd == null) return;
        WriteHevc(outDir, log, TranscodeContainerTypeGuids.Fmpeg4, "fragmented+stsd NV12", VideoFormatGuids.NV12, header);
        WriteHevc(outDir, log, TranscodeContainerTypeGuids.Fmpeg4, "fragmented+stsd ARGB32", VideoFormatGuids.Argb32, header);
        // Passthrough: the HEVC media type as both output and input, no encoder in between.
        foreach (var (container, label) in new[] { (TranscodeContainerTypeGuids.Fmpeg4, "fragmented"), (TranscodeContainerTypeGuids.Mpeg4, "plain") })
        {
            var f = Path.Combine(outDir, "69b-passthrough-" + label + ".mp4");
            // Names the last step reached, so a failure line shows which call rejected the type.
            var stage = "create";
            try
            {
                using var a = MediaFactory.MFCreateAttributes(1);
                a.Set(TranscodeAttributeKeys.TranscodeContainertype, container).CheckError();
                using var writer = MediaFactory.MFCreateSinkWriterFromURL(f, null, a)!;
                using var t = MediaFactory.MFCreateMediaType();
                t.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
                t.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Hevc).CheckError();
                t.Set(MediaTypeAttributeKeys.FrameSize, MfGuids.Pack(1280, 720)).CheckError();
                t.Set(MediaTypeAttributeKeys.FrameRate, MfGuids.Pack(30, 1)).CheckError();
                t.Set(MediaTypeAttributeKeys.PixelAspectRatio, MfGuids.Pack(1, 1)).CheckError();
                t.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive).CheckError();
                t.Set(MediaTypeAttributeKeys.AvgBitrate, 2_000_000u).CheckError();
                // The one type carries the header, the sample description and the sample-entry
                // index. It is given both as stream type and as input type, so no encoder is
                // needed between them.
                t.SetBlob(HevcSupport.SequenceHeader, header).CheckError();
                t.SetBlob(HevcSupport.SampleDescription, stsd).CheckError();
                t.Set(HevcSupport.CurrentSampleEntry, 0u).CheckError();
                stage = "AddStream";
                var stream = writer.AddStream(t);
                stage = "SetInputMediaType";
                writer.SetInputMediaType(stream, t, null);
                stage = "BeginWriting";
                writer.BeginWriting();
                // Only the acceptance of BeginWriting is checked: no samples are written, and the
                // writer is disposed without Finalize.
                log.Line($"RESULT69B [passthrough {label}] BeginWriting accepted");
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            { log.Line($"RESULT69B [passthrough {label}] FAILED at {stage} 0x{e.HResult:X8}"); }
        }
        // A child writing frame by frame is killed mid-recording; its file must decode.
        var f2 = Path.Combine(outDir, "69b-killed.mp4");
        // An older file is removed first, so the size logged below comes only from this child.
        if (File.Exists(f2)) File.Delete(f2);
        // The child runs Run in mode 69child with its own output folder (outDir\child), so its log
        // is kept separate, and it writes to f2.
        var p = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"--probe-p0 \"{outDir}\\child\" 69child \"{f2}\"") { UseShellExecute = false })!;
        // At 30 fps in real time, the child has written about 135 of its 100000 frames when it is
        // killed at 4.5 s.
        Thread.Sleep(4500);
        p.Kill(); p.WaitForExit();
        // -1 marks a file that was never created.
        log.Line($"RESULT69B killed child after 4.5 s, file {(File.Exists(f2) ? new FileInfo(f2).Length : -1)} bytes");
        if (!File.Exists(f2) || new FileInfo(f2).Length == 0) { log.Line("RESULT69B [killed] nothing to decode"); return; }
        foreach (var d in MfReadback.DecodeAll(f2, msg => log.Line("  " + msg)))
            log.Line($"RESULT69B [killed] decode: {d.Samples} frames, end {d.EndSeconds:F3} s, reached end {d.ReachedEnd}, error {d.Error ?? "none"}");
    }

    private static void HevcChild(string path, SelfTestLog log)
    {
        MediaFoundationRuntime.Start();
        // With null loggers, the child builds the same 1280x720, 30 fps, 2 Mbps header and stsd as
        // the parent's main variants without logging each step.
        var header = HevcSupport.ParameterSets(1280, 720, 30, 2_000_000, null);
        stsd = HevcSupport.StsdBox(Path.GetDirectoryName(path)!, 1280, 720, 30, 2_000_000, header, null);
        log.Line($"child header {header?.Length ?? -1}, stsd {stsd?.Length ?? -1}");
        // The label "child" makes WriteHevc attach stsd when it exists. 100000 frames in real time
        // keep the writer busy until the parent kills it.
        WriteHevc(Path.GetDirectoryName(path)!, log, TranscodeContainerTypeGuids.Fmpeg4, "child", VideoFormatGuids.NV12, header, path, frames: 100000, realTime: true);
    }

    /// <summary>
    /// Plain variant: NV12 input and no header.
    /// </summary>
    private static void WriteHevc(string outDir, SelfTestLog log, Guid container, string label)
        => WriteHevc(outDir, log, container, label, VideoFormatGuids.NV12, null);

    private static void WriteHevc(string outDir, SelfTestLog log, Guid container, string label, Guid input, byte[]? header,
        string? file = null, int frames = 60, bool realTime = false)
    {
        // "mp4" and "fragmented mp4" get fixed names. Other labels become "69b-" plus the label
        // with every non-alphanumeric character replaced by '-', so "fragmented+header NV12" gives
        // "69b-fragmented-header-NV12.mp4".
        var path = file ?? Path.Combine(outDir, label == "mp4" ? "69-hevc.mp4" : label == "fragmented mp4" ? "69-hevc-fragmented.mp4" : "69b-" + new string(label.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()) + ".mp4");
        var count = frames;
        var argb = input == VideoFormatGuids.Argb32;
        // Updated before each risky call, so a failure names the step that threw.
        var stage = "create";
        try
        {
            using var attrs = MediaFactory.MFCreateAttributes(2);
            attrs.Set(TranscodeAttributeKeys.TranscodeContainertype, container).CheckError();
            // Enabling hardware transforms lets the sink writer choose a hardware encoder; the
            // chain it chose is logged after BeginWriting.
            attrs.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u).CheckError();
            using var writer = MediaFactory.MFCreateSinkWriterFromURL(path, null, attrs)!;

            using var hevc = MediaFactory.MFCreateMediaType();
            hevc.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
            hevc.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Hevc).CheckError();
            hevc.Set(MediaTypeAttributeKeys.AvgBitrate, 2_000_000u).CheckError();
            hevc.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive).CheckError();
            hevc.Set(MediaTypeAttributeKeys.FrameSize, MfGuids.Pack(1280, 720)).CheckError();
            hevc.Set(MediaTypeAttributeKeys.FrameRate, MfGuids.Pack(30, 1)).CheckError();
            hevc.Set(MediaTypeAttributeKeys.PixelAspectRatio, MfGuids.Pack(1, 1)).CheckError();
            hevc.Set(MfGuids.Mpeg2Profile, 1u).CheckError();
            if (header != null) hevc.SetBlob(HevcSupport.SequenceHeader, header).CheckError();
            // && binds before ||, so stsd is attached when it exists and the label either contains
            // "stsd" or is "child". Other labels get no sample description even after stsd is set.
            if (stsd != null && label.Contains("stsd", StringComparison.Ordinal) || label == "child" && stsd != null)
            {
                hevc.SetBlob(HevcSupport.SampleDescription, stsd).CheckError();
                hevc.Set(HevcSupport.CurrentSampleEntry, 0u).CheckError();
            }
            stage = "AddStream (HEVC output type)";
            var stream = writer.AddStream(hevc);

            using var inputType = MediaFactory.MFCreateMediaType();
            inputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
            inputType.Set(MediaTypeAttributeKeys.Subtype, input).CheckError();
            // ARGB32 input gets a stride of 1280 × 4 = 5120 bytes per row; the NV12 type sets no
            // stride.
            if (argb) inputType.Set(MediaTypeAttributeKeys.DefaultStride, 1280u * 4).CheckError();
            inputType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive).CheckError();
            inputType.Set(MediaTypeAttributeKeys.FrameSize, MfGuids.Pack(1280, 720)).CheckError();
            inputType.Set(MediaTypeAttributeKeys.FrameRate, MfGuids.Pack(30, 1)).CheckError();
            inputType.Set(MediaTypeAttributeKeys.PixelAspectRatio, MfGuids.Pack(1, 1)).CheckError();
            stage = "SetInputMediaType (NV12 input)";
            writer.SetInputMediaType(stream, inputType, null);
            stage = "BeginWriting";
            writer.BeginWriting();
            log.Line($"RESULT69 [{label}] sink writer HEVC: accepted, chain {EncoderProbe.Describe(writer, stream).Chain}");

            // NV12 is a full luma plane plus half-size interleaved chroma, 1280·720·3/2 =
            // 1,382,400 bytes. ARGB32 is 1280·720·4 = 3,686,400 bytes.
            var frameBytes = argb ? 1280 * 4 * 720 : 1280 * 720 * 3 / 2;
            var pixels = new byte[frameBytes];
            var sw2 = Stopwatch.StartNew();
            for (var i = 0; i < count; i++)
            {
                // In real time, frame i is due at i·1000/30 ms (frame 30 at 1000 ms), and the
                // thread sleeps only while ahead of that.
                if (realTime) { var due = i * 1000L / 30 - sw2.ElapsedMilliseconds; if (due > 0) Thread.Sleep((int)due); }
                // ARGB32 frame: a gray horizontal ramp (x + 8i) & 255 in each color byte with
                // alpha 255, so each frame shifts by 8 levels.
                if (argb) for (var k = 0; k < frameBytes; k += 4) { var v = (byte)((k/4 % 1280) + i * 8 & 255); pixels[k]=v; pixels[k+1]=v; pixels[k+2]=v; pixels[k+3]=255; }
                else
                {
                    // NV12 frame: the same ramp in the luma plane; chroma set to 128 makes it
                    // neutral gray.
                    for (var y = 0; y < 720; y++)
                        for (var x = 0; x < 1280; x++) pixels[y * 1280 + x] = (byte)(x + i * 8 & 255);
                    for (var k = 1280 * 720; k < frameBytes; k++) pixels[k] = 128;
                }
                // Each frame gets its own buffer and sample, both disposed after WriteSample.
                using var buffer = MediaFactory.MFCreateMemoryBuffer(frameBytes);
                buffer.Lock(out var ptr, out _, out _);
                System.Runtime.InteropServices.Marshal.Copy(pixels, 0, ptr, frameBytes);
                buffer.Unlock();
                // The valid length is set after the copy, so the buffer reports the whole frame as
                // data.
                buffer.CurrentLength = frameBytes;
                using var sample = MediaFactory.MFCreateSample();
                sample.AddBuffer(buffer);
                // Timestamps advance by 1/30 s from zero; the duration 333333 in Media
                // Foundation's 100 ns units is also about 1/30 s.
                sample.SampleTime = i * Units.PerSecond / 30;
                sample.SampleDuration = 333333;
                writer.WriteSample(stream, sample);
            }
            stage = "Finalize";
            // Finalize completes the container, so the size logged next is that of the finished
            // file.
            writer.Finalize();
            log.Line($"RESULT69 [{label}] written {path}: {new FileInfo(path).Length} bytes, {count} frames");
        }
        catch (Exception e) when (e is SharpGen.Runtime.SharpGenException or COMException or ArgumentException)
        {
            // A failure logs the stage reached and the HRESULT, and returns before decode-back.
            log.Line($"RESULT69 [{label}] sink writer HEVC: FAILED at {stage} 0x{e.HResult:X8} {e.Message}");
            return;
        }

        // The decode-back check: drain the produced file through the source reader.
        foreach (var d in MfReadback.DecodeAll(path, msg => log.Line("  " + msg)))
            log.Line($"RESULT69 [{label}] decode back: {d.Samples} frames, end {d.EndSeconds:F3} s, reached end {d.ReachedEnd}, error {d.Error ?? "none"}");
    }
}
