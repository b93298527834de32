using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using Priderel.Core;
using Priderel.Windows.Licensing;
using Priderel.Windows.Native;
using Priderel.Windows.Audio;
using Priderel.Windows.Localization;
using Priderel.Windows.Recording;
using Priderel.Windows.Rescue;

namespace Priderel.Windows.Ui;

public partial class MainWindow : Window, IScheduleHost
{
    // --- Quitting ---
    // Closing while a file is being made would lose it, so every way out of the program
    // first finishes the recording and puts the file together, and only then closes.

    private void OnClosingGuard(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Only the Close from FinishThenCloseAsync sets closeAllowed, so that close passes
        // straight through.
        if (closeAllowed) return;
        if (finishingForQuit) { e.Cancel = true; return; }         // already finishing the recording
        var what = QuitDecisionFor(QuitReason.UserQuit);
        AppLog.Write($"quit asked: {what} (state {panel.State})");
        switch (what)
        {
            case QuitDecision.QuitNow:
                // A pending countdown is put away so no recording starts after the window is gone.
                CancelRecordCountdown();
                return;  // nothing is made: close normally
            case QuitDecision.CancelStartThenQuit:
                e.Cancel = true;
                // The close is cancelled now; QuitIfAskedDuringStart closes once the start has
                // finished.
                quitAfterStart = true;  // the countdown holds a recording start: the start must not
                return;                 // be able to win and record behind a closed window
            case QuitDecision.AskAssembling:
                e.Cancel = true;
                // The file is still being put together: ask whether to close once it is ready.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (QuitDialog.Ask(this,
                            Strings.L("Panen faili kokku"),
                            Strings.Lf("Fail pannakse kokku. Sulgen %@ kohe, kui see on valmis.", "Wholetake"),
                            Strings.L("Sulge, kui fail on valmis"),
                            Strings.L("Ära sulge")))
                    {
                        _ = FinishThenCloseAsync(QuitReason.UserQuit);
                    }
                    else
                        AppLog.Write("quit: not now");
                }));
                return;
            case QuitDecision.AskRecording:
                e.Cancel = true;  // the close waits for the answer
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (QuitDialog.Ask(this,
                            Strings.L("Salvestus käib"),
                            Strings.L("Enne sulgemist lõpetan salvestuse ja panen faili valmis. Või jätka salvestamist."),
                            Strings.L("Lõpeta ja salvesta"),
                            Strings.L("Jätka salvestamist")))
                    {
                        _ = FinishThenCloseAsync(QuitReason.UserQuit);
                    }
                    else
                        AppLog.Write("quit: keep recording");
                }));
                return;
            // Any other decision finishes without asking and then closes.
            default:
                e.Cancel = true;
                _ = FinishThenCloseAsync(QuitReason.UserQuit);
                return;
        }
    }

    private async System.Threading.Tasks.Task FinishThenCloseAsync(QuitReason reason)
    {
        // A second request while finishing is dropped; the first one closes the window.
        if (finishingForQuit) return;
        finishingForQuit = true;
        AppLog.Write($"quit: finishing first ({reason}, state {panel.State})");
        try
        {
            // A countdown is not a recording: closing it just puts it away. Letting it run would
            // start a recording on a window that is closing and is already blocking the session.
            CancelRecordCountdown();
            if (panel.State is PanelState.Recording or PanelState.Paused)
                await StopRecordingAsync();
            // Leftover chunks from an earlier break are put together, too: closing must leave
            // no chunk behind.
            while (panel.State == PanelState.Saving || recovering || startingRecording)
                await System.Threading.Tasks.Task.Delay(100); // let the recording and the file finish first
        }
        finally
        {
            AppLog.Write($"quit: finished ({panel.State}, delivered {deliveredPath ?? "nothing"})");
            // The shutdown block is released even when finishing throws, so Windows is never left
            // waiting on a window that has closed.
            if (shutdownBlockedOn != IntPtr.Zero)
            {
                WindowsShell.UnblockShutdown(shutdownBlockedOn);
                shutdownBlockedOn = IntPtr.Zero;
            }
            // closeAllowed must be set before Close, or OnClosingGuard would cancel this close and
            // start the quit over.
            closeAllowed = true;
            finishingForQuit = false;
            Close();
        }
    }

    /// <summary>
    /// A close asked while the start was still waiting in its countdown leaves quitAfterStart set:
    /// once the start finishes, the recording is stopped and the program closes.
    /// </summary>
    private void QuitIfAskedDuringStart()
    {
        if (!quitAfterStart) return;
        // Cleared before finishing so a later start does not close the program again.
        quitAfterStart = false;
        AppLog.Write("quit: the start finished after a close; stopping and closing");
        _ = FinishThenCloseAsync(QuitReason.UserQuit);
    }

    /// <summary>
    /// Windows is about to shut down or restart. The file must be put together before we answer.
    /// </summary>
    private nint SessionEndHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_QUERYENDSESSION)
        {
            var what = QuitDecisionFor(QuitReason.Logout);
            AppLog.Write($"session ending (lParam 0x{lParam.ToInt64():X}): {what} (state {panel.State})");
            // A shutdown that arrives while a user quit is already finishing is held back too;
            // otherwise Windows could end the session halfway through putting the file together.
            if (what is QuitDecision.FinishThenQuit or QuitDecision.WaitThenQuit || finishingForQuit)
            {
                // Ask Windows not to shut down yet, and run the finish.
                if (shutdownBlockedOn == IntPtr.Zero &&
                    WindowsShell.BlockShutdown(hwnd, Strings.L("Panen faili kokku…")))
                    shutdownBlockedOn = hwnd;
                // The finish is posted rather than awaited so the hook returns at once; a finish
                // already running is not started a second time.
                if (!finishingForQuit)
                    Dispatcher.BeginInvoke(() => FinishThenCloseAsync(QuitReason.Logout));
                handled = true;
                // Answering with handled set and zero tells Windows this window is not ready to
                // end the session, so the shutdown waits; an unhandled message leaves the answer
                // to the default window procedure.
                return IntPtr.Zero;
            }
            // A countdown does not hold up the shutdown, but if its start still wins, the
            // recording is stopped and the program closes.
            if (what == QuitDecision.CancelStartThenQuit)
                quitAfterStart = true; // the countdown holds a start: see QuitIfAskedDuringStart
            // Nothing being made: allow the shutdown to carry on.
        }
        else if (msg == WM_ENDSESSION && wParam != IntPtr.Zero)
        {
            AppLog.Write($"session ends now (state {panel.State})");
            SaveSettings(); // the shutdown kills the process: the settings must already be on disk
        }
        return IntPtr.Zero;
    }

    // --- Scheduling ---

    // Everything to do with starting the recording later. Only offered to Pro.

    /// <summary>
    /// Sets up the scheduled start: the runner, its timer, and the pickers from the settings.
    /// </summary>
    private void InitSchedule()
    {
        schedule = new ScheduleRunner(this);
        schedule.Log += AppLog.Write;
        ModeBox.SelectionChanged += OnPersonChoice;
        WindowBox.SelectionChanged += OnPersonChoice;
        SystemBox.Click += OnPersonChoice;
        AppOnlyBox.Click += OnPersonChoice;
        // When a run ends, the form comes back and its note is shown.
        schedule.Finished += () => Dispatcher.BeginInvoke(new Action(() =>
        {
            ResetSchedulePicker();
            UpdateKeepAwake(); // the run itself manages awake mode; settle after it ends
            ShowScheduleState();
            // A missed start brings the window back, with the note.
            if (schedule.NoteIsMissed && !PanelShown) ShowPanel();
        }));
        scheduleTimer.Tick += async (_, _) =>
        {
            // The await lets the next tick fire while this one still runs; the flag drops such a
            // tick instead of running two ticks at once.
            if (scheduleTicking) return; // not overlapping
            scheduleTicking = true;
            try { await schedule.TickAsync(DateTime.Now); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { AppLog.Write($"schedule tick: {ex}"); } // never let the beat die: later steps and the window watch need it
            finally { scheduleTicking = false; }
            ShowScheduleState();
            // The timer runs only while a start is armed or a window is being watched; Arm starts
            // it again.
            if (!schedule.IsScheduled && schedule.WatchingWindow == null) scheduleTimer.Stop();
        };

        // The pickers from the settings.
        ScheduleLeadBox.ItemsSource = ScheduleOpen.Leads.Select(LeadText).ToList();
        // IndexOf gives -1 when the saved lead is no longer in the table; the first choice is used
        // then.
        ScheduleLeadBox.SelectedIndex = Math.Max(0, Array.IndexOf(ScheduleOpen.Leads, settings.ScheduleLead));
        ScheduleWindowBox.IsChecked = settings.ScheduleRecordWindow;
        ResetSchedulePicker();
        // Test hook: arm a schedule N seconds from now without clicking through the form.
        // Format: "seconds|target[|0 to not record the window[|lead seconds]]", or
        // "seconds|-[|end seconds after the start]" for a plain start.
        var testArm = Environment.GetEnvironmentVariable("WHOLETAKE_SCHEDULE_TEST");
        if (!string.IsNullOrEmpty(testArm))
        {
            var p = testArm.Split('|');
            // Numbers are read in the invariant culture, so "1.5" means one and a half seconds
            // under any regional setting.
            if (p.Length >= 2 && double.TryParse(p[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var secs))
            {
                // A "-" target gives no target here and falls through to the plain start below.
                var target = ScheduleOpen.TargetFrom(p[1], File.Exists);
                if (target != null)
                {
                    var lead = p.Length > 3 && double.TryParse(p[3], NumberStyles.Float,
                                   CultureInfo.InvariantCulture, out var s) ? s : ScheduleOpen.DefaultLead;
                    // The window is recorded unless the third field is exactly "0".
                    var plan = new SchedulePlan(target, lead, p.Length <= 2 || p[2] != "0");
                    AppLog.Write($"schedule test: {ScheduleOpen.Describe(target)} in {secs:F0} s, lead {lead:F0} s");
                    // Arming waits for Loaded so the schedule controls exist when the state is
                    // shown.
                    Loaded += (_, _) => Arm(DateTime.Now.AddSeconds(secs), plan);
                    return;
                }
                if (p.Length >= 2 && p[1] == "-" && double.TryParse(p[0], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var startIn))
                {
                    double? endSecs = p.Length > 2 && double.TryParse(p[2], NumberStyles.Float,
                                   CultureInfo.InvariantCulture, out var e) ? e : null;
                    AppLog.Write($"schedule test: plain start in {startIn:F0} s, end {(endSecs.HasValue ? endSecs.Value.ToString("F0", CultureInfo.InvariantCulture) + " s after" : "none")}");
                    Loaded += (_, _) =>
                    {
                        // The end is counted from the same start moment, so "90|-|600" starts in
                        // 90 s and stops 600 s after that start.
                        var start = DateTime.Now.AddSeconds(startIn);
                        Arm(start, null, endSecs.HasValue ? start.AddSeconds(endSecs.Value) : null);
                    };
                }
            }
        }
    }

    /* The lead choices, in the ScheduleOpen table order. */
    private static string LeadText(double s) => s == 0 ? "0 s"
        : s < 60 ? Strings.Lf("%@ s", (int)s) : Strings.Lf("%@ min", (int)(s / 60));

    /* The texts visible on the window. */
    private void ApplyScheduleTexts()
    {
        ScheduleExpander.Header = Strings.L("Ajastamine") + "  " + Strings.L("(Pro)");
        ScheduleTimeLabel.Text = Strings.L("Kellaaeg");
        ScheduleEndBox.Content = Strings.L("Lõpeta kell");
        System.Windows.Automation.AutomationProperties.SetName(ScheduleEndTimeBox, Strings.L("Lõpuaeg"));
        ScheduleDayBox.ItemsSource = new[] { Strings.L("Täna"), Strings.L("Homme") };
        ScheduleLinkLabel.Text = Strings.L("Ava enne salvestust (Zoom, link, fail)…");
        ScheduleLinkBox.ToolTip = Strings.L("Kleebi link otse e-kirjast või kalendrikutsest.");
        ScheduleFileButton.Content = Strings.L("Vali fail…");
        ScheduleLeadLabel.Text = Strings.L("Kui palju varem avada:");
        ScheduleWindowBox.Content = Strings.L("Salvesta see aken");
        ScheduleWindowHint.Text = Strings.L("Ootan avanevat akent kuni 2 min; heli ainult sellest rakendusest. Kui akent ei avane, salvestan kogu ekraani.");
        ScheduleButton.Content = Strings.L("Ajasta");
        CancelScheduleButton.Content = Strings.L("Tühista ajastus");
        ScheduleNoteClose.Content = Strings.L("Peida teade");
    }

    /// <summary>
    /// Back to the starting point: five minutes ahead (today, or tomorrow past midnight),
    /// no end time.
    /// </summary>
    private void ResetSchedulePicker()
    {
        // At 23:58 this gives 00:03 with "tomorrow" chosen; the end time defaults to one hour
        // after the start.
        var start = DateTime.Now.AddMinutes(5);
        ScheduleTimeBox.Text = start.ToString("HH:mm", CultureInfo.InvariantCulture);
        ScheduleDayBox.SelectedIndex = start.Date > DateTime.Today ? 1 : 0;
        ScheduleEndBox.IsChecked = false;
        ScheduleEndTimeBox.Text = start.AddHours(1).ToString("HH:mm", CultureInfo.InvariantCulture);
        ShowSchedulePreflight();
    }

    /// <summary>An "HH:mm" entry, or null when parsing fails.</summary>
    private static TimeSpan? ParseHm(string text) =>
        TimeSpan.TryParseExact(text.Trim().Replace('.', ':'), new[] { @"h\:mm", @"hh\:mm" }, System.Globalization.CultureInfo.InvariantCulture, out var span) && span < TimeSpan.FromDays(1)
            ? span : null;

    private void OnScheduleEndToggled(object sender, RoutedEventArgs e)
    {
        ScheduleEndTimeBox.IsEnabled = ScheduleEndBox.IsChecked == true;
        // A change to the end option clears any error left over from the previous attempt.
        Error(null);
        ShowSchedulePreflight();
    }

    /* A new start time moves the end time along, as ScheduleEnd.Follow decides. */
    private void OnScheduleTimeLostFocus(object sender, RoutedEventArgs e)
    {
        var start = ParseHm(ScheduleTimeBox.Text);
        var end = ParseHm(ScheduleEndTimeBox.Text);
        // Either time unreadable: the end is left as typed, and OnSchedule reports it.
        if (start == null || end == null) return;
        var follow = ScheduleEnd.Follow(start.Value, end.Value);
        // Adding to Today only serves to format the TimeSpan as "HH:mm".
        if (follow != end) ScheduleEndTimeBox.Text = (DateTime.Today + follow).ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    /* The opening controls appear only when there is something to open. */
    private void OnScheduleLinkChanged(object sender, TextChangedEventArgs e)
    {
        ScheduleLinkOptions.Visibility = string.IsNullOrWhiteSpace(ScheduleLinkBox.Text)
            ? Visibility.Collapsed : Visibility.Visible;
        ShowSchedulePreflight();
    }

    /* Picks a file from this computer to open at the scheduled time. */
    private void OnScheduleChooseFile(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            CheckFileExists = true,
            Title = Strings.L("Vali fail…"),
        };
        if (dialog.ShowDialog(this) == true) ScheduleLinkBox.Text = dialog.FileName; // absolute path: TargetFrom takes it as a file
    }

    /* Shows what this specific saved schedule will need. */
    private void ShowSchedulePreflight()
    {
        if (SchedulePreflight == null) return; // the first synchronisation runs before the controls exist
        var notes = new System.Collections.Generic.List<string> { Strings.L(
            "Arvuti peab olema sisse lülitatud, kasutaja sisse logitud ja ekraan lukustamata — lukus ekraani Windows salvestada ei lase. Laadija soovitatav; Wholetake hoiab arvuti ise ärkvel.") };
        if (ScheduleEndBox?.IsChecked != true) notes.Add(Strings.L("Ajastatud salvestus kestab, kuni vajutad Lõpeta."));
        if (WindowsShell.OnBattery()) notes.Add(Strings.L("Arvuti töötab praegu akult — ühenda laadija."));
        var link = ScheduleLinkBox.Text.Trim();
        // File.Exists lets a path that exists on this computer count as a file target.
        var target = link.Length > 0 ? ScheduleOpen.TargetFrom(link, File.Exists) : null;
        if (target != null)
        {
            var kind = ScheduleOpen.Kind(target);
            if (kind == ScheduleKind.Zoom)
            {
                notes.Add(Strings.L("Zoom: lülita sisse „Automatically join audio by computer“ (Settings → Audio) ja välja „Always show video preview dialog“ (Settings → Video). Muidu jääb Zoom klõpsu ootama."));
                if (!WindowsShell.ZoomAppInstalled()) notes.Add(Strings.L("Zoomi rakendust selles arvutis ei ole: link avaneb brauseris ja võib jääda klõpsu ootama."));
            }
            if (kind is ScheduleKind.Meet or ScheduleKind.Teams) notes.Add(Strings.L("Meet ja Teams võivad enne liitumist oodata „Liitu“ klõpsu. Proovi enne lahkumist, kas link viib sind otse koosolekule."));
            if (kind is ScheduleKind.YouTube or ScheduleKind.Web) notes.Add(Strings.L("YouTube ja brauser: kui sa pole seda saiti varem kasutanud, ei pruugi brauser heliga videot ise käivitada. Pane see enne korraks mängima."));
            if (kind == ScheduleKind.File) notes.Add(Strings.L("Fail avaneb oma rakenduses; video ei pruugi ise mängima hakata."));
        }
        SchedulePreflight.Text = string.Join("\n", notes);
    }

    /* Validates and arms the start the user assembled. */
    private void OnSchedule(object sender, RoutedEventArgs e)
    {
        Error(null);
        // Checked first, so a non-Pro user gets the Pro message instead of a time error.
        if (!ProAccess.Allows(ProFeature.Schedule))
        {
            Error(Strings.L("Ajastamine on Pro funktsioon."));
            return;
        }
        var time = ParseHm(ScheduleTimeBox.Text);
        if (time == null) { Error(Strings.L("Vali kellaaeg.")); return; }
        // Only index 1 means tomorrow; anything else, including no selection, means today.
        var day = DateTime.Today.AddDays(ScheduleDayBox.SelectedIndex == 1 ? 1 : 0);
        var at = day + time.Value;
        // A time already past today is refused rather than moved to tomorrow, e.g. 09:00 entered
        // at 09:30.
        if (at <= DateTime.Now) { Error(Strings.L("See kellaaeg on juba möödas. Vali hilisem aeg või „Homme“.")); return; }
        DateTime? end = null; // the end time the user set, or none
        if (ScheduleEndBox.IsChecked == true)
        {
            // An unreadable end time becomes null, and ScheduleEnd.Problem decides what that
            // means.
            var maybe = ParseHm(ScheduleEndTimeBox.Text) is { } endT ? ScheduleEnd.Date(at, endT.Hours, endT.Minutes) : null;
            if (ScheduleEnd.Problem(at, maybe) is { } end_problem) { Error(Strings.Lf(end_problem.Key, end_problem.Args)); return; }
            end = maybe;
        }
        SchedulePlan? plan = null;
        var link = ScheduleLinkBox.Text.Trim();
        if (link.Length > 0)
        {
            if (ScheduleOpen.TargetFrom(link, File.Exists) is not { } target)
            {
                Error(Strings.L("Seda linki ei saa avada. Kleebi terve link (https://…), näiteks kutsest."));
                return;
            }
            // With nothing selected the index is -1, so the first lead is used.
            var lead = ScheduleOpen.Leads[Math.Max(0, ScheduleLeadBox.SelectedIndex)];
            // The lead and window choice are only saved when there is something to open.
            settings.ScheduleLead = lead;
            settings.ScheduleRecordWindow = ScheduleWindowBox.IsChecked == true;
            SaveSettings();
            plan = new SchedulePlan(target, lead, ScheduleWindowBox.IsChecked == true);
        }
        Arm(at, plan, end);
    }

    private void Arm(DateTime at, SchedulePlan? plan, DateTime? end = null)
    {
        // Arm is also reached from the test hook, which skips OnSchedule's Pro check, so the
        // runner's refusal is reported here as well.
        if (!schedule.Schedule(at, plan, end))
        {
            Error(Strings.L("Ajastamine on Pro funktsioon."));
            return;
        }
        AppLog.Write($"schedule: armed for {at:yyyy-MM-dd HH:mm:ss}{(end is { } e ? $", ends {e:yyyy-MM-dd HH:mm:ss}" : "")}{(plan == null ? "" : $", open {ScheduleOpen.Describe(plan.Target)} {plan.Lead:F0} s before, record window {plan.RecordWindow}")}");
        // An armed schedule must keep the machine awake: the program looks idle, but a
        // recording is about to start.
        UpdateKeepAwake();
        scheduleTimer.Start();
        ShowScheduleState();
    }

    /// <summary>The computer and the display stay awake while a take records or waits: a recording,
    /// an armed schedule, a series that asks for it, or an end time.</summary>
    private void UpdateKeepAwake()
    {
        var on = RecordingNow || schedule?.IsScheduled == true || series.IsRunning && settings.SeriesKeepAwake || endAt != null;
        WindowsShell.KeepAwake(on);
        if (keepAwakeLogged == on) return;
        keepAwakeLogged = on;
        AppLog.Write("keep awake " + (on ? "on" : "off"));
    }

    /* Gives up the scheduled start. */
    private void OnCancelSchedule(object sender, RoutedEventArgs e)
    {
        AppLog.Write("schedule: cancelled"); // shows in the log that the cancel was the user's
        schedule.Cancel();
        ShowScheduleState();
    }

    /* Hides the schedule note. */
    private void OnDismissScheduleNote(object sender, RoutedEventArgs e)
    {
        schedule.DismissNote();
        ShowScheduleState();
    }

    /// <summary>A note argument: words only, translated at display time.</summary>
    private static object NoteArg(object a) => a is string s ? Strings.L(s) : a!;

    /* Switches the Schedule section between form and "armed" state. */
    private void ShowScheduleState()
    {
        // Called before InitSchedule has run and before the controls exist; then there is nothing
        // to show.
        if (schedule == null || ScheduleArmed == null) return;
        var armed = schedule.IsScheduled;
        ScheduleForm.Visibility = armed ? Visibility.Collapsed : Visibility.Visible;
        ScheduleArmed.Visibility = armed ? Visibility.Visible : Visibility.Collapsed;
        if (armed && schedule.At is { } at)
        {
            if (!ScheduleExpander.IsExpanded) ScheduleExpander.IsExpanded = true; // a waiting schedule must be findable
            // The picker only offers today or tomorrow, so a later date is shown as tomorrow.
            var when = (at.Date > DateTime.Today ? Strings.L("Homme") + " " : "") + at.ToString("HH:mm", CultureInfo.InvariantCulture);
            ScheduleArmedText.Text = Strings.Lf("Salvestus algab %@", when);
            ScheduleArmedEnd.Text = schedule.EndAt is { } end
                ? Strings.Lf("Lõpetab ise kell %@.", end.ToString("HH:mm", CultureInfo.InvariantCulture)) : "";
            ScheduleArmedEnd.Visibility = schedule.EndAt == null ? Visibility.Collapsed : Visibility.Visible;
            var lines = new System.Collections.Generic.List<string>();
            // With something to open: when it opens (or that it opened), and whether only its
            // window is recorded.
            if (schedule.Plan is { } plan && schedule.OpenTime is { } opensAt)
            {
                var name = NoteArg(ScheduleRunner.Name(plan.Target)).ToString();
                // Once the target has been opened, the note says so instead of showing when it
                // will open.
                lines.Add(schedule.OpenedAt is { } opened
                    ? Strings.Lf("Avasin: %@", name)
                    : Strings.Lf("Avan kell %2$@: %1$@", name, opensAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture)));
                if (plan.RecordWindow) lines.Add(Strings.L("Salvestan selle akna ja selle rakenduse heli."));
            }
            else lines.Add(Strings.Lf("Salvestan valitud režiimis: %@.", ModeBox.SelectedItem?.ToString() ?? ""));
            lines.Add(Strings.L("Wholetake peab töötama; arvuti ja ekraan jäävad seniks ärkvel.")
                + (settings.AutoStopMinutes is { } cap ? " " + Strings.Lf("Lõpetab ise %@ järel.", AutoStop.Label(cap)) : ""));
            ScheduleArmedMore.Text = string.Join("\n", lines);
        }
        var notes = schedule.Notes;
        ScheduleNoteBox.Visibility = notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Each note's word arguments are translated when shown, numbers as they are.
        ScheduleNoteText.Text = string.Join(" ", notes.Select(n => Strings.Lf(n.Key, n.Args.Select(NoteArg).ToArray())));
        UpdateTray();
    }

    /// <summary>
    /// The runner asks again at run time, so losing Pro after arming stops the start.
    /// </summary>
    bool IScheduleHost.Allowed => ProAccess.Allows(ProFeature.Schedule);
    bool IScheduleHost.CanRecord => CanRecordNow;
    /// <summary>
    /// Paused counts as recording, the same as when quitting.
    /// </summary>
    bool IScheduleHost.IsRecording => panel.State is PanelState.Recording or PanelState.Paused;
}
