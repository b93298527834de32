/*
 * Drives the main window's app-sound controls. These are a row showing which apps' sound file 1 is
 * limited to, a popup checklist for choosing them, and a warning box that compares the chosen apps
 * with what runs and what is in the picture. Option changes go through OptionsChanged into
 * UpdateAppsRow, which queues RefreshAppSoundCheck on the dispatcher; a timer and changes to the
 * mode or window selection also queue it. During a take, NoteChosenAppsAtStart fixes the limited
 * app list, OtherPlayingWarning polls in the background for other apps playing, and
 * ChosenAppsDoneLine sums this up at the end. The file also keeps the area frame and its bar
 * (armed preview or live) and the camera bubble texts, all through fields shared on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Priderel.Core;
using Priderel.Windows.Audio;
using Priderel.Windows.Capture;
using Priderel.Windows.Localization;
using Priderel.Windows.Native;
using Priderel.Windows.Recording;
using Priderel.Windows.Rescue;
using S = Priderel.Windows.Localization.Strings;
using Win32 = Priderel.Windows.Native.Win32;

namespace Priderel.Windows.Ui;

public partial class MainWindow : Window, IScheduleHost
{
    /// <summary>Whether the chosen apps run: with a take on, among the visible
    /// windows; otherwise by their processes.</summary>
    bool ChosenAppsRun(IReadOnlyList<string> chosen)
        => TakeActive
            ? WindowList.Visible().Any(w => AppSoundCheck.Matches(WindowsShell.ProcessExe(w.ProcessId), chosen))
            : PidsForApps(chosen).Count > 0;

    /// How the offered apps look now.
    void UpdateAppsRow()
    {
        // Handlers can fire while the window is still initializing; the guard keeps this from
        // reading settings and controls then.
        if (!IsInitialized) return;
        // Recording one window with only its app's sound leaves no app choice to make, so the row
        // hides even when system sound is on.
        var windowApp = ModeBox.SelectedIndex == ModeWindow && AppOnlyBox.IsChecked == true;
        AppsRow.Visibility = SystemBox.IsChecked == true && !windowApp
            ? Visibility.Visible : Visibility.Collapsed;
        var chosen = settings.SystemAudioApps;
        // An empty list means all apps. For example, two chosen exes show the "only chosen" text,
        // then both labels joined by commas, then the arrow.
        AppsButton.Content = (chosen.Count == 0 ? S.L("Kõik rakendused") : S.L("Ainult valitud rakendused") + ": "
            + string.Join(", ", chosen.Select(MultiTake.AppLabel))) + "  ▾";
        // Keeps the accessible name equal to the visible button text.
        AutomationProperties.SetName(AppsButton, AppsButton.Content as string ?? "");

        // Which of the chosen apps don't run, if any.
        string? why = null;
        bool warn = false;
        if (chosen.Count > 0)
        {
            var running = RunningAppKeys();
            // An app counts as not running only if RunningAppKeys lacks it and PidsForApps finds
            // no process for it, so either source is enough to count it as running.
            var notRunning = chosen.Where(a => !running.Contains(a, StringComparer.OrdinalIgnoreCase)
                                               && PidsForApps([a]).Count == 0).ToList();
            // Example: two apps chosen and neither runs gives the warning in the accent colour;
            // one of two missing lists only that one in the muted colour.
            if (notRunning.Count == chosen.Count)
            {
                why = S.L("ükski valitud rakendus ei tööta");
                warn = true;
            }
            else if (notRunning.Count > 0)
                why = S.Lf("ei tööta: %@", string.Join(", ", notRunning.Select(MultiTake.AppLabel)));
        }
        AppsWhy.Text = why ?? "";
        AppsWhy.Visibility = why == null ? Visibility.Collapsed : Visibility.Visible;
        AppsWhy.Foreground = (Brush)FindResource(warn ? "Accent" : "Muted");
        // Any change in this row also reruns the sound check, merged into one queued refresh.
        RefreshAppSoundCheckLater();
    }

    /// Popup with the running apps as checkboxes, to pick several; Done applies
    /// the choice. With <paramref name="live"/> every tick counts as a change at once.
    void OpenAppsChecklist(FrameworkElement anchor, IReadOnlyList<string> current,
        Action<List<string>> apply, bool live = true)
    {
        // Only one checklist is kept open; an older popup is closed first.
        if (appsPopup?.IsOpen == true) appsPopup.IsOpen = false;
        var chosen = current.ToList();
        // Chosen apps that no longer run are added so they stay visible and can be unticked;
        // runningNow is read again only to mark those with the "not running" suffix.
        var running = RunningAppKeys();
        foreach (var k in chosen)
            if (!running.Contains(k, StringComparer.OrdinalIgnoreCase)) running.Add(k);
        var runningNow = RunningAppKeys();
        var column = new StackPanel { Margin = new Thickness(12, 10, 12, 10), MinWidth = 240 };
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var done = new Button { Content = S.L("Valmis"), Padding = new Thickness(12, 2, 12, 2) };
        AutomationProperties.SetAutomationId(done, "AppsDone");
        DockPanel.SetDock(done, Dock.Right);
        top.Children.Add(done);
        top.Children.Add(new TextBlock { Text = S.L("Arvuti heli"), FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center });
        column.Children.Add(top);
        // All starts ticked exactly when nothing is chosen, matching the empty-list-means-all
        // rule.
        var all = new RadioButton { Content = S.L("Kõik rakendused"), IsChecked = chosen.Count == 0, Margin = new Thickness(0, 2, 0, 6) };
        AutomationProperties.SetAutomationId(all, "AppsAll");
        column.Children.Add(all);
        column.Children.Add(new TextBlock { Text = S.L("Ainult valitud rakendused"), FontSize = 12,
                                            Foreground = (Brush)FindResource("Muted"), Margin = new Thickness(0, 0, 0, 2) });
        var boxes = new List<CheckBox>();
        if (!running.Any())
            column.Children.Add(new TextBlock { Text = S.L("Ühtegi rakendust ei leitud"),
                                                Foreground = (Brush)FindResource("Muted") });
        // Shared by every handler below. While set, ticks made by code neither clear All nor raise
        // changes.
        var filling = false;
        foreach (var exe in running)
        {
            var isRunning = runningNow.Contains(exe, StringComparer.OrdinalIgnoreCase);
            var exeLbl = MultiTake.AppLabel(exe);
            var box = new CheckBox { Content = isRunning ? exeLbl : S.Lf("%@ (ei tööta)", exeLbl),
                                     Tag = exe, Margin = new Thickness(0, 2, 0, 2),
                                     IsChecked = chosen.Contains(exe, StringComparer.OrdinalIgnoreCase) };
            AutomationProperties.SetAutomationId(box, "AppsApp_" + exe);
            // With live set, each tick calls OptionsChanged at once. The list itself reaches apply
            // only when Done is clicked. Unticking every box leaves All unticked too, and Done
            // then applies an empty list, which again means all apps.
            box.Checked += (_, _) => { if (filling) return; all.IsChecked = false; if (live) OptionsChanged(); };
            box.Unchecked += (_, _) => { if (live) OptionsChanged(); };
            boxes.Add(box);
            column.Children.Add(box);
        }
        // Ticking All clears every app box; each cleared box can raise a change through its
        // Unchecked handler.
        all.Checked += (_, _) => { if (filling) return; foreach (var b in boxes) b.IsChecked = false; };
        var border = new Border
        {
            Background = (Brush)FindResource("PanelBg"),
            BorderBrush = (Brush)FindResource("Hairline"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = new ScrollViewer { Content = column, MaxHeight = 420,
                                       VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        AutomationProperties.SetAutomationId(border, "AppsChecklist");
        // With StaysOpen false, a click outside closes the popup without Done, so apply is never
        // called and the ticks are dropped.
        var popup = new Popup
        {
            Child = border,
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
        };
        done.Click += (_, _) =>
        {
            // While filling is set, ticking a box neither clears All nor raises a change; Done
            // raises one change itself afterwards.
            filling = true;
            // All ticked gives an empty list; otherwise it gives the exe keys kept in the Tag of
            // each ticked box.
            apply(all.IsChecked == true
                ? new()
                : boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList());
            filling = false;
            OptionsChanged();
            popup.IsOpen = false;
        };
        popup.Closed += (_, _) =>
        {
            // Clears the field only if it still points at this popup, so closing an old popup
            // never forgets a newer one.
            if (ReferenceEquals(appsPopup, popup)) appsPopup = null;
        };
        appsPopup = popup;
        popup.IsOpen = true;
        // Done gets keyboard focus as soon as the popup shows.
        done.Focus();
    }

    /// A sound option changed: the apps row, the takes and the record button follow it.
    void OptionsChanged()
    {
        UpdateAppsRow();
        RefreshTakesLater();
        UpdateRecordEnabled();
    }

    /// Sound check under Record: refreshed every two seconds while the window
    /// is open, and soon after the mode or the window changes.
    void InitAppSound()
    {
        // The check starts only once the window has loaded and stops when it closes, so no tick
        // runs against a closed window.
        appSoundTimer.Tick += (_, _) => RefreshAppSoundCheck();
        Loaded += (_, _) =>
        {
            RefreshAppSoundCheck();
            appSoundTimer.Start();
        };
        Closed += (_, _) => appSoundTimer.Stop();
        ModeBox.SelectionChanged += (_, _) => RefreshAppSoundCheckLater();
        WindowBox.SelectionChanged += (_, _) => RefreshAppSoundCheckLater();
    }

    void ApplyAppSoundTexts()
    {
        AppSoundAll.Content = S.L("Salvesta kõigi rakenduste heli");
        AppSoundKeep.Content = S.L("Jäta nii");
        // The warning text is built from localized strings, so it is rebuilt after a language
        // change, but only once the window is loaded.
        if (IsLoaded) RefreshAppSoundCheck();
    }

    void RefreshAppSoundCheckLater()
    {
        // Merges bursts of requests: calls made before the Background-priority callback runs
        // produce one refresh. The flag is cleared before the check, so a request made during it
        // queues another.
        if (!IsInitialized || appSoundRefreshQueued) return;
        appSoundRefreshQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            appSoundRefreshQueued = false;
            RefreshAppSoundCheck();
        });
    }

    /// <summary>
    /// Labels that come out empty are dropped and repeats removed before being joined as a
    /// localized list.
    /// </summary>
    static string AppNames(IEnumerable<string> exes)
        => S.LList(exes.Select(MultiTake.AppLabel).Where(n => n.Length > 0).Distinct());

    /// The apps in the picture: the chosen window's app, or the apps whose
    /// windows show in the chosen area.
    List<string> AppsInPicture()
    {
        // In window mode, the picture holds only the selected window's exe, and only if it has a
        // non-empty label.
        if (Mode == RecordMode.Window && WindowBox.SelectedItem is WindowList.Entry w)
        {
            var exe = WindowsShell.ProcessExe(w.ProcessId);
            return exe.Length > 0 && MultiTake.AppLabel(exe).Length > 0 ? [exe] : new();
        }
        if (Mode == RecordMode.Area
            && area is { } r
            && monitors.FirstOrDefault(m => m.Handle == areaMonitor) is { } mon)
        {
            // The area is stored relative to its monitor. Adding the monitor's origin gives screen
            // coordinates; for example, monitor Left 1920 and area Left 100 give 2020.
            var left = mon.Bounds.Left + r.Left; var top = mon.Bounds.Top + r.Top;
            var right = mon.Bounds.Left + r.Right; var bottom = mon.Bounds.Top + r.Bottom;
            // Labelled windows are passed in front-to-back order with their screen rectangles,
            // together with the area in screen coordinates.
            return AppSoundCheck.VisibleApps(WindowsShell.WindowsFrontToBack()
                .Where(w => MultiTake.AppLabel(w.Exe).Length > 0)
                .Select(w => (w.Exe, w.Rect.Left, w.Rect.Top, w.Rect.Right, w.Rect.Bottom)).ToList(),
                (left, top, right, bottom), 24);
        }
        return new();
    }

    void RefreshAppSoundCheck()
    {
        if (!IsInitialized) return;

        // Stays null when the panel is not Ready, a take or series is running, or no app is
        // chosen, so the box hides in those cases.
        AppSoundIssue? issue = null;
        // Only on the main panel, while nothing records.
        if (panel.State == PanelState.Ready && engine is null && series.IsRunning is false)
        {
            var chosen = FileOneApps;
            if (chosen.Count > 0)
                try
                {
                    issue = AppSoundCheck.Issue(SystemBox.IsChecked == true, chosen,
                                                ChosenAppsRun(chosen), Mode, AppsInPicture());
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // A failing check is logged and treated as no issue; OutOfMemoryException is
                    // not caught.
                    Priderel.Windows.Rescue.AppLog.Write("app sound check: " + ex.Message);
                }
        }

        // An issue equal to the one kept with "Jäta nii" stays hidden. Any different issue shows
        // again.
        var shown = issue is not null && !issue.Equals(keptAppSoundIssue) ? issue : null;
        // Logs only when the shown issue changes, so timer ticks don't repeat the same line.
        if (!Equals(shown, shownAppSoundIssue))
        {
            shownAppSoundIssue = shown;
            if (shown is not null)
                Priderel.Windows.Rescue.AppLog.Write($"app sound check: {shown.Kind} chosen={string.Join(",", shown.Chosen)} picture={shown.Recorded ?? "-"}");
        }
        // The message key depends on the issue; its placeholders get the chosen app names and the
        // app in the picture, or an empty list when there is none.
        AppSoundText.Text = shown is { } i
            ? S.Lf(AppSoundCheck.IssueKey(i), AppNames(i.Chosen),
                AppNames(i.Recorded is null ? Array.Empty<string>() : [i.Recorded])) : "";
        AppSoundBox.Visibility = shown is null ? Visibility.Collapsed : Visibility.Visible;
    }

    void OnAppSoundAll(object sender, RoutedEventArgs e)
        => RecordAllAppsFromNow("before the start");

    /// "Salvesta kõigi rakenduste heli": records the sound of all apps from now on.
    void RecordAllAppsFromNow(string where)
    {
        // An empty list means all apps. System sound is switched on and saved, and the kept issue
        // is cleared so later issues show again.
        settings.SystemAudioApps = new List<string>();
        SystemBox.IsChecked = true;
        settings.Save();
        keptAppSoundIssue = null;
        AppLog.Write("sound: apps all (" + where + ", row 460)");
        UpdateAppsRow();
        RefreshTakesLater();
        RefreshAppSoundCheck();
    }

    void OnAppSoundKeep(object sender, RoutedEventArgs e)
    {
        // Remembers the current issue; the refresh then hides it for as long as the same issue
        // recurs.
        keptAppSoundIssue = shownAppSoundIssue;
        AppLog.Write("app sound check: kept as is");
        RefreshAppSoundCheck();
    }

    /// <summary>Apps chosen for file 1, the ones that were running when the
    /// take started (for later play polling).</summary>
    void NoteChosenAppsAtStart(RecordOptions o)
    {
        // Resets the per-take polling state; MinValue makes the first OtherPlayingWarning call
        // look right away.
        otherAppsPlaying = new();
        otherPlayedInTake.Clear();
        lastPlayingLook = DateTime.MinValue;
        var a = FileOneApps;
        // File 1 is limited when apps are chosen and either the take restricts file 1 (not All,
        // with process ids or silent apps) or, without a take, system sound is on, not only the
        // window's app, and AppPids is set. Otherwise the list is null.
        recordingChosenApps = a.Count > 0
            && (o.Take is { FileOneAudio: { All: false } and ({ IncludePids.Count: > 0 } or { SilentApps: true }) }
                || o.Take is null && o.SystemAudio && !o.OnlyWindowAppAudio && o.AppPids != null)
            ? a.ToList() : null;
        // The chosen apps count as not running when the take says SilentApps or, without a take,
        // when AppPids is empty.
        recordingChosenNotRunning = recordingChosenApps is not null
                                    && (o.Take?.FileOneAudio.SilentApps ?? o.AppPids!.Count == 0);
        if (recordingChosenApps is not null)
            AppLog.Write("sound: file 1 limited to " + string.Join(", ", a)
                         + (recordingChosenNotRunning ? " (none running: silent track)" : ""));
    }

    /// What plays instead while the chosen apps record silence, or null.
    /// Looked up in the background at most every 3 s.
    string? OtherPlayingWarning(bool chosenSilent)
    {
        if (recordingChosenApps is not { Count: > 0 } chosen) return null;
        if (!chosenSilent) // recording their sound: nothing wrong
        {
            // The chosen apps are audible, so a stale list of other players is dropped.
            if (otherAppsPlaying.Count > 0) otherAppsPlaying = new();
            return null;
        }
        // Looks at most once per PlayingLookSeconds and never while a look is still pending; the
        // session read runs off the UI thread.
        if (!playingLookBusy && (DateTime.UtcNow - lastPlayingLook).TotalSeconds >= AppSoundCheck.PlayingLookSeconds)
        {
            lastPlayingLook = DateTime.UtcNow; playingLookBusy = true;
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    return AppSoundCheck.UnrecordedPlaying(chosen, AudioSessions.PlayingChains(),
                                                          RunningAppKeys());
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Errors are caught inside the task, so t.Result below does not throw for
                    // them; null marks a failed read.
                    AppLog.Write("playing apps: " + ex.Message); return (List<string>?)null;
                }
            }).ContinueWith(t => Dispatcher.BeginInvoke(() =>
            {
                // Back on the dispatcher, the busy flag is cleared even when the result is then
                // ignored.
                playingLookBusy = false;
                var result = t.Result;
                // A failed read keeps the last good one.
                if (result == null || engine == null || panel.State != PanelState.Recording) return;
                if (!result.SequenceEqual(otherAppsPlaying, StringComparer.OrdinalIgnoreCase))
                    AppLog.Write("sound: chosen apps silent, playing instead: "
                                 + (result.Count == 0 ? "none" : string.Join(", ", result)));
                otherAppsPlaying = result;
                // Collects every app seen playing during the take, without case-insensitive
                // repeats, for the Done line.
                foreach (var x in result)
                    if (!otherPlayedInTake.Contains(x, StringComparer.OrdinalIgnoreCase))
                        otherPlayedInTake.Add(x);
            }), System.Threading.Tasks.TaskScheduler.Default);
        }
        // Uses the last finished look, so calls return null until the first background look has
        // completed.
        return otherAppsPlaying.Count == 0 ? null
            : S.Lf(AppSoundCheck.OtherPlayingKey(chosen.Count),
                AppNames(chosen), AppNames(otherAppsPlaying));
    }

    /// Done's line for whether the chosen apps were recorded, and what played
    /// elsewhere meanwhile. null when file 1 was not limited to chosen apps.
    string? ChosenAppsDoneLine(bool several)
    {
        if (recordingChosenApps is not { Count: > 0 } chosen) return null;
        // With several files, file number 1 is passed as the first argument; the key depends on
        // not-running, several and the count of chosen apps.
        var line = S.Lf(AppSoundCheck.DoneKey(recordingChosenNotRunning,
            several ? 1 : null, chosen.Count),
            several ? [1, AppNames(chosen)] : [AppNames(chosen)]);
        if (otherPlayedInTake.Count > 0)
            line += " " + S.Lf("Samal ajal tuli heli mujalt (%@), aga seda ei salvestatud.", AppNames(otherPlayedInTake));
        return line;
    }

    void ArmArea()
    {
        areaArmed = true;
        RefreshAreaHud();
    }

    /// The picked area's frame and its bar: armed, a preview frame with "● Salvesta" and ✕;
    /// while the area records, the clock, Paus and Lõpeta; otherwise the bar goes.
    void RefreshAreaHud()
    {
        // Live means a take is recording and a frame exists. Armed needs Ready, area mode, a
        // picked area and the armed flag.
        var live = RecordingNow && areaFrame != null;
        var armed = !live && areaArmed && panel.State == PanelState.Ready && ModeBox.SelectedIndex == ModeArea && area != null;
        if (!live && !armed)
        {
            CloseAreaBar();
            // Outside Ready the frame is left alone; in Ready it is closed along with the bar.
            if (panel.State == PanelState.Ready) { areaFrame?.Close(); areaFrame = null; }
            return;
        }
        // A frame is only created when armed; a live take uses the frame already up.
        if (armed && areaFrame == null && monitors.FirstOrDefault(m => m.Handle == areaMonitor) is { } monitor)
        {
            areaFrame = new AreaFrame(monitor, area!.Value);
            areaFrame.Show();
        }
        areaFrame?.SetLook(armed ? AreaLook.Preview : panel.State == PanelState.Paused ? AreaLook.Paused : AreaLook.Recording);
        // The bar is made once and reused; its buttons call the same handlers as the panel's
        // buttons.
        if (areaBar == null)
        {
            areaBar = new AreaBar
            {
                OnRecord = () => OnRecord(this, new RoutedEventArgs()),
                OnDismiss = () => { areaArmed = false; RefreshAreaHud(); },
                OnPause = () => OnPauseResume(this, new RoutedEventArgs()),
                OnStop = () => OnStop(this, new RoutedEventArgs()),
            };
            areaBar.Show();
        }
        // An armed bar with no engine shows zero seconds.
        areaBar.Set(armed, engine?.RecordedSeconds ?? 0, panel.State == PanelState.Paused);
        // The bar is placed by the area's screen rectangle within the monitor's work area.
        if (areaFrame != null) areaBar.PlaceAt(areaFrame.AreaOnScreen, WorkAreaOf(areaMonitor, areaFrame.AreaOnScreen));
    }

    /// The area picker on the chosen monitor, the panel out of its way. A picked area is kept,
    /// shown and armed; false when nothing was picked.
    bool PickArea()
    {
        if (SelectedMonitor is not { } m) return false;
        var panelShown = PanelShown;
        // The panel is hidden for the modal picker and shown again afterwards, whether or not an
        // area was picked.
        if (panelShown) HidePanel("area picker");
        // The earlier area is offered only if it lay on this same monitor.
        var picker = new AreaPicker(m, areaMonitor == m.Handle ? area : null);
        picker.ShowDialog();
        if (panelShown) ShowPanel();
        if (picker.Result is not { } r) return false;
        area = r;
        areaMonitor = m.Handle;
        SaveSettings();
        ShowArea();
        // A frame already up shows the area picked before; the armed one is drawn anew.
        areaFrame?.Close();
        areaFrame = null;
        ArmArea();
        return true;
    }

    void CloseAreaBar()
    {
        areaBar?.Close();
        areaBar = null;
    }

    /// Work area: the screen rectangle minus the taskbar, or the fallback when
    /// the monitor can't be read.
    static Win32.RECT WorkAreaOf(nint monitor, Win32.RECT fallback)
    {
        // GetMonitorInfoW needs cbSize set to the structure size before the call.
        var info = new Win32.MONITORINFO { cbSize = Marshal.SizeOf<Win32.MONITORINFO>() };
        // A zero handle or a failed call returns the fallback rectangle unchanged.
        if (monitor == IntPtr.Zero || !Win32.GetMonitorInfoW(monitor, ref info)) return fallback;
        return info.rcWork;
    }

    BubbleShape LookShape => CameraBubbleLook.Shape(settings.BubbleShape);
    BubbleSize LookSize => CameraBubbleLook.Size(settings.BubbleSize);

    /// Words of the window that are not WPF's own.
    void ApplyBubbleTexts()
    {
        // The flag stays set while items and selections are refilled, and is cleared in finally
        // even if a step throws.
        bubbleFilling = true;
        try
        {
            BubbleShapeLabel.Text = S.L("Kuju");
            BubbleSizeLabel.Text = S.L("Suurus");
            BubbleShapeBox.ItemsSource = new[] { BubbleShape.Circle, BubbleShape.Square }
                .Select(s => S.L(CameraBubbleLook.Label(s))).ToList();
            BubbleSizeBox.ItemsSource = new[] { BubbleSize.Small, BubbleSize.Medium, BubbleSize.Large }
                .Select(s => S.L(CameraBubbleLook.Label(s))).ToList();
            // The selected index is the enum value, so the list order must match the enum order.
            BubbleShapeBox.SelectedIndex = (int)LookShape;
            BubbleSizeBox.SelectedIndex = (int)LookSize;
            BubbleMirrorBox.Content = S.L("Peegelda");
            BubbleMirrorBox.IsChecked = settings.BubbleMirror;
            AutomationProperties.SetName(BubbleShapeBox, S.L("Kuju"));
            AutomationProperties.SetName(BubbleSizeBox, S.L("Suurus"));
        }
        finally { bubbleFilling = false; }
        ShowCameraWhy();
    }
}
