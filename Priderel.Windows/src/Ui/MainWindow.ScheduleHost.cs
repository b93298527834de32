using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Priderel.Windows.Audio;
using Priderel.Windows.Capture;
using Priderel.Core;
using Priderel.Windows.Localization;
using Priderel.Windows.Native;
using Priderel.Windows.Recording;
using Priderel.Windows.Rescue;

namespace Priderel.Windows.Ui;

public partial class MainWindow : Window, IScheduleHost
{
    // ============================ schedule ===================================

    // Opens a schedule's target off the UI thread.
    Task<ScheduleOpened> IScheduleHost.OpenAsync(ScheduleTarget target)
        => Task.Run(() => WindowsShell.Open(target));

    // Never throws: a failed list is logged and read as none.
    IReadOnlyList<ScheduleWindow> IScheduleHost.ListWindows()
    {
        try { return WindowsShell.ScheduleWindows(); }
        catch (Exception e) when (e is not OutOfMemoryException)
        { Rescue.AppLog.Write("schedule: window list failed: " + e.Message); return null; }
    }

    async Task IScheduleHost.StopAsync()
    {
        await StopRecordingAsync();
    }

    void IScheduleHost.RestoreChoices() => RestoreScheduleChoices();

    // A scheduled start. For a window or the whole screen the person's choices are set aside
    // (RestoreChoices puts them back) and the meeting is recorded with the computer's sound.
    async Task<ScheduleStart> IScheduleHost.StartAsync(ScheduleWindow? window, bool wholeScreen)
    {
        if (window != null || wholeScreen)
        {
            savedChoices ??= new SavedChoices(ModeBox.SelectedIndex, (WindowBox.SelectedItem as WindowList.Entry)?.Handle ?? 0,
                SystemBox.IsChecked == true, AppOnlyBox.IsChecked == true);
            // The settings keep the person's own sound choice, not this temporary one.
            temporarySystemAudio = savedChoices.SystemAudio;
            scheduleOverride = true;
            ModeBox.SelectedIndex = window == null ? ModeScreen : ModeWindow;
            if (window != null) LoadWindows((nint)window.Id);
            SystemBox.IsChecked = true;
            AppOnlyBox.IsChecked = window != null;
        }
        var error = await StartRecordingAsync();
        // No error and no engine: the record countdown was cancelled.
        return new ScheduleStart(error, Cancelled: error == null && engine == null,
            RecordsScreen: Mode is RecordMode.Screen or RecordMode.Area);
    }

    void RestoreScheduleChoices()
    {
        // Cleared before the override check, so a restore happens at most once.
        var c = savedChoices;
        if (c == null) return;
        savedChoices = null;
        temporarySystemAudio = null;
        if (!scheduleOverride) return;  // the user changed a choice while the take ran: theirs stands
        scheduleOverride = false;
        // The mode is set first; the window list is loaded for mode 1 and falls back to 0 when the
        // saved window no longer exists.
        ModeBox.SelectedIndex = c.Mode;
        SystemBox.IsChecked = c.SystemAudio;
        AppOnlyBox.IsChecked = c.AppOnly;
        if (c.Mode == ModeWindow)
            LoadWindows(WindowsShell.Exists(c.Window) ? c.Window : 0);
        UpdateRecordEnabled();
    }

    // The person's own change of the mode, the window or the sound while a scheduled take has
    // set their choices aside, so it stands at the end. A box clicked, or a list picked from with
    // the mouse or the keys, is the person's; what code sets (StartAsync, a list's refresh) is not.
    void OnPersonChoice(object sender, RoutedEventArgs e)
    {
        if (sender is not ComboBox box || box.IsDropDownOpen || box.IsKeyboardFocused) scheduleOverride = false;
    }

    // The screen this window records, with its size.
    string IScheduleHost.ScreenName
        => SelectedMonitor is { } m ? $"{Strings.Lf("Ekraan %@", m.Number)} ({m.Width} × {m.Height})" : null;

    void IScheduleHost.WakeDisplay() => WindowsShell.NudgeDisplay();

    void IScheduleHost.SetStopAt(DateTime end) => SetEndTime(end);

    // ============================ for the settings window ======================

    internal AppSettings Settings => settings;
    internal AppFolders Folders => folders;
    internal int EffectiveFrameRate => EffectiveFps;
    internal bool LanguageSwitchAllowed => CanSwitchLanguage;

    internal string SizeText(VideoQuality q) => Per10MinText(q);
    internal string SizeText(VideoQuality q, VideoResolution r) => Per10MinText(q, r);

    // The size of ten minutes at this quality and resolution on the chosen screen.
    internal long TableBytes(VideoQuality q, VideoResolution r)
    {
        var m = SelectedMonitor;
        // Without a selected screen the estimate assumes 1920×1080.
        var (w, h) = VideoResolutions.OutputSize(m?.Width ?? 1920, m?.Height ?? 1080, r);
        // 600 seconds is ten minutes; audio counts when either source is on.
        return SizeEstimate.Bytes(600.0, w, h, EffectiveFps, q, MicBox.IsChecked == true || SystemBox.IsChecked == true);
    }

    // ============================ localization ================================

    // The settings button's text, built in code.
    void ApplySettingsTexts()
    {
        SettingsButton.Content = "⚙  " + Strings.L("Seaded");
        AutomationProperties.SetName(SettingsButton, Strings.L("Seaded"));
        AutomationProperties.SetAutomationId(SettingsButton, "SettingsButton");
    }

    // The save folder is known before the settings window has ever been opened.
    void InitSettingsWindow()
    {
        folders.SetSaveRoot(settings.SaveFolder);
        // A settings window that was asked to reopen comes back at its place and tab.
        Loaded += (_, _) =>
        {
            // Item1 and Item2 are Left and Top, Item3 is the tab; cleared first so it reopens only
            // once.
            if (reopenSettingsWindow is { } pos)
            {
                reopenSettingsWindow = null;
                OpenSettings(pos.Item3, new Point(pos.Item1, pos.Item2));
            }
        };
    }

    // ============================ settings window ==============================

    void OnOpenSettings(object sender, RoutedEventArgs e) => OpenSettings();

    internal void OpenSettings(SettingsTab? tab = null, Point? at = null)
    {
        // One settings window: asking again brings the open one forward.
        if (settingsWindow is { IsLoaded: true } open)
        {
            if (tab is { } t) open.Show(t); // switch to the requested tab, else leave it as the user left it
            open.Refresh();
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
            return;
        }
        // Manual placement, so that the Left and Top set below take effect.
        var w = new SettingsWindow(this, tab ?? default) { Owner = this, WindowStartupLocation = WindowStartupLocation.Manual };
        if (at is { } p) { w.Left = p.X; w.Top = p.Y; } else w.PlaceBeside(this);
        // ReferenceEquals keeps a late Closed from an older window from clearing a newer one.
        w.Closed += (_, _) => { if (ReferenceEquals(settingsWindow, w)) settingsWindow = null; };
        settingsWindow = w;
        Rescue.AppLog.Write("settings window opened (" + SettingsTabs.Key(w.Tab) + ")");
        w.Show();
        w.Activate();
    }

    internal void SettingsChangedInWindow(SettingsChange what)
    {
        // Most cases save and log; PrefixTyped only refreshes the names so that each keystroke is
        // not written, and PrefixDone saves.
        switch (what)
        {
            case SettingsChange.Video:
                SaveSettings();
                Rescue.AppLog.Write(
                    $"settings: video {settings.Resolution} {settings.Quality}, {settings.Fps} fps, cursor {(settings.ShowCursor ? "on" : "off")}");
                RestoreVideoOptions();
                break;
            case SettingsChange.Countdown:
                SaveSettings();
                Rescue.AppLog.Write($"settings: countdown {settings.RecordCountdown} s");
                RestoreRecordTools();
                break;
            case SettingsChange.PrefixTyped:
                videoName?.Refresh();
                pictureName?.Refresh();
                break;
            case SettingsChange.PrefixDone:
                SaveSettings();
                break;
            case SettingsChange.Panel:
                SaveSettings();
                Rescue.AppLog.Write("settings: show panel while recording " + (settings.ShowControlBar ? "on" : "off"));
                break;
            case SettingsChange.TrayDuration:
                SaveSettings();
                Rescue.AppLog.Write("settings: duration in the tray " + (settings.DurationInTray ? "on" : "off"));
                UpdateTray();
                break;
            case SettingsChange.Tracks:
                SaveSettings();
                Rescue.AppLog.Write("settings: separate tracks " + (settings.KeepSeparateTracks ? "on" : "off"));
                break;
            case SettingsChange.CameraOff:
                SaveSettings();
                Rescue.AppLog.Write("settings: camera off at the end " + (settings.CameraOffAtStop ? "on" : "off"));
                break;
            case SettingsChange.Taskbar:
                ApplyTaskbarSetting();
                break;
            case SettingsChange.ActivityLog:
                SaveSettings();
                Rescue.AppLog.Write("settings: activity log " + (settings.ActivityLog ? "on" : "off"));
                break;
            case SettingsChange.CameraLatency:
                SaveSettings();
                // An unknown camera id is logged as "camera"; 120.4 ms is printed as "120 ms".
                Rescue.AppLog.Write("settings: camera delay " + (settings.CameraLatency.Count == 0 ? "none stored"
                : string.Join(", ", settings.CameraLatency.Select(e =>
                    $"{CameraList.FirstOrDefault(c => c.Id == e.Key)?.Name ?? "camera"} {e.Value.Ms:F0} ms ({e.Value.Method})"))));
                break;
        }
        // After every change the settings window is refreshed, so it shows the new values.
        settingsWindow?.Refresh();
    }

    internal IReadOnlyList<CameraDevice> CameraList => cameras;

    // The camera this window already runs, and the microphone it would record with.
    internal CameraCapture RunningCamera => camera;
    internal string MeasureMicId => EffectiveMic?.Id;

    // Removes the activity logs and reports how many went.
    internal int DeleteAllActivityLogs()
    {
        // The running take's session folder is passed along; it is null when nothing is recording.
        int n = Core.ActivityLog.RemoveAll(folders.SessionsRoot, engine?.SessionDir);
        Rescue.AppLog.Write($"activity logs deleted: {n}");
        return n;
    }

    internal void ChooseSaveFolder(string path)
    {
        // The default folder is stored as null.
        settings.SaveFolder = SaveFolder.ToStore(path, folders.DefaultRoot);
        // The root is updated before saving and reloading, so the library reads the new folder.
        folders.SetSaveRoot(settings.SaveFolder);
        SaveSettings();
        Rescue.AppLog.Write("save folder: " + folders.SaveRoot + (settings.SaveFolder == null ? " (default)" : ""));
        LibraryNote(null);
        ReloadLibrary();
    }

    void RefreshSettingsWindow() => settingsWindow?.Refresh();
}
