using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Priderel.Core;
using Priderel.Windows.Audio;
using Priderel.Windows.Capture;
using Priderel.Windows.Localization;
using Priderel.Windows.Native;
using Priderel.Windows.Rescue;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static Priderel.Windows.Native.Win32;

namespace Priderel.Windows.Ui;

/// <summary>The measurement itself: a full-screen black cover, the camera read, a flash or a
/// clap, and the answer. Everything that frightens people off (a black screen, a fast image,
/// the microphone) is said before it happens.</summary>
public sealed class CameraLatencyRunner
{
    public enum PhaseKind { Idle, Running, Done, Failed }
    public PhaseKind Phase { get; private set; } = PhaseKind.Idle;
    public string Text { get; private set; } = "";
    public bool IsRunning => Phase == PhaseKind.Running;

    /// <summary>A finished phase or phase text, for the caller to redraw its row with.</summary>
    public event Action? Changed;

    /// <summary>A good estimate: the device id is carried with it, because the person may
    /// have changed the selected camera while the bench was running.</summary>
    public event Action<string, double, string>? Measured;

    private void Set(PhaseKind k, string text)
    {
        Phase = k;
        Text = text;
        Changed?.Invoke();
    }

    private CancellationTokenSource? cts;

    /// <summary>Esc pressed on any cover: nothing is measured, no movie is started.</summary>
    public void Cancel()
    {
        // A run cancelled during its waits returns without teardown, so this Teardown is its only
        // cleanup.
        if (!IsRunning) return;
        cts?.Cancel();   // the run tears itself down and writes nothing
        Teardown();
        Set(PhaseKind.Failed, Strings.L("Mõõtmine katkestati."));
    }

    /// <summary>The camera read for one run. The luma track feeds the flash estimate, the
    /// motion track the clap estimate.</summary>
    private readonly List<FrameSample> luma = new();
    private readonly List<FrameSample> motion = new();
    private Action<double, double, double>? sampleHandler;
    private readonly object gate = new();
    private CameraCapture? ownCamera;
    private CameraCapture? usedCamera;

    /// <summary>Reuses the running camera when it is the one picked, so a measurement
    /// does not black out the preview it is measuring against. Returns a message for the
    /// caller when the camera cannot be opened, otherwise null.</summary>
    private async Task<string?> StartCamera(string id, CameraCapture? running)
    {
        // Samples arrive through the camera's Sample event, so both lists are only touched under
        // gate.
        lock (gate) { luma.Clear(); motion.Clear(); }
        sampleHandler = (t, l, m) =>
        {
            // One callback fills both tracks with the same timestamp, so luma and motion always
            // have equal counts.
            lock (gate) { luma.Add(new FrameSample(t, l)); motion.Add(new FrameSample(t, m)); }
        };

        if (running is not null && running.DeviceId == id)
        {
            // ownCamera stays null here, so Teardown detaches from the shared camera but never
            // disposes it.
            usedCamera = running;
        }
        else
        {
            var c = new CameraCapture(id);
            try { await c.StartAsync(); }
            catch (CameraException e)
            {
                // On failure neither field is set, and Teardown then has nothing to detach.
                c.Dispose();
                AppLog.Write($"camera delay: camera not opened ({e.Problem}): {e.Message}");
                return e.Problem switch
                {
                    CameraProblem.NoPermission => Strings.L("Kaamera luba puudub: Settings → Privacy & security → Camera (Sätted → Privaatsus ja turvalisus → Kaamera)."),
                    CameraProblem.Busy => Strings.L("Kaamera on hõivatud."),
                    CameraProblem.NoPicture => Strings.L("Kaamera pilti ei saa lugeda."),
                    _ => Strings.L("Kaamerat ei õnnestunud avada."),
                };
            }
            ownCamera = c;
            usedCamera = c;
        }
        usedCamera.Sample += sampleHandler;
        return null;
    }

    private void Teardown()
    {
        // Detach before disposing so no sample lands in the lists after the run ends.
        if (usedCamera is not null && sampleHandler is not null) usedCamera.Sample -= sampleHandler;
        usedCamera = null;
        ownCamera?.Dispose();
        ownCamera = null;
        // Teardown can run twice (Cancel, then a failure path). Every field is nulled and every
        // list cleared, so a second call does nothing.
        try { mic?.Stop(); } catch (Exception e) when (e is not OutOfMemoryException) { /* nothing else can be done */ }
        mic?.Dispose();
        mic = null;
        foreach (var w in windows) w.Close();
        windows.Clear();
        // The cue windows were closed above. Clearing the list makes the next ShowCue build fresh
        // panels.
        cues.Clear();
    }

    public async Task RunFlashAsync(string cameraId, CameraCapture? running)
    {
        if (IsRunning) return;
        cts = new CancellationTokenSource();
        var token = cts.Token;

        Set(PhaseKind.Running, Strings.L("Vaata kaamerasse. Ekraan läheb mustaks ja vilgub 6 korda valgelt (Esc katkestab)."));
        var camErr = await StartCamera(cameraId, running);
        if (token.IsCancellationRequested) { Teardown(); return; }
        if (camErr is not null) { Set(PhaseKind.Failed, camErr); return; }

        // One full-screen black cover per display, each with the note; the flash is painted
        // on all of them at once.
        foreach (var m in Monitors.All())
        {
            var note = new TextBlock
            {
                Text = Strings.L("Mõõdan kaamera viivitust… vaata kaamerasse. Esc katkestab."),
                FontSize = 15,
                Foreground = new SolidColorBrush(Color.FromRgb(89, 89, 89)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 60),
            };
            // Only the first cover is shown activated, so the displays don't take focus from each
            // other. Every cover handles Esc.
            var cover = Cover(m.Bounds, new Grid { Children = { note } }, Brushes.Black, activate: windows.Count == 0);
            AutomationProperties.SetAutomationId(cover, "LatencyFlash");
            cover.KeyDown += (_, e) => { if (e.Key == Key.Escape) Cancel(); };
        }
        // The first cover is activated so that Esc reaches a cover.
        windows.FirstOrDefault()?.Activate();

        var flashes = new List<double>();
        var rnd = new Random();
        try
        {
            // Six cycles of 800 ms white plus a 1200–1800 ms dark gap come to about 14–17.6 s with
            // this 2-s lead.
            await Task.Delay(2000, token);                            // dark room first
            for (var i = 0; i < 6; i++)
            {
                // The flash time is taken after rendering, so the estimate measures camera lag,
                // not dispatcher delay.
                flashes.Add(Paint(Brushes.White));
                await Task.Delay(800, token);
                Paint(Brushes.Black);
                // Next(0, 601) gives 0..600 ms, so the gap is never an exact period the estimate
                // could lock onto wrongly.
                await Task.Delay(1200 + rnd.Next(0, 601), token);     // irregular on purpose
            }
        }
        catch (TaskCanceledException) { return; }                     // no audio analysis, no writes

        List<FrameSample> samples;
        // The copy is made before Teardown, under the same lock the camera callback uses.
        lock (gate) samples = [.. luma];
        Teardown();
        AppLog.Write($"camera delay (flash): {samples.Count} camera frames, {flashes.Count} flashes");
        var (est, fail) = CameraLatency.EstimateFlash(flashes, samples);
        Finish(est, fail, "flash", cameraId);
    }

    /// <summary>Shows one colour on every cover. Returns the host time in seconds once the
    /// dispatcher has rendered.</summary>
    private double Paint(Brush b)
    {
        foreach (var w in windows) w.Background = b;
        // Invoke at Render priority returns only after the queued background change has gone
        // through layout and render.
        Application.Current.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        // This uses 100-ns host ticks, the same scale as the microphone packet times. 15,000,000
        // ticks is 1.5 s.
        return Units.Seconds(HostClock.Now());
    }

    /// <summary>Covers a rectangle with a topmost borderless window; it is activated only
    /// when asked.</summary>
    private Window Cover(RECT r, System.Windows.UIElement content, Brush background, bool activate,
                         bool keepOut = false)
    {
        var w = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            Topmost = true,
            ShowInTaskbar = false,
            Background = background,
            Content = content,
            ShowActivated = activate,
            Left = r.Left,
            Top = r.Top,
            Width = 10,
            Height = 10,
        };
        w.SourceInitialized += (_, _) => SetWindowPos(
            new System.Windows.Interop.WindowInteropHelper(w).Handle, HWND_TOPMOST,
            r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top,
            SWP_NOACTIVATE_IF(!activate));
        // This is applied before Show, so the cue is never captured even for its first frame.
        if (keepOut) OwnWindows.KeepOutOfCapture(w);
        w.Show();
        windows.Add(w);
        return w;
    }

    private readonly List<Window> windows = [];

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int w, int h, uint flags);
    private const uint SWP_NOACTIVATE = 0x0010;

    /// <summary>The cue texts of the clap measurement, a big and a small one per display.</summary>
    private readonly List<(TextBlock big, TextBlock small)> cues = [];

    private void ShowCue(string big, string small)
    {
        // The panels are built once per run. Later calls only change the text.
        if (cues.Count == 0)
        {
            foreach (var m in Monitors.All())
            {
                var bigText = new TextBlock
                {
                    FontSize = 86,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                };
                var smallText = new TextBlock
                {
                    FontSize = 19,
                    FontWeight = FontWeights.Medium,
                    Foreground = new SolidColorBrush(Color.FromArgb(217, 255, 255, 255)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(12, 0, 12, 0),
                };
                AutomationProperties.SetAutomationId(bigText, "LatencyCueBig");
                AutomationProperties.SetAutomationId(smallText, "LatencyCueSmall");
                var stack = new StackPanel
                {
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Children = { bigText, smallText },
                };
                var card = new Border
                {
                    Child = stack,
                };
                // A panel a little above the middle of each display, kept out of capture.
                var r = m.Bounds;
                var scale = MonitorScale(m.Handle);
                // At 144 dpi the scale is 1.5, so the panel is 690 × 345 px and sits 120 px above
                // the centre.
                int w = (int)(460 * scale), h = (int)(230 * scale);
                int x = (r.Left + r.Right) / 2 - w / 2, y = (r.Top + r.Bottom) / 2 - h / 2 - (int)(80 * scale);
                var cue = Cover(
                    new RECT { Left = x, Top = y, Right = x + w, Bottom = y + h },
                    card,
                    new SolidColorBrush(Color.FromRgb(28, 28, 30)),
                    activate: false, keepOut: true);
                AutomationProperties.SetAutomationId(cue, "LatencyCue");
                cues.Add((bigText, smallText));
            }
        }
        // "3" gives white and "Plaksuta!" gives red. An empty string also counts as all digits.
        var digit = big.All(char.IsDigit);   // countdown white, call to clap red
        foreach (var (big_, small_) in cues)
        {
            big_.Text = big;
            big_.Foreground = digit
                ? Brushes.White
                : new SolidColorBrush(Color.FromRgb(255, 82, 69));
            small_.Text = small;
        }
    }

    // Per-monitor scale for sizing the cue in pixels.
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);
    private static double MonitorScale(IntPtr monitor)
    {
        // Type 0 is the effective DPI. A failed call or a zero DPI falls back to scale 1, and 120
        // dpi gives 1.25.
        if (GetDpiForMonitor(monitor, 0, out var x, out _) != 0 || x == 0) return 1;
        return x / 96.0;
    }

    private WasapiSource? mic;

    /// <summary>The visible countdown, the microphone recording, then the clap estimate from
    /// the audio level envelope and the camera motion.</summary>
    public async Task RunClapAsync(string cameraId, CameraCapture? running, string micId)
    {
        if (IsRunning) return;
        cts = new CancellationTokenSource();
        var token = cts.Token;

        Set(PhaseKind.Running, Strings.L("Valmistu: käed kaamera pildis."));
        var packets = new List<(long Host, float[] Mono)>();
        try
        {
            // From here until Teardown the microphone is open; each stereo packet is mixed
            // down to mono.
            mic = WasapiSource.Microphone(micId);
            mic.Data += (s, host) =>
            {
                // Samples are taken as interleaved stereo pairs. An odd trailing sample is
                // dropped.
                var mono = new float[s.Length / 2];
                for (var i = 0; i < mono.Length; i++) mono[i] = (s[2 * i] + s[2 * i + 1]) / 2f;
                lock (gate) packets.Add((host, mono));
            };
            mic.Start();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            AppLog.Write("camera delay: microphone not opened: " + e.Message);
            Teardown();
            Set(PhaseKind.Failed, Strings.L("Mikrofoni ei õnnestunud avada."));
            return;
        }

        var camErr = await StartCamera(cameraId, running);
        if (token.IsCancellationRequested) { Teardown(); return; }
        if (camErr is not null) { Teardown(); Set(PhaseKind.Failed, camErr); return; }

        try
        {
            // That is 3 s of countdown, then 8 s for the claps, with the microphone and camera
            // both recording.
            for (var i = 3; i > 0; i--)
            {
                Set(PhaseKind.Running, Strings.L("Valmistu: käed kaamera pildis."));
                ShowCue(i.ToString(System.Globalization.CultureInfo.InvariantCulture), Strings.L("Valmistu plaksutama — käed kaamera pildis"));
                await Task.Delay(1000, token);
            }
            for (var i = 8; i > 0; i--)
            {
                Set(PhaseKind.Running, Strings.Lf("Plaksuta 3 korda kaamera ees, käed pildis (%@ s).", i));
                ShowCue(Strings.L("Plaksuta!"), Strings.Lf("3 korda, umbes sekundi vahega · %@ s", i));
                await Task.Delay(1000, token);
            }
        }
        catch (TaskCanceledException) { return; }

        List<FrameSample> motionSamples;
        List<(long Host, float[] Mono)> packs;
        lock (gate) { motionSamples = [.. motion]; packs = [.. packets]; }
        Teardown();

        // Without any packet there is no origin to align the audio against.
        if (packs.Count == 0)
        {
            Set(PhaseKind.Failed, Strings.L("Mikrofonist ei tulnud heli."));
            return;
        }

        // A level envelope in 10-ms hops at 48 kHz.
        var env = new LevelEnvelope(0.010, 48_000);
        foreach (var (_, mono) in packs) env.Add(mono);
        env.Finish();

        // Hop k is placed at origin + k × 0.010 s, so hop 250 is 2.5 s after the first packet
        // arrived.
        var origin = Units.Seconds(packs[0].Host);
        // AudioOnsets is called here only for the log count. The estimate computes its own.
        AppLog.Write($"camera delay (clap): {motionSamples.Count} camera frames, {env.Db.Count} audio hops, onsets {CameraLatency.AudioOnsets(origin, 0.010, env.Db).Count}");
        var (est, fail) = CameraLatency.EstimateClaps(origin, 0.010, env.Db, motionSamples);
        Finish(est, fail, "clap", cameraId);
    }

    /// <summary>
    /// Value is a clap count for TooFewClaps, a spread in ms for Inconsistent, and otherwise
    /// the rejected result in ms.
    /// </summary>
    public static string Describe(LatencyFailure f) => f.Kind switch
    {
        LatencyFailureKind.FlashNotVisible => Strings.L("Ekraani valgus ei paistnud kaamerapildis. Istu kaamera ette, hämarda tuba või mõõda plaksutades."),
        LatencyFailureKind.TooFewClaps => Strings.Lf("Kuulsin ja nägin ainult %@ plaksu. Plaksuta 3 korda selgelt kaamera ees.", (int)f.Value),
        LatencyFailureKind.Inconsistent => Strings.Lf("Mõõtmised läksid liiga palju lahku (±%@ ms). Proovi uuesti.", (int)Math.Round(f.Value)),
        _ => Strings.Lf("Tulemus %@ ms ei ole usutav. Proovi uuesti.", (int)Math.Round(f.Value)),
    };

    private static uint SWP_NOACTIVATE_IF(bool on) => on ? SWP_NOACTIVATE : 0;

    private void Finish(LatencyEstimate? ok, LatencyFailure? fail, string method, string cameraId)
    {
        if (ok is { } e)
        {
            // A negative estimate is reported and stored as 0 ms, so −12 becomes 0.
            var ms = Math.Max(0, e.Ms);
            AppLog.Write($"camera delay ({method}): {ms:F0} ms ±{e.SpreadMs:F0} ({e.Used}/{e.Tried}; each {string.Join(" ", e.PerEvent.Select(v => v.ToString("F0", System.Globalization.CultureInfo.InvariantCulture)))})");
            Measured?.Invoke(cameraId, ms, method);
            Set(PhaseKind.Done, Strings.Lf("Kaamera pilt jääb helist maha %1$@ ms (±%2$@ ms, %3$@ mõõtmist). Mikrofon nihutatakse salvestuses selle võrra hilisemaks.",
                (int)Math.Round(ms), (int)Math.Round(e.SpreadMs), e.Used));
        }
        else
        {
            // Estimates return either a result or a failure, so fail is set when ok is null.
            var f = fail!;
            AppLog.Write($"camera delay ({method}): failed {f.Kind} {f.Value:F0}");
            Set(PhaseKind.Failed, Describe(f));
        }
    }
}
