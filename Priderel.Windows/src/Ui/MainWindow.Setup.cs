using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.Wave;
using Priderel.Core;
using Priderel.Windows.Capture;
using Priderel.Windows.Localization;
using Priderel.Windows.Native;
using Priderel.Windows.Rescue;

namespace Priderel.Windows.Ui;

public partial class MainWindow : Window, IScheduleHost
{
    private readonly DispatcherTimer appSoundTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private List<string> otherAppsPlaying = [];
    private List<string> otherPlayedInTake = [];
    private DateTime lastPlayingLook = DateTime.MinValue;
    private readonly DispatcherTimer diskTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private string languageNote = "";
    private List<LibraryItem> libraryItems = [];
    private readonly HashSet<string> libraryExpandedTakes = new(StringComparer.OrdinalIgnoreCase);
    // Files ticked in the library, remembered by path so a rebuild keeps them ticked.
    private readonly HashSet<string> librarySelected = new(StringComparer.OrdinalIgnoreCase);
    // Takes that the person asked to rescue. A take shows one percentage on screen;
    // per file would be five bars the person never sees at once.
    private readonly HashSet<string> libraryRepairing = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, double> libraryRescue = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TextBlock> libraryRescueLabels = new(StringComparer.OrdinalIgnoreCase);

    // The picture page: the countdown and the picture series.
    private readonly PictureCountdown countdown = new();
    private readonly DispatcherTimer countdownTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer seriesTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly PictureSeries series;
    private List<MarkupEditor> markupEditors = [];

    private readonly DispatcherTimer scheduleTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private List<MicCandidate> mics = [];
    private List<string> micIds = [];
    private DateTime? tested;
    private PanelState lastSoundState;
    private readonly DispatcherTimer levelTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };

    private readonly Dictionary<string, TextBlock> librarySubsLabels = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TextBlock> libraryEmbedLabels = new(StringComparer.OrdinalIgnoreCase);
    private string subtitleJobsShown = "";
    private readonly Dictionary<string, SubtitleWindow> subtitleWindows = new(StringComparer.OrdinalIgnoreCase);

    // Cameras beyond the one in RecordingTake stay in the box. The box changes with the
    // recording mode, so the extra cameras must survive that switch, and picking one of them.
    private List<TakeSource> extraCards = [];
    private readonly Dictionary<Guid, string> cardWindowTitles = [];

    // The area round in hand, until the last window picture has fully arrived.
    private string? takeFileOne;
    // The label an area take carries, until the take has been made from it.
    private string takeFileOneLabel = "";

    private List<AreaFrame> takeFrames = [];

    internal readonly AppFolders folders = new();

    private readonly PanelStateMachine panel = new();

    // The rescue notice: set once at start-up, when a file the engine started but never finished is found.
    private readonly System.Collections.ObjectModel.ObservableCollection<string> rescueLines = [];
    private readonly HashSet<string> rescueNews = [];

    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromMilliseconds(250) };

    // Pro video options. No Pro: 1080p at 30fps, and the buttons say which ones need Pro.
    private void OnVideoFps(object sender, RoutedEventArgs e)
    {
        // Setting IsChecked in ShowVideoOptions raises this event too; restoringVideo stops that
        // from being saved back as a choice. Only the pill being checked acts, not the one being
        // unchecked.
        if (restoringVideo || sender is not RadioButton { IsChecked: true } pill) return;
        // The tag goes through FrameRate.Sanitize before it is stored, so settings only ever hold
        // a rate it accepts.
        settings.Fps = FrameRate.Sanitize((int)pill.Tag);
        SaveSettings();
        AppLog.Write($"video: {settings.Fps} fps");
        ShowVideoOptions();
        RefreshSettingsWindow();
    }

    private void OnVideoCursor(object sender, RoutedEventArgs e)
    {
        if (restoringVideo) return;
        settings.ShowCursor = VideoCursorBox.IsChecked == true;
        SaveSettings();
        AppLog.Write("video: cursor " + (settings.ShowCursor ? "on" : "off"));
        ShowVideoOptions();
        RefreshSettingsWindow();
    }

    private void OnVideoExpanded(object sender, RoutedEventArgs e) => ShowVideoOptions();

    private void ShowVideoOptions()
    {
        // Returns while the video rows do not exist yet, so the call is harmless before they are
        // built.
        if (VideoQualityRow1 is null) return;
        var quality = ChosenQuality;
        var fps = EffectiveFps;
        var qualityName = Strings.L(VideoQualities.LabelKey(quality));
        var fpsName = Strings.Lf("%@ kaadrit sekundis", fps);
        var resolution = EffectiveResolution;
        var resolutionName = ResolutionLabel(resolution);
        VideoExpander.Header = Strings.L("Video") + "  ·  " + resolutionName + "  ·  " + qualityName + "  ·  " + fpsName;
        VideoResValue.Text = resolutionName;
        VideoCodecValue.Text = "H.264";
        var note = HevcNote();
        VideoCodecNote.Text = note;
        foreach (var pill in VideoCodecPills.Children.OfType<RadioButton>())
            if ((string)pill.Tag == "hevc")
                pill.ToolTip = Strings.L("HEVC (parem pilt sama suurusega)") + " — " + note;
        VideoQualityValue.Text = qualityName;
        VideoFpsValue.Text = fpsName;
        // Everything checked from here to the matching reset is a display of the current state,
        // not a click; the handlers skip it while restoringVideo is true.
        restoringVideo = true;
        VideoLongButton.IsChecked = IsLongRecordingPreset;
        foreach (var pill in VideoQualityRow1.Children.OfType<RadioButton>().Concat(VideoQualityRow2.Children.OfType<RadioButton>()))
        {
            pill.IsChecked = (string)pill.Tag == VideoQualities.Key(quality);
            pill.ToolTip = Per10MinText(VideoQualities.Parse((string)pill.Tag));
        }
        foreach (var pill in VideoFpsPills.Children.OfType<RadioButton>())
            pill.IsChecked = (int)pill.Tag == fps;
        foreach (var pill in VideoResPills.Children.OfType<RadioButton>())
        {
            var value = VideoResolutions.Parse((string)pill.Tag);
            pill.IsChecked = value == resolution;
            // Without Pro, a Pro-only resolution shows "Pro" instead of a size, because nothing at
            // that size would be recorded.
            pill.ToolTip = HighQualityAllowed || !VideoResolutions.NeedsPro(value) ? Per10MinText(quality, value) : "Pro";
        }
        restoringVideo = false;
        // What we will record is not always what the person asked for (no Pro: 1080p and 30fps).
        var limited = fps != FrameRate.Sanitize(settings.Fps) || resolution != ChosenResolution;
        VideoSizeLine.Text = (limited ? Strings.L("Ilma Pro-ta salvestatakse kuni 1080p ja 30 kaadrit sekundis (1440p ja kuni 4K on Pro).") + " " : "") + Per10MinText(quality);
        VideoSizeLine.Foreground = (Brush)FindResource(limited ? "Accent" : "Muted");
    }

    // "About 5.4 GB per 10 min", using the size the window/screen will really be.
    private string Per10MinText(VideoQuality q) => Per10MinText(q, EffectiveResolution);

    private string Per10MinText(VideoQuality q, VideoResolution r)
    {
        var (w, h) = CapturedSize();
        var (ow, oh) = VideoResolutions.OutputSize(w, h, r);
        var sound = MicBox.IsChecked == true || SystemBox.IsChecked == true;
        // 600 is seconds, so the estimate covers 10 minutes. Picture mode is estimated with no
        // frame size.
        if (Mode == RecordMode.Sound) return Strings.Lf("kuni %@ / 10 min", SizeEstimate.Text(SizeEstimate.Bytes(600, 0, true), Strings.LanguageCode));
        // Uses the output size after scaling, not the captured size. Sound is counted when either
        // the mic or computer sound is on.
        return Strings.Lf("kuni %@ / 10 min", SizeEstimate.Text(SizeEstimate.Bytes(600, ow, oh, EffectiveFps, q, sound), Strings.LanguageCode));
    }

    private (int, int) ExpectedOutputSize()
    {
        var (w, h) = CapturedSize();
        return VideoResolutions.OutputSize(w, h, EffectiveResolution);
    }

    private (int, int) CapturedSize()
    {
        if (Mode == RecordMode.Camera)
        {
            var c = camera;
            // Before a camera is open there is no real size, so 1280×720 stands in for the
            // estimate.
            return c is null ? (1280, 720) : (c.Width, c.Height);
        }
        // Index 1 is window mode. A window whose size cannot be read falls through to the monitor
        // size.
        if (ModeBox.SelectedIndex == ModeWindow && WindowBox.SelectedItem is WindowList.Entry w && WindowsShell.WindowSize(w.Handle) is (var ww, var wh)) return (ww, wh);
        // Index 2 is area mode. An empty or inverted area is ignored and the monitor size is used
        // instead.
        if (ModeBox.SelectedIndex == ModeArea && area is { } a && a.Right > a.Left && a.Bottom > a.Top) return (a.Right - a.Left, a.Bottom - a.Top);
        var m = SelectedMonitor ?? monitors.FirstOrDefault();
        // With no monitor known at all, 1920×1080 keeps the estimate from dividing by or showing
        // zero.
        return m is null ? (1920, 1080) : (m.Width, m.Height);
    }

    private RecordMode Mode => RecordModes.FromIndex(ModeBox.SelectedIndex);

    public MainWindow()
    {
        // series is readonly, so it is built here. The clock lambda is only read later, when the
        // series runs.
        series = new PictureSeries(() => seriesClock.Elapsed.TotalSeconds, FreeBytes);
        settings = AppSettings.Load(folders.SessionsRoot);
        PanelLook.Apply(PanelThemes.Parse(settings.Theme));
        InitializeComponent();
        InitSettingsWindow();
        InitLanguage();
        ApplyTexts();
        // The version this running copy shows in its title bar.
        if (typeof(MainWindow).Assembly.GetName().Version is { } v)
            Title = v.Build > 0 ? $"Wholetake {v.Major}.{v.Minor}.{v.Build}" : $"Wholetake {v.Major}.{v.Minor}";
        RescueLines.ItemsSource = rescueLines;
        // Title is a WPF dependency property and may only be read on the UI thread, so it and the
        // language note are copied to locals before Task.Run.
        var launched = Title;
        var languageLine = languageNote;
        // Log setup and the exe migration run off the UI thread so start-up does not wait on the
        // disk.
        Task.Run(() =>
        {
            AppLog.Init(folders);
            AppLog.Write("launch " + launched);
            AppLog.Write(languageLine);
            if (folders.Migration?.LogLine is { Length: > 0 } moved) AppLog.Write(moved);
            LoginStart.MigrateLegacyExe();
        });
        // Runs only while recording or paused: Show starts and stops it. A quarter-second tick
        // keeps the shown duration and the auto-stop checks close to real time.
        clock.Tick += (_, _) =>
        {
            // With no engine the duration reads 0:00:00.
            DurationValue.Text = Format(engine?.RecordedSeconds ?? 0);
            CheckAutoStop();
            CheckEndTime();
            CheckDisk();
            UpdateTray();
            RefreshAreaHud();
        };
        InitBackup();
        // Cameras are loaded first, then the rescue, then the backup; each waits for the one
        // before.
        Loaded += async (_, _) =>
        {
            await LoadCamerasAsync();
            await RecoverOnLaunchAsync();
            await AutoBackupIfDueAsync();
        };
        Closed += (_, _) =>
        {
            if (!skipSaveOnClose) SaveSettings();
            hotkeys?.Dispose();
            StopCamera();
            areaFrame?.Close();
            CloseAreaBar();
            CloseCountdownOverlay();
            // Gives back the keep-awake request so the PC can sleep again after the app closes.
            WindowsShell.KeepAwake(false);
        };
        watchTimer.Tick += (_, _) => WatchWindow();
        InitPictures();
        InitSchedule();
        InitTakes();
        InitSound();
        InitApps();
        InitAppSound();
        InitDiskCheck();
        InitSafeguards();
        InitTray();
        InitOverlays();
        InitSubtitles();
        OwnWindows.KeepOutOfCapture(this); // this window never ends up in its own recordings
        LayoutAudit.Attach(this, "");
        InitPanelOptions();
        SourceInitialized += (_, _) => CreateHotkeys(); // shortcuts need the window handle
        // Every later panel change also goes through Show, which keeps the record button, tray and
        // overlays in step.
        Show(PanelState.Ready);
    }

    private void ApplyTexts()
    {
        ModeBox.ItemsSource = RecordModes.Order.Select(m => Strings.L(RecordModes.LabelKey(m))).ToList();
        LoadMonitors();
        RestoreSettings();
        MicBox.Content = Strings.L("Mikrofon");
        SystemBox.Content = Strings.L("Arvuti heli");
        Wrapped(AppOnlyBox, Strings.L("Ainult valitud akna rakenduse heli"));
        UpdateAppsRow();
        RecordButton.Content = Strings.L("●  Salvesta");
        ProtectedLine.Text = Strings.L("Kaitstud: tükid lähevad kettale iga sekundi järel");
        DurationLabel.Text = Strings.L("Kestus");
        StopButton.Content = Strings.L("■  Lõpeta");
        PausedLine.Text = Strings.L("Paus: kõik seni salvestatu on kettal");
        SavingText.Text = Strings.L("Panen faili kokku…");
        DoneTitle.Text = Strings.L("Valmis");
        NewButton.Content = Strings.L("Uus salvestus");
        ApplyDoneTexts();
        ApplyThemeButton();
        RescueClose.Content = Strings.L("Sulge teade");
        DoneAllApps.Content = Strings.L("Salvesta edaspidi kõigi rakenduste heli");
        ApplyAppSoundTexts();
        CameraLabel.Text = Strings.L("Kaamera");
        CameraFileBox.Content = Strings.L("Kaamera eraldi failina") + "  " + Strings.L("(Pro)");
        ApplyBubbleTexts();
        CameraMicBox.Content = Strings.L("Ka mikrofon siia");
        CameraBox.ItemsSource = new[] { Strings.L("Kaamerat ei ole valitud") };
        CameraBox.SelectedIndex = 0;
        ApplyPictureTexts();
        ApplyFileNameTexts();
        ApplyScheduleTexts();
        ApplySettingsTexts();
        ApplyLibraryTexts();
        ApplyRecordToolTexts();
        ApplyOverlayTexts();
        ApplySafeguardTexts();
        ApplyVideoTexts();
        RestoreRecordTools();
        RestoreVideoOptions();
        ApplySoundTexts();
    }

    static void Wrapped(CheckBox box, string text)
    {
        box.Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        // The content is a TextBlock rather than a string, so screen readers need the name set
        // explicitly.
        AutomationProperties.SetName(box, text);
    }

    /// <summary>
    /// Negative values show as 0:00:00. Example: 3725 seconds gives "1:02:05".
    /// </summary>
    static string Format(double seconds) => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture);

    private void Show(PanelState s)
    {
        // A running picture series hides the ready panel whatever s is.
        var seriesRunning = this.series.IsRunning;
        ReadyPanel.Visibility = s == PanelState.Ready && !seriesRunning ? Visibility.Visible : Visibility.Collapsed;
        SeriesPanel.Visibility = seriesRunning ? Visibility.Visible : Visibility.Collapsed;
        LivePanel.Visibility = s is PanelState.Recording or PanelState.Paused ? Visibility.Visible : Visibility.Collapsed;
        SavingPanel.Visibility = s == PanelState.Saving ? Visibility.Visible : Visibility.Collapsed;
        DonePanel.Visibility = s == PanelState.Done ? Visibility.Visible : Visibility.Collapsed;
        LiveStatus.Text = s == PanelState.Paused ? Strings.L("Pausil") : Strings.L("Salvestab");
        PauseButton.Content = s == PanelState.Paused ? Strings.L("▶  Jätka") : Strings.L("❚❚  Paus");
        UpdateHotkeyTips();
        PausedLine.Visibility = s == PanelState.Paused ? Visibility.Visible : Visibility.Collapsed;
        RescueBox.Visibility = panel.RescueBoxVisible ? Visibility.Visible : Visibility.Collapsed;
        RescueBoxOrHiddenPanel();
        if (s is PanelState.Recording or PanelState.Paused) clock.Start(); else clock.Stop();
        LiveCameraLine.Visibility = engine is { RecordsCameraFile: true } && s is PanelState.Recording or PanelState.Paused ? Visibility.Visible : Visibility.Collapsed;
        LiveCameraLine.Text = Strings.Lf("Kaamera eraldi: %@", camera is null ? "" : $"{camera.Width}×{camera.Height}") + (engine?.CameraFileHasMic == true && engine.CameraMicProblem is null ? " · " + Strings.L("mikrofon") : "");
        if (s is PanelState.Recording or PanelState.Paused) ShowLiveTake(); else LiveTakeLines.Visibility = Visibility.Collapsed;
        // The library is reloaded only once the window has loaded; the first Show, from the
        // constructor, skips it.
        if (s == PanelState.Ready) { RefreshTakesLater(); if (IsLoaded) ReloadLibrary(); }
        UpdateRecordEnabled();
        ShowScheduleState();
        RefreshSettingsWindow();
        UpdateTray();
        UpdateOverlay(s);
        RefreshAreaHud();
        // A take just ended, by the timer or from the tray; the camera's recording lamp ends with it, not only on the stop button.
        if (s == PanelState.Done && lastSoundState != PanelState.Done) CameraOffAtEnd();
        ShowSound(s);
        RefreshAppSoundCheckLater();
    }

    bool WindowMode => ModeBox.SelectedIndex == ModeWindow;

    bool WindowChosen()
    {
        if (WindowBox.SelectedItem is not WindowList.Entry w) return false;
        // The target must be among the windows in the box: ItemsSource can change while the box is open.
        var boxed = (WindowBox.ItemsSource as IEnumerable<WindowList.Entry>)?.Select(e => e.Handle.ToInt64()) ?? [];
        // Being in the box is not enough: the window must also still exist now.
        return WindowRules.WindowChosen(w.Handle.ToInt64(), boxed) && WindowsShell.Exists(w.Handle);
    }

    // "Salvesta" is lit only when there is a chosen, sensible target for this mode, the
    // engine is idle, and no countdown is running. Pick button, settings changes, begin and
    // stop all end in Show, so the button follows the panel state — but a countdown runs in
    // place, with no panel change — so it re-checks here.
    bool CanRecordNow => panel.Can(PanelCommand.Start) && engine == null && !series.IsRunning && !countdown.IsRunning && recordCountdownLeft == null;

    void UpdateRecordEnabled()
    {
        var can = WindowRules.RecordButtonEnabled(CanRecordNow, WindowMode, WindowChosen());
        RecordButton.IsEnabled = can && TakeReadyNow;
        ShotButton.IsEnabled = StartSeriesButton.IsEnabled = can;
        // Under the button: the record countdown, or why the button is off.
        RecordHint.Text = recordCountdownLeft is { } left ? Strings.Lf("Salvestus algab %@ s pärast · Esc tühistab", left)
            : WindowMode && !WindowChosen() ? Strings.L("Vali enne aken, mida salvestada.")
            : !TakeReadyNow ? Strings.L("Vali kõigepealt pilt: ala, aken või kogu ekraan")
            : "";
        RecordHint.Visibility = RecordHint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // Lists the visible application windows, keeping the chosen one.
    void LoadWindows(IntPtr keep)
    {
        // Excludes this process, so the app's own windows can never be picked as a target.
        var list = WindowList.Visible().Where(w => w.ProcessId != Environment.ProcessId /* our own windows: this settings window and the overlays */).ToList();
        WindowBox.ItemsSource = list;
        // When keep is not in the new list, FindIndex gives -1 and the box is left with no choice.
        // IntPtr.Zero therefore clears it.
        WindowBox.SelectedIndex = list.FindIndex(w => w.Handle == keep);
        WindowBox.ToolTip = Strings.Lf("%@ akent", list.Count);
    }

    // Refresh the list each time it opens, keeping the current choice.
    void OnWindowListOpened(object? sender, EventArgs e) => LoadWindows(WindowBox.SelectedItem is WindowList.Entry w ? w.Handle : IntPtr.Zero);

    void OnWindowChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes during start-up come from restoring the box; only later ones clear a
        // shown error.
        if (IsLoaded)
            Error(null);
        UpdateRecordEnabled();
    }

    // What to show for a window: its own title first, and only without one its executable name.
    string WindowName(WindowList.Entry w)
        => string.IsNullOrWhiteSpace(w.Title) ? WindowsShell.ProcessExe(w.ProcessId) : w.Title;

    // What is wrong with the chosen window at the moment the person presses Salvesta, or null when
    // everything is in order. When the chosen window is gone, the box is refreshed anyway:
    // the one to choose was not there a moment ago and is now.
    private string? WindowProblemText()
    {
        var w = WindowBox.SelectedItem as WindowList.Entry;
        // The window must be both selected and still listed in the box to count as chosen.
        var boxed = w != null && (WindowBox.ItemsSource as IEnumerable<WindowList.Entry>)?.Any(e => e.Handle == w.Handle) == true;
        switch (WindowRules.AtStart(boxed, w != null && WindowsShell.Exists(w.Handle), w != null && WindowsShell.Minimised(w.Handle)))
        {
            case WindowProblem.NoWindow: return Strings.L("Vali enne aken, mida salvestada.");
            case WindowProblem.Gone:
                // IntPtr.Zero refreshes the list and drops the closed window as the choice.
                LoadWindows(IntPtr.Zero);
                return Strings.L("Valitud aken suleti. Vali uus aken ja vajuta uuesti Salvesta.");
            case WindowProblem.Minimised: return Strings.Lf("Aken „%@“ on minimeeritud: salvestus jääks mustaks. Too aken ette (klõpsa sellel tegumiribal) ja vajuta uuesti Salvesta.", WindowName(w!));
            default: return null;
        }
    }
}
