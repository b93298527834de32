using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Priderel.Core;
using Priderel.Windows.Capture;
using Priderel.Windows.Localization;
using Priderel.Windows.Native;
using Priderel.Windows.Rescue;
using UiMessageBox = System.Windows.MessageBox;

namespace Priderel.Windows.Ui;

public partial class MainWindow
{
    // The system-tray icon: what Wholetake is doing right now, one glance away.
    private void InitTray()
    {
        ShowInTaskbar = settings.ShowInTaskbar;
        // A window minimised with no taskbar button could not be got back otherwise.
        StateChanged += (_, _) =>
        {
            // Set back to Normal before hiding, so the window is not left minimised when it is
            // next shown; ShowPanel would otherwise have to undo the minimise as well.
            if (WindowState == WindowState.Minimized && PanelShell.MinimiseHides(settings.ShowInTaskbar))
            {
                WindowState = WindowState.Normal;
                HidePanel("minimised without a taskbar button");
            }
        };
        // The tray follows the panel's visibility.
        IsVisibleChanged += (_, _) => UpdateTray();
        // Without a tray icon the app keeps running and tray stays null. UpdateTray then returns
        // at once, and the Closed handler skips disposal.
        try
        {
            tray = new TrayIcon();
            tray.Clicked += OnTrayClicked;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Write("tray icon not available: " + ex.Message);
            tray = null;
        }
        // An open tray menu is closed before the icon it belongs to is disposed.
        Closed += (_, _) => { trayMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false); tray?.Dispose(); tray = null; };
        UpdateTray();
    }

    // Something other than a recording holds the capture, or a repair is running.
    private bool Busy => !(panel.State == PanelState.Recording || panel.State == PanelState.Paused)
        && (!CanRecordNow || recovering);

    /// <summary>
    /// Paused counts as recording, so the tray and menu treat a paused take as still running.
    /// </summary>
    private bool RecordingNow => panel.State == PanelState.Recording || panel.State == PanelState.Paused;

    // Visible and not minimised.
    private bool PanelShown => IsVisible && WindowState != WindowState.Minimized;

    // The localized schedule line for the tray. Null when nothing is armed. Used by the tooltip AND the menu item.
    private string? ScheduleText()
    {
        // Nothing is shown unless a schedule exists, is armed and has a time.
        if (schedule == null || !schedule.IsScheduled || schedule.At is not { } at)
        {
            return null;
        }
        var (key, args) = ScheduleWords.Label(at, DateTime.Now, Strings.LanguageCode);
        return Strings.Lf(key, args);
    }

    private void UpdateTray()
    {
        if (tray == null)
        {
            return;
        }
        var recording = RecordingNow;
        var paused = panel.State == PanelState.Paused;
        var scheduleText = ScheduleText();
        var mark = TrayLook.Mark(recording, paused, Busy, scheduleText != null);
        var labelKey = TrayLook.LabelKey(mark);
        // The "Wholetake" label is used as it stands, without a lookup. The ! relies on
        // TrayLook.Mark giving Scheduled only when it was told a schedule line exists.
        var tip = mark == TrayMark.Scheduled
            ? Strings.Lf(labelKey, scheduleText!)
            : labelKey == "Wholetake"
                ? labelKey
                : Strings.L(labelKey);
        var tooltip = TrayLook.Tip(tip, recording, settings.DurationInTray, engine?.RecordedSeconds ?? 0);
        // The icon is rebuilt only when the mark changes; otherwise only the tooltip is updated.
        if (trayMark != mark || !tray.Shown)
        {
            trayMark = mark;
            tray.Set(TrayArt.Make(mark), tooltip);
            TrayTestLog($"MARK {mark}");
            // Only when a test log path is set: a PNG of the new mark is written beside the log.
            if (!string.IsNullOrEmpty(trayLog))
            {
                try
                {
                    File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(trayLog)!, $"tray-mark-{mark}-{TrayArt.Size}px.png"),
                        TrayArt.Png(mark, TrayArt.Size));
                }
                catch (IOException)
                {
                    // a transient lock
                }
            }
        }
        else
        {
            tray.SetTip(tooltip);
        }
        // The tip is logged only when it changes, so the log holds transitions rather than every
        // refresh.
        if (tooltip != trayTip)
        {
            trayTip = tooltip;
            TrayTestLog("TIP " + tooltip);
        }
    }

    // A click on the tray icon cancels a running picture timer; otherwise it opens the menu, which mirrors the main
    // panel's primary controls.
    private void OnTrayClicked(int x, int y)
    {
        // While a picture timer runs, a click only cancels it; no menu opens.
        if (countdown.IsRunning)
        {
            countdown.Cancel();
            ShowCountdown();
            AppLog.Write("tray: picture timer cancelled");
            return;
        }
        // Kept so a later monitor choice (TrayMonitor) uses the monitor under this click.
        trayPoint = new Point(x, y);
        var recording = RecordingNow;
        var paused = panel.State == PanelState.Paused;
        var busy = Busy;
        var seriesRunning = series.IsRunning;
        var saved = series.Saved;
        var scheduleText = ScheduleText();
        var shareable = LatestToShare() != null;
        // The menu is built from a snapshot taken now and does not update while it is open. Repair
        // is offered only when nothing is recording and nothing is busy.
        var state = new TrayState(recording, paused, busy, seriesRunning, saved, scheduleText, PanelShown,
            !recording && !busy && Repairable(),
            shareable,
            recording && screenOverlay is { Active: true },
            screenOverlay?.Drawing == true);
        // Any menu still open is closed before the new one replaces it.
        var menu = trayMenu;
        if (menu != null)
        {
            menu.IsOpen = false;
        }
        menu = new ContextMenu();
        AutomationProperties.SetAutomationId(menu, "TrayMenu");
        var names = new List<string>();
        foreach (var item in TrayMenu.Build(state))
        {
            if (item.IsSeparator)
            {
                menu.Items.Add(new Separator());
                continue;
            }
            // A PicturesText argument becomes the localized picture-count phrase; other arguments
            // pass through unchanged.
            string text = Strings.Lf(item.Key, item.Args.Select<object, object>(a => a is PicturesText p ? Pictures(p.Count) : a).ToArray());
            // A TextBlock rather than Header=string: WPF reads an underscore as an access key marker, so no label could
            // otherwise show one.
            var entry = new MenuItem { Header = new TextBlock { Text = text }, IsEnabled = item.Enabled, Tag = item.Id };
            AutomationProperties.SetAutomationId(entry, item.Id);
            AutomationProperties.SetName(entry, text);
            var id = item.Id;
            // Deferred so the menu click finishes and the menu closes before the action opens a
            // picker, a dialog or closes the window.
            entry.Click += (_, _) => Dispatcher.BeginInvoke(() => RunTrayItem(id));
            menu.Items.Add(entry);
            names.Add(item.Id + "=" + (item.Enabled ? "1" : "0") + "=" + text);
        }
        TrayTestLog("MENU " + string.Join(" | ", names));
        // Tray coordinates are physical pixels and the menu offset is in device-independent units.
        // Example: at a DpiScaleX of 1.5, x = 1500 becomes an offset of 1000.
        var dpi = VisualTreeHelper.GetDpi(this);
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint;
        menu.HorizontalOffset = x / dpi.DpiScaleX;
        menu.VerticalOffset = y / dpi.DpiScaleY;
        // Only clears the field when it still holds this menu, so an older menu closing late
        // cannot drop the newer one.
        menu.Closed += (_, _) => { if (trayMenu == menu) { trayMenu = null; } };
        // A menu in the background never hears of a click beside it and stays open: the click on the
        // icon lets this process take the foreground.
        menu.Opened += (_, _) => { if (PresentationSource.FromVisual(menu) is System.Windows.Interop.HwndSource popup) Win32.SetForegroundWindow(popup.Handle); };
        trayMenu = menu;
        menu.IsOpen = true;
    }

    // A damaged take left in any session folder, other than the one being recorded now.
    private bool Repairable()
    {
        try
        {
            // The session being recorded now is excluded. A folder that cannot be read makes the
            // whole answer false.
            return folders.AllSessionRoots.Any(r => RecoveryScanner.Repairable(r, engine?.SessionDir).Count > 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private void RunTrayItem(string id)
    {
        AppLog.Write("tray menu: " + id);
        TrayTestLog("RUN " + id);
        switch (id)
        {
            case "menu.stopSeries":
                series.Stop(SeriesEnd.User);
                return;
            case "menu.photoArea":
                TrayCaptureArea(false);
                return;
            case "menu.videoArea":
                TrayCaptureArea(true);
                return;
            case "menu.photoScreen":
                TrayPhotoScreen();
                return;
            // Stop and record share one handler, which decides from the current state rather than
            // from the label that was clicked.
            case "menu.stop":
            case "menu.record":
                TrayRecordOrStop();
                return;
            case "menu.pause":
                OnPauseResume(this, new RoutedEventArgs());
                return;
            case "menu.draw":
                ToggleDrawingFromAnywhere();
                return;
            case "menu.cancelSchedule":
                OnCancelSchedule(this, new RoutedEventArgs());
                return;
            case "menu.panel":
                if (PanelShown)
                {
                    HidePanel("menu");
                    return;
                }
                ShowPanel();
                return;
            case "menu.library":
                ShowPanel();
                OpenLibrarySection();
                return;
            case "menu.share":
                var latest = LatestToShare();
                if (latest != null)
                {
                    ShareFileAsync(latest, "tray");
                    return;
                }
                // The take found when the menu was built may be gone by now; a beep says nothing
                // was shared.
                System.Media.SystemSounds.Beep.Play();
                return;
            case "menu.recover":
                _ = TrayRecoverAsync();
                return;
            case "menu.settings":
                ShowPanelIfNothingElse();
                OpenSettings(null, null);
                return;
            case "menu.quit":
                if (!PanelShown)
                {
                    ShowPanel();
                }
                Close();
                break;
        }
    }

    private void ShowPanelIfNothingElse()
    {
        if (!PanelShown && !RecordingNow)
        {
            ShowPanel();
        }
    }

    // A running series is the panel's to stop; otherwise one item records or stops.
    private void TrayRecordOrStop()
    {
        // A running series is not stopped from here; the panel is brought up instead.
        if (series.IsRunning)
        {
            ShowPanel();
            return;
        }
        if (RecordingNow)
        {
            OnStop(this, new RoutedEventArgs());
            return;
        }
        // Any state other than Idle or Done does nothing.
        if (panel.State == PanelState.Ready || panel.State == PanelState.Done)
        {
            OnRecord(this, new RoutedEventArgs());
        }
    }

    private async Task TrayRecoverAsync()
    {
        // The panel is shown first, even when the repair then does not run.
        ShowPanel();
        if (RecordingNow || Busy)
        {
            return;
        }
        ClearRepairOffer();
        // While this is set, Busy is true, so the tray mark and menu treat the capture as taken.
        // The finally block clears it even if the repair throws.
        recovering = true;
        UpdateTray();
        try
        {
            await RecoverFoundAsync();
        }
        finally
        {
            recovering = false;
            UpdateTray();
            UpdateRecordEnabled();
        }
    }

    private Priderel.Windows.Native.MonitorInfo TrayMonitor()
    {
        var under = Win32.MonitorFromPoint(new Win32.POINT { X = (int)trayPoint.X, Y = (int)trayPoint.Y }, 2);
        // Falls back to the selected monitor, then to the first. monitors.First throws on an empty
        // list, so callers check monitors.Count first.
        return monitors.FirstOrDefault(m => m.Handle == under) ?? SelectedMonitor ?? monitors.First();
    }

    private void TrayPhotoScreen()
    {
        // A beep instead of a capture when a timer already runs, capture is unavailable or no
        // monitor is known.
        if (countdown.IsRunning || !CanRecordNow || monitors.Count == 0)
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        // The monitor under the click, taken now.
        var m = TrayMonitor();
        Error(null);
        StartCountdown(CaptureTarget.ForMonitor(m.Handle), () => TakePictureAsync(CaptureTarget.ForMonitor(m.Handle)));
    }

    private void TrayCaptureArea(bool video)
    {
        if (!CanRecordNow || monitors.Count == 0)
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        // The picker opens on the clicked monitor, and a clicked region is a region of THAT monitor: not whatever monitor
        // the panel last had selected.
        var m = TrayMonitor();
        var panelShown = PanelShown;
        // Hidden so the panel is neither over the picker nor in the capture. It comes back on
        // cancel and after a pick.
        if (panelShown) { HidePanel("area picker"); }   // the screen must be free
        // The last area is offered again only for video, and only when it was drawn on this same
        // monitor.
        var picker = new AreaPicker(m, video && area != null && areaMonitor == m.Handle ? area : null,
            video ? Strings.L("Lohista hiirega ala, mida videosse salvestada · Esc tühistab") : Strings.L("Lohista hiirega ala — pilt tehakse, kui hiirenupu lahti lased · Esc tühistab"),
            video ? Strings.L("Salvesta video") : Strings.L("Pildista"),
            !video);
        picker.ShowDialog();
        var r = picker.Result;
        if (r == null)
        {
            if (panelShown) { ShowPanel(); }
            return;
        }
        if (video)
        {
            // The panel's monitor choice follows the picked monitor, so the saved area and its
            // monitor agree.
            var index = monitors.ToList().FindIndex(x => x.Handle == m.Handle);
            if (index >= 0)
            {
                MonitorBox.SelectedIndex = index;
            }
            area = r.Value;
            areaMonitor = m.Handle;
            ModeBox.SelectedIndex = ModeArea;
            SaveSettings();
            ShowArea();
            if (panelShown) { ShowPanel(); }
            // Recording starts only after the area, its monitor and the mode are saved and shown.
            OnRecord(this, new RoutedEventArgs());
        }
        else
        {
            // For a still, the panel comes back before the countdown.
            if (panelShown) { ShowPanel(); }
            var target = CaptureTarget.ForArea(m.Handle, r.Value);
            Error(null);
            StartCountdown(target, () => TakePictureAsync(target));
        }
    }

    private void RescueBoxOrHiddenPanel()
    {
        // A damaged take is salvageable, and a window the user closed is not a reason to hide that fact.
        if (IsLoaded && panel.RescueBoxVisible && !PanelShown && !RecordingNow)
        {
            ShowPanel();
        }
    }

    // Raise the window and give it the keyboard.
    internal void ShowPanel()
    {
        // Shown first, then restored from minimised, then activated; Activate on a hidden or
        // minimised window would not bring it forward.
        if (!IsVisible)
        {
            Show();
        }
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        TrayTestLog("PANEL shown");
    }

    // Give the desktop back while a recording keeps running; the tray brings it up again.
    private void HidePanel(string why)
    {
        // Hiding an already hidden panel does nothing and writes no log line.
        if (!IsVisible)
        {
            return;
        }
        Hide();
        AppLog.Write("panel hidden: " + why);
        TrayTestLog("PANEL hidden " + why);
    }

    // The Settings toggle applied straight away; no dialog opens for it and nothing has to restart.
    internal void ApplyTaskbarSetting()
    {
        ShowInTaskbar = settings.ShowInTaskbar;
        SaveSettings();
        AppLog.Write("settings: taskbar button " + (settings.ShowInTaskbar ? "on" : "off"));
    }

    // A test log of the tray's states; silent unless a log path is set.
    private static void TrayTestLog(string line)
    {
        if (string.IsNullOrEmpty(trayLog))
        {
            return;
        }
        try
        {
            // Invariant culture and millisecond time, so log lines read the same in every
            // language.
            File.AppendAllText(trayLog, DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + line + Environment.NewLine);
        }
        catch (IOException)
        {
            // a transient lock; the next line will do
        }
    }

    // The video-options block: quality, resolution, codec, frame rate and the cursor.
    private Core.VideoQuality ChosenQuality => Priderel.Core.VideoQualities.Parse(settings.Quality);

    // Pro gates the high-quality presets.
    private bool HighQualityAllowed => Licensing.ProAccess.Allows(Licensing.ProFeature.HighQuality);

    /// <summary>
    /// The frame rate and the Pro decision together, for every screen the rate appears on.
    /// </summary>
    private int EffectiveFps => Priderel.Core.FrameRate.Effective(settings.Fps, HighQualityAllowed);

    /// <summary>The asked-for size, and the size allowed with or without Pro.</summary>
    private VideoResolution ChosenResolution => Priderel.Core.VideoResolutions.Parse(settings.Resolution);
    private VideoResolution EffectiveResolution => Priderel.Core.VideoResolutions.Effective(ChosenResolution, HighQualityAllowed);

    /// <summary>
    /// Until the probe finishes, the HEVC encoder is taken as present.
    /// </summary>
    internal static string HevcNote() => Strings.L(Priderel.Core.VideoCodec.NoteKey(Priderel.Core.VideoCodec.Choose(true, hevcEncoderPresent ?? true, false).Item2));

    // "Long recording" is H.264 at 15 fps: the preset, not a third setting.
    internal bool IsLongRecordingPreset => Core.LongRecording.IsPreset(ChosenQuality, Core.FrameRate.Sanitize(settings.Fps));

    // The preset is one decision and the panel shows that: quality and frame rate change together.
    internal void ApplyLongRecordingPreset()
    {
        // Quality and frame rate are set together and saved once, so the preset is never half
        // applied.
        settings.Quality = Priderel.Core.VideoQualities.Key(Core.VideoQuality.Tiny);
        settings.Fps = Core.LongRecording.Fps;
        SaveSettings();
        AppLog.Write("video: long-recording preset (tiny, 15 fps, H.264)");
        ShowVideoOptions();
        RefreshSettingsWindow();
    }

    internal void ChooseResolution(VideoResolution r)
    {
        settings.Resolution = VideoResolutions.Key(r);
        SaveSettings();
        AppLog.Write("video: resolution " + settings.Resolution);
        ShowVideoOptions();
        RefreshSettingsWindow();
    }

    /// <summary>The label every copy of a resolution shows, translated where a language carries it.</summary>
    internal static string ResolutionLabel(VideoResolution r) =>
        VideoResolutions.Translated(r) ? Strings.L(Priderel.Core.VideoResolutions.LabelKey(r)) : Priderel.Core.VideoResolutions.LabelKey(r);

    private void ApplyVideoTexts()
    {
        VideoQualityLabel.Text = Strings.L("Kvaliteet");
        VideoLongButton.Content = Strings.L("Pikk salvestus: väikseim fail (15 kaadrit)");
        VideoResLabel.Text = Strings.L("Eraldusvõime");
        VideoResPills.Children.Clear();
        foreach (var r in Priderel.Core.VideoResolutions.All)
        {
            // Pro-only sizes stay listed, marked " Pro", when Pro is not allowed.
            var locked = !HighQualityAllowed && Priderel.Core.VideoResolutions.NeedsPro(r);
            var pill = new RadioButton
            {
                Content = locked ? ResolutionLabel(r) + " Pro" : ResolutionLabel(r),
                Tag = Priderel.Core.VideoResolutions.Key(r),
                GroupName = "vres",
                Style = (Style)FindResource("Pill"),
                MinWidth = 56,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            AutomationProperties.SetAutomationId(pill, "VideoRes_" + Priderel.Core.VideoResolutions.Key(r));
            pill.Checked += OnVideoResolution;
            VideoResPills.Children.Add(pill);
        }
        VideoCodecLabel.Text = Strings.L("Koodek");
        VideoCodecPills.Children.Clear();
        var h264 = new RadioButton { Content = "H.264", Tag = "h264", GroupName = "vcodec", Style = (Style)FindResource("Pill"), MinWidth = 56, HorizontalContentAlignment = HorizontalAlignment.Center, IsChecked = true, ToolTip = Strings.L("H.264 (sobib igale poole)") };
        AutomationProperties.SetAutomationId(h264, "VideoCodec_h264");
        // HEVC is listed but always disabled here, and H.264 is always checked.
        var hevc = new RadioButton { Content = "HEVC", Tag = "hevc", GroupName = "vcodec", Style = (Style)FindResource("Pill"), MinWidth = 56, HorizontalContentAlignment = HorizontalAlignment.Center, IsEnabled = false };
        AutomationProperties.SetAutomationId(hevc, "VideoCodec_hevc");
        // WPF hides tooltips on disabled controls; this keeps the greyed pill's tooltip reachable.
        ToolTipService.SetShowOnDisabled(hevc, true);
        VideoCodecPills.Children.Add(h264);
        VideoCodecPills.Children.Add(hevc);
        VideoFpsLabel.Text = Strings.L("Kaadrisagedus");
        Wrapped(VideoCursorBox, Strings.L("Näita kursorit"));
        VideoQualityRow1.Children.Clear();
        VideoQualityRow2.Children.Clear();
        foreach (var qc in Priderel.Core.VideoQualities.All)
        {
            var pill = new RadioButton { Content = Strings.L(Priderel.Core.VideoQualities.LabelKey(qc)), Tag = Priderel.Core.VideoQualities.Key(qc), GroupName = "vquality", Style = (Style)FindResource("Pill"), MinWidth = 150, HorizontalContentAlignment = HorizontalAlignment.Center };
            AutomationProperties.SetAutomationId(pill, "VideoQuality_" + Priderel.Core.VideoQualities.Key(qc));
            pill.Checked += OnVideoQuality;
            (qc is Core.VideoQuality.Tiny or Core.VideoQuality.Normal ? VideoQualityRow1 : VideoQualityRow2).Children.Add(pill);
        }
        VideoFpsPills.Children.Clear();
        foreach (var fps in Priderel.Core.FrameRate.Choices)
        {
            // Above 30 fps needs Pro; 30 itself does not.
            var locked = !HighQualityAllowed && fps > FrameRate.FreeMax;
            var pill = new RadioButton
            {
                Content = locked ? $"{fps} Pro" : fps.ToString(CultureInfo.InvariantCulture),
                Tag = fps,
                GroupName = "vfps",
                Style = (Style)FindResource("Pill"),
                MinWidth = 44,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                ToolTip = fps == 15 ? Strings.L("15 kaadrit sekundis (slaidid, koolitus)") : Strings.Lf("%@ kaadrit sekundis", fps)
            };
            AutomationProperties.SetAutomationId(pill, $"VideoFps_{fps}");
            pill.Checked += OnVideoFps;
            VideoFpsPills.Children.Add(pill);
        }
    }

    private void RestoreVideoOptions()
    {
        if (hevcEncoderPresent is null)
        {
            // Probed once, off the UI thread: the enumeration starts Media Foundation.
            _ = Task.Run(() =>
            {
                bool present;
                // Media Foundation is started before the encoders are enumerated. Any failure
                // except running out of memory counts as no HEVC encoder.
                try { Encoding.MediaFoundationRuntime.Start(); present = Encoding.HevcSupport.Encoders().Count > 0; }
                catch (Exception ex) when (ex is not OutOfMemoryException) { present = false; }
                hevcEncoderPresent = present;
                AppLog.Write("video: HEVC encoder " + (present ? "present" : "none") + "; parts stay H.264 (fragmented sink refuses HEVC)");
                // The probe runs on a worker thread, so the refresh goes back through the
                // Dispatcher.
                Dispatcher.BeginInvoke(() => { ShowVideoOptions(); RefreshSettingsWindow(); });
            });
        }
        // The audio choices change what the video block shows.
        if (!videoHooked)
        {
            // Set before attaching, so later restores never attach the audio handlers a second
            // time.
            videoHooked = true;
            RoutedEventHandler toggled = (_, _) => { if (VideoExpander.IsExpanded) { ShowVideoOptions(); } };
            MicBox.Checked += toggled;
            MicBox.Unchecked += toggled;
            SystemBox.Checked += toggled;
            SystemBox.Unchecked += toggled;
        }
        // While restoringVideo is set, the option handlers return early, so restoring from
        // settings is not saved back as a fresh choice.
        restoringVideo = true;
        VideoCursorBox.IsChecked = settings.ShowCursor;
        restoringVideo = false;
        ShowVideoOptions();
    }

    private void OnVideoQuality(object sender, RoutedEventArgs e)
    {
        // Checked also reaches here for programmatic checks; only a checked pill with a string Tag
        // changes the setting.
        if (restoringVideo || sender is not RadioButton { IsChecked: true, Tag: string key })
        {
            return;
        }
        settings.Quality = key;
        SaveSettings();
        AppLog.Write("video: quality " + settings.Quality);
        ShowVideoOptions();
        RefreshSettingsWindow();
    }

    private void OnVideoResolution(object sender, RoutedEventArgs e)
    {
        if (restoringVideo || sender is not RadioButton { IsChecked: true, Tag: string key })
        {
            return;
        }
        ChooseResolution(VideoResolutions.Parse(key));
    }

    // "Long recording" selects 15 fps and the lightest quality together.
    private void OnVideoLong(object sender, RoutedEventArgs e)
    {
        if (restoringVideo)
        {
            return;
        }
        // Unchecking, or checking when the preset already holds, only redraws, so the toggle shows
        // the real state.
        if (VideoLongButton.IsChecked == true && !IsLongRecordingPreset)
        {
            ApplyLongRecordingPreset();
            return;
        }
        ShowVideoOptions();
    }
}
