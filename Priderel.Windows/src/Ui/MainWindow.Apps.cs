using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Priderel.Core;
using Priderel.Windows.Audio;
using Priderel.Windows.Capture;
using Priderel.Windows.Native;
using Priderel.Windows.Recording;
using Priderel.Windows.Rescue;

namespace Priderel.Windows.Ui;

public partial class MainWindow : Window, IScheduleHost
{
    private Popup? appsPopup;
    private AppSoundIssue keptAppSoundIssue;
    private AppSoundIssue shownAppSoundIssue;
    private bool appSoundRefreshQueued;
    private IReadOnlyList<string>? recordingChosenApps;
    private bool recordingChosenNotRunning;
    private bool playingLookBusy;
    private bool areaArmed;
    private AreaBar? areaBar;
    private bool bubbleFilling;
    private string? diskWarning;
    private static readonly long? TestFreeBytes;
    private BackupInfo? lastBackup;
    private bool skipSaveOnClose;
    private static string? pendingBackupMessage;

    // ---------------- apps for one-file -----------
    //
    // An empty settings value means every app (AppSettings.SystemAudioApps).
    // With an app chosen, the file follows that app.
    private FileNameRow? videoName, pictureName;
    private bool restoringNames;
    private const int LibraryShortList = 6;
    private bool libraryShowAll;
    private string? libraryRenaming;

    /// <summary>
    /// Static and concurrent, so every MainWindow shares these lengths and more than one thread can
    /// write them. Paths are compared ignoring case. A stored null is a real entry, not a missing
    /// one.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, double?> libraryLengths = new(StringComparer.OrdinalIgnoreCase);

    // ---------- manage the library ----------
    private IReadOnlyList<RecoveryDecision> libraryBroken = [];
    /// <summary>
    /// Keyed with case-sensitive comparison, unlike the path maps around it, so two keys differing
    /// only in case are held as two entries.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Windows.Media.Imaging.BitmapSource?> libraryThumbs = new(StringComparer.Ordinal);
    private static System.Collections.Concurrent.BlockingCollection<(string Key, string Path)> thumbQueue;
    /// <summary>
    /// Used as a set of what is already queued. The byte stored is never read; only whether the key
    /// is there counts.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> thumbQueued = new(StringComparer.OrdinalIgnoreCase);

    private bool thumbRedrawPending;
    private LibraryWindow? libraryWindow;

    private OverlayCenter? screenOverlay;
    private RecordMode? overlayMode;
    private Priderel.Windows.Native.MonitorInfo overlayMonitor;
    private Win32.RECT? overlayArea;
    private bool restoringOverlay;

    // Moved by hand, between pressing and letting go. All three are taken while
    // that lasts: the timer would write back where the window was, the filling
    // slot would write over it, and a display change would move the record back.
    private const int WM_ENTERSIZEMOVE = 0x0231, WM_EXITSIZEMOVE = 0x0232, WM_DISPLAYCHANGE = 0x007E;
    private bool userMoving;

    private bool restoreOnLoad;
    // One line just before the start help when the UI was built with wrong
    // names, shown once, per-process.
    private static bool rebuiltForLanguage;

    private System.Windows.Threading.DispatcherTimer? displayChangeTimer;
    private bool applyingPin;

    // A floor only ever has the stopwatch beneath it. A capture running this
    // long is a week at the slowest beat.
    private static readonly System.Diagnostics.Stopwatch seriesClock = System.Diagnostics.Stopwatch.StartNew();
    private CountdownOverlay? overlay;
    // Where the current series's beats were saved to — kept while a countdown
    // is counting down and not kept up yet, so the notice and the folder
    // button still know where the series is going while it is coming.
    private string lastPictureFolder = "";
    private bool seriesTicking;
    // One-off guards against the same two events firing recursively between
    // backing out of a series and the window coming back down.
    private bool restoringPictureSettings;

    private bool panelBackAfterMarkup;
    // What was kept awake this recording, so a wrong choice is not written
    // again on every beat.
    private bool? keepAwakeLogged;
    // The countdown before the video capture begins.
    private int? recordCountdownLeft;
    private System.Threading.CancellationTokenSource? recordCountdownCts;
    private bool autoStopped;
    private bool autoStopCustom;
    // Set while the recording's check boxes are filled in without the
    // session underneath being told — so those events do not try to change
    // a recording.
    private bool restoringRecordTools;

    // The end time is one deadline over every kind of sound — not per track,
    // so a system track running on beyond the microphone and its limit still
    // stops the examinee — and stays when a mode or device change restarts
    // the recording.
    private DateTime? endAt;
    private bool lowDisk;
    private DateTime? lastDiskCheck;
    private bool? lastDiskVerdictLogged;

    // What got the recording stopped — shown once, cleared with the rest;
    // the reasons say why, so the guide does not have
    // to know the screen underneath can vanish.
    private string? stopNotice;
    private bool recovering;
    private bool closeAllowed;
    private bool finishingForQuit;
    private bool quitAfterStart;
    private nint shutdownBlockedOn;

    private string? pendingRepair;

    private const string EndTimeHintKey = "Fail pannakse kokku nagu Lõpeta-nupuga. Kuni selle ajani ei jää arvuti ega ekraan magama.";

    /// <summary>
    /// Windows sends the first message to ask whether the session may end, and the second to say
    /// whether it really does.
    /// </summary>
    private const int WM_QUERYENDSESSION = 0x0011, WM_ENDSESSION = 0x0016;

    private ScheduleRunner? schedule;
    private bool scheduleTicking, scheduleOverride;
    private SavedChoices savedChoices;
    private bool? temporarySystemAudio;
    private static (double Left, double Top, SettingsTab Tab)? reopenSettingsWindow;
    private SettingsWindow? settingsWindow;

    private MicCandidate? autoChoice;
    private bool autoPickRunning, autoPickDone, micBoxFilling;
    private MicPreview? micPreview;
    private SoundWatch? soundWatch;
    private int levelTicks;

    // Applied on Store to the recording in progress only — never saved: microphone,
    // system sound, app restriction. Cleared when the next recording begins.
    // Wins where the setting underneath changed since.
    private (bool Mic, bool System, string SystemApps, string MicDevice) soundRec;

    // Which window the recording was started on — kept apart from
    // `watch.Window`, which gets emptied when the window closes (PanelState.cs).
    private WindowList.Entry? recordingWindowForSound;

    private static readonly System.Windows.Media.Brush BarGreen =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2e, 0xcc, 0x71));
    private static readonly System.Windows.Media.Brush BarWarn =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xf5, 0x9e, 0x0b));
    private static readonly System.Windows.Media.Brush BarRed =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xe6, 0x3a, 0x3a));

    private static readonly Guid FileOneId = Guid.Empty;
    private static readonly Guid CameraId = Guid.Parse("00000000-0000-0000-0000-00000000CAFE");
    // One-off guards, same idea as none of the user's toggles: set while the
    // cards are in place so the rebuild's own goes do not ask the guide.
    private bool buildingCards;

    private TrayIcon? tray;
    private TrayMark? trayMark;
    private ContextMenu? trayMenu;
    private System.Windows.Point trayPoint;
    private string? trayTip;
    private static readonly string? trayLog;
    private bool restoringVideo;
    private bool videoHooked;
    private static bool? hevcEncoderPresent;

    private RecorderEngine? engine;
    private string? deliveredPath;

    private IReadOnlyList<CameraDevice> cameras = [];
    private CameraCapture? camera;
    private CameraBubble? bubble;
    private int cameraGeneration;
    private int picturePending;
    private IReadOnlyList<MonitorInfo>? monitors;
    private Win32.RECT? area;
    private nint areaMonitor;
    private AreaFrame? areaFrame;
    /// <summary>
    /// These are ModeBox.SelectedIndex values and are compared against it directly, so the order of
    /// the items in ModeBox must match these numbers.
    /// </summary>
    private const int ModeScreen = 0;
    private const int ModeWindow = 1;
    private const int ModeArea = 2;
    private const int ModeCamera = 3;
    private const int ModeSound = 4;
    private readonly AppSettings settings;
    private GlobalHotkeys? hotkeys;
    private readonly DispatcherTimer watchTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private WindowWatch? watch;
    private double watchStart;
    private WindowList.Entry? recordingWindow;
    private bool startingRecording;
    private List<(nint, string, WindowWatch)>? cardWatches;
    private bool soundDefaultsApplied;

    /// <summary>
    /// The apps offered in the checklist. This process is left out, and so are exes that come back
    /// empty or that MultiTake gives no label. Each exe appears once, ignoring case, sorted by its
    /// label.
    /// </summary>
    private static List<string> RunningAppKeys() => WindowList.Visible()
        .Where(w => w.ProcessId != Environment.ProcessId)
        .Select(w => WindowsShell.ProcessExe(w.ProcessId))
        .Where(e => e.Length > 0 && MultiTake.AppLabel(e).Length > 0)  // only what MultiTake stops on
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(MultiTake.AppLabel, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// One process id per app, in the order the apps are given. A process that owns a visible
    /// window is preferred; otherwise any process of that name is used. Apps with no process found
    /// are left out, so the list can be shorter than the input, and an empty input gives an empty
    /// list.
    /// </summary>
    private static List<uint> PidsForApps(IReadOnlyList<string> apps)
    {
        // Visible windows are listed once for all apps. ProcessExe is still called for each window
        // and each app, so the cost grows with windows times apps.
        var windows = WindowList.Visible();   // one pass for the loop below
        var pids = new List<uint>();
        foreach (var exe in apps)
        {
            var pid = windows
                .FirstOrDefault(w => string.Equals(WindowsShell.ProcessExe(w.ProcessId),
                    exe, StringComparison.OrdinalIgnoreCase))?.ProcessId
                ?? 0u;
            // No visible window matched this exe, so fall back to a lookup by process name.
            if (pid == 0)
            {
                // GetProcessesByName wants the name without the extension, so "player.exe" becomes
                // "player". The check ignores case, so "PLAYER.EXE" is trimmed too.
                var name = exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    ? exe[..^4] : exe;
                // A failed lookup leaves pid at 0, so this app is skipped and the rest of the list
                // still gets built.
                try
                {
                    var procs = System.Diagnostics.Process.GetProcessesByName(name);
                    // The lowest id is taken so that the same process is picked each time several
                    // share the name. With none, FirstOrDefault gives 0.
                    pid = procs.Select(p => (uint)p.Id).OrderBy(p => p).FirstOrDefault();
                    // The ids have already been copied out, so each Process and its handle can be
                    // let go here.
                    foreach (var p in procs) p.Dispose();
                }
                catch (InvalidOperationException) { }
            }
            // Two names can end on the same process, and each id is kept only once.
            if (pid != 0 && !pids.Contains(pid)) pids.Add(pid);
        }
        return pids;
    }

    /// <summary>What the picture, video and pinned-window card captures should
    /// hear — the apps ticked, or none at all while system sound is off or only
    /// the recorded window's app is heard. The empty apps
    /// list is itself the recorder's "every app except this one" meaning.</summary>
    private IReadOnlyList<string> FileOneApps =>
        SystemBox.IsChecked == true && (ModeBox.SelectedIndex != ModeWindow || AppOnlyBox.IsChecked != true)
            ? settings.SystemAudioApps : [];

    /// <summary>
    /// The row under the sound boxes depends on SystemBox, AppOnlyBox and ModeBox together, the
    /// same three that FileOneApps reads, so each of them redraws it.
    /// </summary>
    private void InitApps()
    {
        AppsButton.Click += (_, _) => OpenAppsChecklist(AppsButton, settings.SystemAudioApps,
            chosen =>
            {
                // The setting is changed and saved before UpdateAppsRow and RefreshTakesLater run,
                // so both read the new choice. An empty choice is stored as is and means every
                // app, hence "all" in the log.
                settings.SystemAudioApps = chosen;
                settings.Save();
                AppLog.Write("sound: apps " + (chosen.Count == 0 ? "all" : string.Join(", ", chosen)));
                UpdateAppsRow();
                RefreshTakesLater();   // card No. 3 and the single file follow the chosen apps
            }, true);
        // Each of these changes what FileOneApps gives, so the row has to be redrawn on all of
        // them.
        SystemBox.Checked += (_, _) => { UpdateAppsRow(); };
        SystemBox.Unchecked += (_, _) => { UpdateAppsRow(); };
        AppOnlyBox.Checked += (_, _) => UpdateAppsRow();
        AppOnlyBox.Unchecked += (_, _) => UpdateAppsRow();
        ModeBox.SelectionChanged += (_, _) => UpdateAppsRow();

        // Fixed ids, so UI Automation finds these by id whatever text they show.
        AutomationProperties.SetAutomationId(AppsButton, "AppsButton");
        AutomationProperties.SetAutomationId(AppsWhy, "AppsWhy");
    }
}
