using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Priderel.Core;
using Priderel.Windows.Capture;
using Priderel.Windows.Licensing;
using Priderel.Windows.Localization;
using Priderel.Windows.Native;
using Priderel.Windows.Recording;
using Priderel.Windows.Rescue;
using Windows.Security.Authorization.AppCapabilityAccess;
using Window = System.Windows.Window;

namespace Priderel.Windows.Ui;

/// <summary>The main window: the recording source, microphone and camera, and the recovery of interrupted takes.</summary>
public partial class MainWindow : Window, IScheduleHost
{
    /// <summary>Watches the window being recorded and the windows on the cards while a take runs or is paused. Minimised ones are named on the error line; the line clears once they come back.</summary>
    private void WatchWindow()
    {
        var state = panel.State;
        if (state != PanelState.Recording && state != PanelState.Paused) { return; }
        if (watch == null && cardWatches.Count == 0) { return; }
        double now = (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds - watchStart;
        var watched = new List<(nint Handle, string Name, WindowWatch State)>();
        if (watch != null && recordingWindow != null) {
            watched.Add((recordingWindow.Handle, WindowName(recordingWindow), watch));
        }
        watched.AddRange(cardWatches);
        bool minimised = false, cameBack = false;
        foreach (var (handle, _, state2) in watched) {
            // A window that no longer exists counts as not minimised here.
            bool isMinimised = WindowsShell.Exists(handle) && WindowsShell.Minimised(handle);
            // Read before Look, which may change HiddenNow. A window hidden before this pass and
            // no longer minimised is one that came back.
            bool wasHidden = state2.HiddenNow;
            if (state2.Look(now, isMinimised)) { minimised = true; } else if (wasHidden && !isMinimised) { cameBack = true; }
        }
        // Taken after every Look, so the names match the states just updated.
        var hiddenNames = watched.Where(x => x.State.HiddenNow).Select(x => x.Name).ToList();
        // If any Look returns true, or a window came back while others stay hidden, the line lists
        // every window still hidden, one per line. When the last one is back the line is cleared.
        // Otherwise the error line is left as it is.
        if (minimised || (cameBack && hiddenNames.Count > 0)) { Error(string.Join("\n", hiddenNames.Select(n => Strings.Lf("Aken „%@“ on minimeeritud: failis on praegu must pilt. Too aken ette.", n)))); }
        else if (cameBack) { Error(null); }
    }

    /// <summary>The sentence the panel shows for an error a take failed with, by its kind. The raw text goes to the log.</summary>
    private string FriendlyError(Exception ex, bool windowMode)
    {
        // X8 prints the HResult's 32 bits as eight hex digits, so a negative value such as -1
        // shows as FFFFFFFF.
        AppLog.Write($"error: {ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message}");
        return SystemErrorText.Classify(ex.HResult, ex.GetType().Name, windowMode) switch
        {
            SystemErrorKind.WindowLost => Strings.L("Valitud akent ei saanud salvestada: see suleti, peideti või minimeeriti vahepeal. Too aken ette (või vali uus aken) ja vajuta uuesti Salvesta."),
            SystemErrorKind.PolicyBlocked => Strings.L("Windows ei lubanud salvestada: Settings → Privacy & security (Sätted → Privaatsus ja turvalisus) – kontrolli ekraani, kaamera ja mikrofoni lubasid. Vajuta uuesti Salvesta."),
            SystemErrorKind.SessionContinues => Strings.L("Graafikakaart lähtestati pärast draiveri või kuvari muutust. Vajuta uuesti Salvesta."),
            SystemErrorKind.EncoderDead => Strings.L("Videokodeerija ei käivitunud. Vajuta uuesti Salvesta; kui viga kordub, taaskäivita arvuti."),
            SystemErrorKind.MicLost => Strings.L("Heliseade kadus või ei käivitunud. Lülita see heliallikas välja või vali teine ja vajuta uuesti Salvesta."),
            SystemErrorKind.DiskFull => Strings.L("Kettal ei ole ruumi. Vabasta ruumi ja vajuta uuesti Salvesta."),
            SystemErrorKind.FolderClosed => Strings.L("Salvestuste kausta ei saa kirjutada."),
            _ => Strings.L("Salvestus ei alanud. Proovi uuesti.")
        };
    }

    /// <summary>A problem line, cut open at a possible "file " prefix: the file's name goes first, followed by the reason.</summary>
    private string FriendlyProblem(string raw)
    {
        if (raw.StartsWith("file ", StringComparison.Ordinal))
        {
            var split = raw.IndexOf(": ", StringComparison.Ordinal);
            // "file clip.mp4: camera file …" becomes "clip.mp4 · " followed by the camera-file
            // sentence. split > 5 needs a non-empty name. With no ": " or an empty name, the whole
            // line is handled as a reason. Only the reason part reaches the log.
            if (split > 5) { return raw.Substring(5, split - 5) + " · " + FriendlyProblem(raw.Substring(split + 2)); }
        }
        // the engine's own English reasons, translated for the panel; the raw text to the log
        AppLog.Write("problem: " + raw);
        if (raw.StartsWith("capture target closed", StringComparison.Ordinal))
        {
            return WindowMode ? Strings.L("Salvestatav aken suleti või peideti. Kõik seni salvestatu on kettal alles – vajuta Lõpeta.")
                : Strings.L("Windows katkestas ekraanisalvestuse. Kõik seni salvestatu on kettal alles – vajuta Lõpeta.");
        }
        if (raw.StartsWith("camera file", StringComparison.Ordinal)) { return Strings.L("Kaamerapildi salvestamist eraldi faili ei saanud alustada; ekraani salvestamine jätkub."); }
        // anything else is the microphone going away
        return Strings.L("Heliseade kadus salvestuse ajal. Kõik seni salvestatu on kettal alles.");
    }

    /// <summary>Puts the saved choices back on the controls; without remembered sound, the sound choices start from their defaults once.</summary>
    private void RestoreSettings()
    {
        // soundDefaultsApplied makes this happen once per window, so a later restore keeps the
        // sound choices made since.
        if (!settings.RememberSound && !soundDefaultsApplied)
        {
            soundDefaultsApplied = true;
            settings.Microphone = true; settings.MicDevice = null;
            settings.SystemAudio = true; settings.SystemAudioApps = [];
        }
        MicBox.IsChecked = settings.Microphone;
        SystemBox.IsChecked = settings.SystemAudio;
        CameraFileBox.IsChecked = settings.CameraFile;
        CameraMicBox.IsChecked = settings.CameraFileMic;
        // An unknown saved number falls back to the first monitor, or to no selection when there
        // are none.
        var idx = monitors.ToList().FindIndex(m => m.Number == settings.MonitorNumber);
        MonitorBox.SelectedIndex = idx >= 0 ? idx : (monitors.Count > 0 ? 0 : -1);
        // Example: [100, 50, 740, 530] picked on a 1920 × 1080 display is kept as a 640 × 480
        // area. After a resolution change the sizes no longer match and no area is restored.
        if (settings.RememberArea && SelectedMonitor is { } picked &&
            settings.Area is { Length: 4 } a && settings.AreaDisplaySize is { Length: 2 } size &&
            size[0] == picked.Width && size[1] == picked.Height &&
            a[2] - a[0] >= 16 && a[3] - a[1] >= 16 && a[2] <= size[0] && a[3] <= size[1])
        { // an area only from the monitor it was picked on, at the size it was picked at, at least sixteen pixels each way and inside the display
            // Set only after the monitor selection above: OnMonitorChanged drops any area whose
            // monitor is not the selected one, so an area set earlier would be lost again.
            area = new Win32.RECT { Left = a[0], Top = a[1], Right = a[2], Bottom = a[3] };
            areaMonitor = picked.Handle;
        }
        ModeBox.SelectedIndex = (int)RecordModes.Restored(settings.Mode);
    }

    private void SaveSettings()
    {
        settings.Mode = ModeBox.SelectedIndex;
        // Without a selected monitor, number 1 is stored.
        settings.MonitorNumber = SelectedMonitor?.Number ?? 1;
        settings.Microphone = MicBox.IsChecked == true;
        settings.SystemAudio = ScheduleSound.Persisted(SystemBox.IsChecked == true, temporarySystemAudio);
        settings.CameraFile = CameraFileBox.IsChecked == true;
        settings.CameraFileMic = CameraMicBox.IsChecked == true;
        // Entry 0 of CameraBox is the "no camera" line, so list positions are one ahead of
        // cameras. Out of range stores null.
        int camIdx = CameraBox.SelectedIndex - 1;
        settings.CameraId = camIdx >= 0 && camIdx < cameras.Count ? cameras[camIdx].Id : null;
        var display = monitors.FirstOrDefault(m => m.Handle == areaMonitor);
        if (settings.RememberArea)
        { // the area survives a restart only together with the monitor it belongs to and its size then
            settings.Area = area is { } r && display != null ? [r.Left, r.Top, r.Right, r.Bottom] : null;
            // The display size is stored only together with an area, so the pair stays matched for
            // the check in RestoreSettings. With RememberArea off, both keep their stored values.
            settings.AreaDisplaySize = settings.Area != null && display != null ? [display.Width, display.Height] : null;
        }
        settings.Save();
    }

    private void OnHotkeyRecordOrStop()
    {
        // While a series runs, the hotkey only brings the window forward. In any state other than
        // Ready, Recording or Paused it does nothing.
        if (series.IsRunning) { Activate(); }
        else if (panel.State == PanelState.Ready) { OnRecord(this, new System.Windows.RoutedEventArgs()); }
        else if (panel.State is PanelState.Recording or PanelState.Paused) { OnStop(this, new System.Windows.RoutedEventArgs()); }
    }

    /// <summary>The cameras on the computer go into the list.</summary>
    private async System.Threading.Tasks.Task LoadCamerasAsync()
    {
        cameras = await CameraCapture.ListAsync();
        // The placeholder at index 0 is why every camera index elsewhere subtracts one.
        CameraBox.ItemsSource = new[] { Strings.L("Kaamerat ei ole valitud") }.Concat(cameras.Select(c => c.Name)).ToList();
        var idx = cameras.ToList().FindIndex(c => c.Id == settings.CameraId);
        // A saved camera that is not connected, or none saved, selects the placeholder.
        CameraBox.SelectedIndex = idx >= 0 ? idx + 1 : 0;
        // A settings window opened before the list came in shows it now.
        RefreshSettingsWindow();
    }

    /// <summary>Turns the camera preview on or off when CameraBox changes.</summary>
    private async void OnCameraChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        int gen = ++cameraGeneration; // a start still in progress for a choice already gone must not put its window up
        // The previous preview is closed before the new choice is looked at, including when that
        // choice is "no camera".
        StopCamera();
        int idx = CameraBox.SelectedIndex - 1;
        ShowCameraFileRows();
        ShowModeLine();
        if (idx < 0 || idx >= cameras.Count) { Error(null); return; }
        settings.CameraId = cameras[idx].Id; // the take's camera delay is looked up by this pick
        var cam = new CameraCapture(cameras[idx].Id);
        try { await cam.StartAsync(); }
        catch (CameraException ex) 
        { 
            // Disposed whether or not the choice is still current.
            cam.Dispose(); 
            if (gen != cameraGeneration) { return; } // the list moved on while the device was being opened; that is not news for this panel
            string text = ex.Problem switch {
                CameraProblem.NoPermission => Strings.L("Kaamera luba puudub: Settings → Privacy & security → Camera (Sätted → Privaatsus ja turvalisus → Kaamera)."),
                CameraProblem.Busy => Strings.L("Kaamera on hõivatud."),
                CameraProblem.NoPicture => Strings.L("Kaamera pilti ei saa lugeda."),
                _ => Strings.L("Kaamerat ei õnnestunud avada."),
            };
            Error(text);
            ShowCameraFileRows();
            return;
        }
        // A start that finished after the choice moved on is disposed and never becomes the
        // current camera.
        if (gen != cameraGeneration) { cam.Dispose(); return; }
        Error(null);
        camera = cam;
        ShowCameraFileRows();
        bubble = NewBubble();
        cam.Picture += (bgra, w, h) => {
            if (Interlocked.Exchange(ref picturePending, 1) == 1) { return; } // one repaint at a time: a slow paint gets the fresh frames once, not queued behind it
            byte[] copy = (byte[])bgra.Clone(); // the engine reuses its buffer on the next frame
            // The flag is cleared on the UI thread before painting, so a frame arriving during the
            // paint queues exactly one more repaint. By then the bubble may already be closed.
            Dispatcher.BeginInvoke(new Action(() => { Volatile.Write(ref picturePending, 0); bubble?.ShowPicture(copy, w, h); }));
        };
        cam.Failed += text => Dispatcher.BeginInvoke(new Action(() => Error(Strings.L("Kaamera pilti ei saa lugeda.") + " " + text)));
        bubble.Show();
    }

    /// <summary>The file checkbox takes the bubble out of the window captures; the mic one is saved and the takes refreshed.</summary>
    private void OnCameraFileChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (bubble != null) { bubble.ExcludedFromCapture = CameraFileBox.IsChecked == true; }
        ShowCameraFileRows();
    }
    private void OnCameraMicChanged(object sender, System.Windows.RoutedEventArgs e) { if (IsLoaded) { SaveSettings(); } RefreshTakesLater(); }

    /// <summary>The camera file options show with a camera in the list, but only for the screen modes.</summary>
    private void ShowCameraFileRows()
    {
        int idx = CameraBox.SelectedIndex - 1;
        bool hasCamera = idx >= 0 && idx < cameras.Count;
        CameraFileBox.Visibility = hasCamera && RecordModes.IsScreen(Mode) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // The microphone option shows only while the file option is both visible and checked.
        // Without the main microphone it stays visible but disabled.
        CameraMicBox.Visibility = CameraFileBox.Visibility == System.Windows.Visibility.Visible && CameraFileBox.IsChecked == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        bool micOn = MicBox.IsChecked == true;
        CameraMicBox.IsEnabled = micOn;
        string micTip = SettingsWindow.Text(CameraFileMic.Help(micOn));
        CameraMicBox.ToolTip = micTip; System.Windows.Automation.AutomationProperties.SetHelpText(CameraMicBox, micTip);
        ShowCameraWhy();
    }

    /// <summary>Whether the camera file gets the microphone, by the rule in CameraFileMic.</summary>
    private bool CameraFileMicWanted => CameraFileMic.Wanted(CameraMicBox.IsChecked == true, MicBox.IsChecked == true);

    /// <summary>Shows the chosen sources and sound in one line, so a camera alongside a screen choice is never a surprise.</summary>
    private void ShowModeLine()
    {
        int camIdx = CameraBox.SelectedIndex - 1;
        string? camName = camIdx >= 0 && camIdx < cameras.Count ? cameras[camIdx].Name : null;
        if (RecordModes.SourceLine(Mode, camName) is { } line) {
            ModeLine.Text = SettingsWindow.Text(line.Item1) + " · " + SettingsWindow.Text(line.Item2);
            ModeLine.Visibility = System.Windows.Visibility.Visible;
        } else { ModeLine.Visibility = System.Windows.Visibility.Collapsed; }
    }

    private void StopCamera()
    {
        bubble?.Close(); bubble = null;
        camera?.Dispose(); camera = null;
    }

    /// <summary>The microphone delay for the take about to start: the latency learned for the chosen camera (settings → CameraLatency), used as CameraLatency.BubbleRecorded decides for this mode, the bubble and the camera file.</summary>
    private double MicDelayForRecording(RecordMode mode) => CameraLatency.MicDelaySeconds(settings.CameraId != null && settings.CameraLatency.TryGetValue(settings.CameraId, out var entry) && entry != null ? entry.Ms : null, CameraLatency.BubbleRecorded(camera != null, mode switch
            {
                RecordMode.Screen => "display",
                RecordMode.Area => "area",
                RecordMode.Camera => "camera",
                _ => "other"
            }, CameraForFile() != null));

    /// <summary>What the activity log follows in this mode while it is on (settings → ActivityLog); nothing for the other modes.</summary>
    private string? ActivityModeFor(RecordMode mode) => !settings.ActivityLog ? null : mode switch
    {
        RecordMode.Screen => "display",
        RecordMode.Area => "area",
        RecordMode.Window => "window",
        _ => null
    };

    /// <summary>The camera whose frames go into their own file alongside the screen take, or null.</summary>
    private CameraCapture? CameraForFile() =>
        camera != null && RecordModes.IsScreen(Mode) && CameraFileBox.IsChecked == true && ProAccess.Allows(ProFeature.DualCamera) ? camera : null;

    private void Error(string? text)
    {
        ErrorLine.Text = text ?? "";
        // Anything Classify does not place gets the general "did not start" sentence.
        ErrorLine.Visibility = string.IsNullOrEmpty(text) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }

    /// <summary>At launch, recovers the takes that were cut off in any of the session folders; the tray is updated once that is done.</summary>
    private async Task RecoverOnLaunchAsync()
    {
        // Scanned on the thread pool. Nothing is shown unless at least one root has something to
        // recover.
        bool any = await Task.Run(() => folders.AllSessionRoots.Sum(r => RecoveryScanner.Scan(r, null).Count) > 0);
        if (!any) { return; }

        // Cleared in finally so a failed recovery never leaves the flag set, and the tray is
        // updated either way.
        recovering = true;
        try { await RecoverFoundAsync(); }
        finally { recovering = false; UpdateTray(); }
    }

    /// <summary>Recovers the takes found, with the wait shown: each recovered file is named in the rescue box, and one that could not be recovered points to the folder where its parts stay.</summary>
    private async Task RecoverFoundAsync()
    {
        panel.RescueBoxVisible = true;
        RescueBusy.Text = Strings.L("Taastan katkenud salvestust…");
        RescueClose.Visibility = System.Windows.Visibility.Collapsed;
        Show(panel.State);
        var service = new RecoveryService(folders);
        IReadOnlyList<RecoveryResult> results = await Task.Run(() => service.RecoverAllAsync(
            engine?.SessionDir, !Strings.Estonian, default));
        RescueBusy.Text = "";
        // Empty results add no line at all.
        foreach (var recovered in results.Where(r => !r.Empty))
        {
            if (recovered.DeliveredPath != null)
            {
                AddRescueNews(Strings.Lf("Taastasin katkenud salvestuse (%@ s)", recovered.DeliveredSeconds.ToString("F1", System.Globalization.CultureInfo.CurrentCulture)), System.IO.Path.GetFileName(recovered.DeliveredPath));
                if (recovered.PartsKept) { rescueLines.Add(Strings.L("Taastatud faili ei saanud täielikuks kinnitada, seepärast jätsin salvestuse algsed osad alles. Vaata fail üle; kui see on korras, võid osade kausta kustutada.")); }
            }
            else { rescueLines.Add(Strings.Lf("Katkenud salvestust ei õnnestunud taastada. Osad on alles kaustas %@", recovered.Session)); }
        }
        // Lines already in the box keep it open even when this run added none.
        if (rescueLines.Count == 0) { panel.RescueBoxVisible = false; }
        // Offered again only now, so the box cannot be closed while recovery runs.
        RescueClose.Visibility = System.Windows.Visibility.Visible;
        Show(panel.State);
    }

    private void OnCloseRescue(object sender, System.Windows.RoutedEventArgs e) { rescueLines.Clear(); rescueNews.Clear(); panel.RescueBoxVisible = false; Show(panel.State); }

    /// <summary>Adds lines to the rescue box and remembers them as recovery news.</summary>
    private void AddRescueNews(params string[] lines) { foreach (var l in lines) { rescueLines.Add(l); rescueNews.Add(l); } }

    /// <summary>Keeps in the rescue box only the lines RescueNews.KeepAtNextStart leaves of it, and forgets the news; an empty box goes away.</summary>
    private void DropRescueNews()
    {
        // Without news nothing changes, not even lines KeepAtNextStart would drop.
        if (rescueNews.Count == 0) { return; }
        var keep = RescueNews.KeepAtNextStart(rescueLines, rescueNews);
        rescueLines.Clear();
        foreach (var line in keep) { rescueLines.Add(line); }
        rescueNews.Clear();
        if (rescueLines.Count == 0) { panel.RescueBoxVisible = false; }
    }

    private void OnDoneAllApps(object sender, System.Windows.RoutedEventArgs e)
    {
        AppOnlyBox.IsChecked = false; DoneAllApps.Visibility = System.Windows.Visibility.Collapsed;
        AppLog.Write("sound: app-only off from the done view (row 441)");
        if (settings.SystemAudioApps.Count > 0)
        {
            RecordAllAppsFromNow("from the done view");
        }
    }

    private void LoadMonitors()
    {
        monitors = Monitors.All();
        MonitorBox.ItemsSource = monitors.Select(m => Strings.Lf("Ekraan %@", m.Number) + $"  ·  {m.Width} × {m.Height}").ToList();
        // The first monitor is selected here; RestoreSettings then moves to the saved one.
        MonitorBox.SelectedIndex = monitors.Count > 0 ? 0 : -1;
    }

    private MonitorInfo? SelectedMonitor =>
        MonitorBox.SelectedIndex >= 0 && MonitorBox.SelectedIndex < monitors.Count ? monitors[MonitorBox.SelectedIndex] : null;

    private void OnMonitorChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // An area belongs to the monitor it was picked on. Switching monitors, or having none
        // selected, drops it.
        if (SelectedMonitor?.Handle != areaMonitor) { area = null; }
        ShowArea();
        // A dropped area takes its armed frame and bar with it.
        RefreshAreaHud();
    }

    private void ShowArea()
    {
        AreaButton.Content = area == null
            ? Strings.L("Vali ala…")
            : Strings.L("Vali ala uuesti…");
        // For example, Left 100, Right 740, Top 50, Bottom 530 shows "640 × 480".
        AreaLabel.Text = area is { } a
            ? $"{a.Right - a.Left} × {a.Bottom - a.Top}  ·  {Strings.L("Suuruse muutmiseks lohista nurki või servi")}"
            : Strings.L("Ala on valimata");
    }

    private void OnPickArea(object sender, System.Windows.RoutedEventArgs e) { Error(null); PickArea(); }

    private void OnModeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectedIndex 1 is window mode and 2 is area mode here, while the other checks read
        // Mode.
        bool windowMode = ModeBox.SelectedIndex == ModeWindow;
        // The monitor choice shows only with more than one monitor.
        MonitorBox.Visibility = (Mode is RecordMode.Screen or RecordMode.Area) && monitors.Count > 1
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ShowModeLine();
        ShowCameraFileRows();
        AreaRow.Visibility = ModeBox.SelectedIndex == ModeArea ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ShowArea();
        // Leaving area mode disarms the area.
        if (ModeBox.SelectedIndex != ModeArea) { areaArmed = false; RefreshAreaHud(); }
        WindowBox.Visibility = AppOnlyBox.Visibility = windowMode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        if (windowMode)
        {
            // The list is reloaded with the current selection's handle so it can stay selected.
            // With no selection, zero is passed.
            LoadWindows((WindowBox.SelectedItem as WindowList.Entry)?.Handle ?? nint.Zero);
            Error(WindowBox.Items.Count == 0 ? Strings.L("Aknaid ei leitud") : null);
        }
        UpdateRecordEnabled();
        if (IsInitialized && DelayHint != null) { ShowPictureOptions(); } // OnModeChanged also runs while InitializeComponent is still building the window, before the picture options' controls exist
    }

    private async void OnRecord(object sender, System.Windows.RoutedEventArgs e)
    {
        // Record pressed during a countdown cancels it instead of starting a take.
        if (CancelRecordCountdown()) { return; }

        string? error = await StartRecordingAsync();
        // A start that returns no error leaves the error line as it is.
        if (error != null) { Error(error); }
    }

}
