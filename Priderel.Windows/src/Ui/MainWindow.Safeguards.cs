/*
 * Guards a recording session in the main window. It runs a pre-roll countdown before the recorder
 * starts and enforces a duration limit, picked from preset pills or a custom hours/minutes row. It
 * also handles a wall-clock end time, a free-space watchdog, and an in-place repair offer when
 * assembling a take fails. ShowAutoStop and ShowEndTime redraw only from settings and endAt, so
 * handlers change that state first and then call them. CheckAutoStop, CheckEndTime and CheckDisk
 * each end a take through StopRecordingAsync, and each first tests its own flag so it does not
 * repeat its stop. ResetSafeguardsForRecording clears per-take state before a take, and
 * SafeguardsAfterStop clears the end time and shows why the take stopped.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Priderel.Core;
using Priderel.Windows.Capture;
using Priderel.Windows.Recording;
using Priderel.Windows.Rescue;
using WpfButton = System.Windows.Controls.Button;

namespace Priderel.Windows.Ui;

public partial class MainWindow : Window, IScheduleHost
{
    /// <summary>User-visible pre-roll countdown. The recorder starts only after this returns true.</summary>
    private async Task<bool> RunRecordCountdownAsync(CaptureTarget target)
    {
        // One entry per second of countdown. An empty array means no countdown, so the caller
        // starts the recorder at once.
        var steps = RecordCountdown.Steps(settings.RecordCountdown);
        if (steps.Length == 0) return true;
        var cts = new System.Threading.CancellationTokenSource();
        // Published so CancelRecordCountdown can reach this countdown while the loop below is
        // awaiting.
        recordCountdownCts = cts;
        var badge = new CountdownOverlay(MonitorFor(target), video: true);
        AppLog.Write($"record countdown: {steps.Length} s");
        try
        {
            badge.Show();
            foreach (var left in steps)
            {
                recordCountdownLeft = left;
                badge.Set(left);
                UpdateRecordEnabled();
                // When the token is cancelled, the delay throws TaskCanceledException. The catch
                // turns that into false, so the recorder does not start.
                await Task.Delay(1000, cts.Token);
            }
            return true;
        }
        catch (TaskCanceledException)
        {
            return false;
        }
        finally
        {
            badge.Close();
            // Clears the shared fields only if they still belong to this countdown.
            // CancelRecordCountdown has already nulled them, and a newer countdown may have
            // replaced them, so clearing unconditionally could wipe another countdown's state.
            if (ReferenceEquals(recordCountdownCts, cts)) { recordCountdownCts = null; recordCountdownLeft = null; }
            cts.Dispose();
            UpdateRecordEnabled();
        }
    }

    private bool CancelRecordCountdown()
    {
        // Returns false when no countdown is running, so the caller can tell whether a countdown
        // was stopped.
        var cts = recordCountdownCts;
        if (cts == null) return false;
        // The fields are cleared before Cancel, so the countdown's finally block sees a different
        // reference and leaves them alone.
        recordCountdownCts = null;
        recordCountdownLeft = null;
        cts.Cancel();
        AppLog.Write("record countdown: cancelled");
        UpdateRecordEnabled();
        return true;
    }

    private void OnAutoStopPill(object sender, RoutedEventArgs e)
    {
        // restoringRecordTools is set while ShowAutoStop checks pills in code, which keeps that
        // redraw from re-entering here. Only a pill becoming checked is handled.
        if (restoringRecordTools || sender is not RadioButton rb || rb.IsChecked != true) return;
        // Tag is "custom", "off", or a minute count as an invariant-culture integer string.
        var tag = (string)rb.Tag;
        AutoStopProblemText.Visibility = Visibility.Collapsed;
        if (tag == "custom")
        {
            autoStopCustom = true;
            if (settings.AutoStopMinutes is { } m)
            {
                // Prefills the custom fields from the saved limit, for example 90 minutes gives
                // hours 1 and minutes 30.
                AutoStopHoursBox.Text = (m / 60).ToString(CultureInfo.InvariantCulture);
                AutoStopMinutesBox.Text = (m % 60).ToString(CultureInfo.InvariantCulture);
            }
        }
        else
        {
            autoStopCustom = false;
            // A numeric tag becomes the limit directly, so a pill tagged "45" saves 45 minutes.
            settings.AutoStopMinutes = tag == "off" ? null : int.Parse(tag, CultureInfo.InvariantCulture);
            SaveSettings();
            AppLog.Write("auto stop: " + (settings.AutoStopMinutes is { } m ? AutoStop.Label(m) : "off"));
        }
        ShowAutoStop();
    }

    private void OnAutoStopSet(object sender, RoutedEventArgs e)
    {
        // A non-null ProblemKey means the fields are invalid and the localized message is shown.
        // Nothing is saved in that case.
        var problem = AutoStop.Problem(AutoStopHoursBox.Text, AutoStopMinutesBox.Text);
        if (AutoStop.ProblemKey(problem) is { } key)
        {
            AutoStopProblemText.Text = Localization.Strings.L(key);
            AutoStopProblemText.Visibility = Visibility.Visible;
        }
        else if (AutoStop.Minutes(AutoStopHoursBox.Text, AutoStopMinutesBox.Text) is { } min)
        {
            AutoStopProblemText.Visibility = Visibility.Collapsed;
            settings.AutoStopMinutes = min;
            SaveSettings();
            AppLog.Write("auto stop: " + AutoStop.Label(min) + " (custom)");
        }
        ShowAutoStop();
    }

    private void OnAutoStopFieldKey(object sender, KeyEventArgs e)
    {
        // Enter in either field behaves like the Set button.
        if (e.Key == Key.Enter)
        {
            OnAutoStopSet(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>Summary + highlight from <c>settings.AutoStopMinutes</c> alone; safe to call any time.</summary>
    private void ShowAutoStop()
    {
        var limit = settings.AutoStopMinutes;
        AutoStopExpander.Header = Localization.Strings.L("Automaatne lõpetamine") + "  ·  " + (limit is { } m ? AutoStop.Label(m) : Localization.Strings.L("Väljas"));
        AutoStopHint.Text = limit is { } m2
            ? Localization.Strings.Lf("Lõpetan %@ salvestamise järel; pausid ei loe", AutoStop.Label(m2))
            : Localization.Strings.L("Väljas: salvestus kestab, kuni vajutad Lõpeta");
        // The custom pill is lit when the user chose it or when the saved limit is not one of
        // AutoStop.Presets.
        bool custom = autoStopCustom || (limit is { } cur && Array.IndexOf(AutoStop.Presets, cur) < 0);
        // Guards OnAutoStopPill against the Checked events raised by the assignments below.
        restoringRecordTools = true;
        foreach (var rb in AutoStopPills.Children.OfType<RadioButton>())
        {
            var tag = (string)rb.Tag;
            // Exactly one pill matches. The custom pill follows the flag. Otherwise "off" matches
            // a null limit, or a numeric tag matches the limit's invariant string, for example
            // limit 30 lights the "30" pill.
            rb.IsChecked = tag == "custom" ? custom : !custom && (tag == "off" ? limit is null : (limit is { } n ? n.ToString(CultureInfo.InvariantCulture) : null) == tag);
        }
        restoringRecordTools = false;
        // The input row follows only the user's choice, not a merely non-preset saved value.
        AutoStopCustomRow.Visibility = autoStopCustom ? Visibility.Visible : Visibility.Collapsed;
        // The live summary shown by ShowEndTime also reads AutoStopMinutes, so it is refreshed
        // here.
        ShowEndTime();
    }

    private void CheckAutoStop()
    {
        // Acts only while Recording, not Paused. autoStopped keeps this from requesting a second
        // stop.
        if (autoStopped || engine == null || panel.State != PanelState.Recording) return;
        // Compares the limit with the engine's recorded seconds, not with wall-clock time.
        if (!AutoStop.Due(settings.AutoStopMinutes, engine.RecordedSeconds)) return;
        autoStopped = true;
        AppLog.Write($"auto stop: {AutoStop.Label(settings.AutoStopMinutes.GetValueOrDefault())} reached at {engine.RecordedSeconds:F2} s");
        // Not awaited; the stop proceeds on its own.
        StopRecordingAsync();
    }

    private void OnShutterToggle(object sender, RoutedEventArgs e)
    {
        if (restoringRecordTools) return;
        settings.ShutterSound = ShutterBox.IsChecked == true;
        SaveSettings();
        // Plays the sound once when it is turned on, as a preview.
        if (settings.ShutterSound) Native.ShutterSound.Play();
    }

    /// <summary>Shared by the stop confirmations; the setting decides.</summary>
    private void PlayShutter()
    {
        if (settings.ShutterSound) Native.ShutterSound.Play();
    }

    /// <summary>Button labels and tooltips in the current language, plus their automation ids.</summary>
    private void ApplyRepairTexts()
    {
        RepairNowButton.Content = Localization.Strings.L("Taasta kohe");
        RepairNowButton.ToolTip = Localization.Strings.L("Pane salvestus osadest kokku nüüd (vabasta enne kettaruumi)");
        RepairLaterButton.Content = Localization.Strings.L("Hiljem");
        RepairLaterButton.ToolTip = Localization.Strings.L("Osad jäävad alles; taastan järgmisel käivitusel või menüüst");
        // Automation ids are set here alongside the texts, so they are present after the texts are
        // applied.
        AutomationProperties.SetAutomationId(RepairButtons, "RepairButtons");
        AutomationProperties.SetAutomationId(RepairNowButton, "RepairNowButton");
        AutomationProperties.SetAutomationId(RepairLaterButton, "RepairLaterButton");
    }

    /// <summary>Worst free bytes among the folders delivery writes (save root may share a drive with the session root).</summary>
    private long? AssemblyFreeBytes()
    {
        // Both roots are queried and drives with unknown free space are dropped. For example, 5 GB
        // and 2 GB gives 2 GB; if both are unknown, the result is null.
        var known = new[] { folders.SessionsRoot, folders.SaveRoot }
            .Select(Native.WindowsShell.FreeBytes)
            .Where(f => f.HasValue)
            .Select(f => f!.Value)
            .ToList();
        return known.Count != 0 ? known.Min() : null;
    }

    /// <summary>Delivery failed; the parts are safe. If space allows, offer an in-place retry (no relaunch).</summary>
    private void OfferRepair(string dir)
    {
        // pendingRepair is what ShowRepairButtons and OnRepairNow read.
        pendingRepair = dir;
        var free = AssemblyFreeBytes();
        // When free space is unknown, the note is empty and the message goes straight on.
        var freeSpaceNote = free is { } f ? " " + Localization.Strings.Lf("Vaba ruumi on %@.", LibraryText.Size(f, Localization.Strings.LanguageCode)) : "";
        AppLog.Write("delivery failed; parts kept for repair: " + dir);
        // %1$@ takes the free-space note and %2$@ takes the folder of kept parts.
        Error(Localization.Strings.Lf("Valmis faili ei õnnestunud kokku panna.%1$@ Salvestus on alles ja ohutu kaustas %2$@. Kui ruumi on rohkem, vajuta „Taasta kohe“ (hiljem: teavitusala ikooni menüüs „Taasta katkenud salvestus…“ või Salvestused → „Paranda“).", freeSpaceNote, dir));
        ShowRepairButtons();
    }

    private void ClearRepairOffer()
    {
        pendingRepair = null;
        ShowRepairButtons();
    }

    private void ShowRepairButtons() =>
        RepairButtons.Visibility = pendingRepair != null && !recovering ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Repair in place instead of closing the app.</summary>
    private async void OnRepairNow(object sender, RoutedEventArgs e)
    {
        var dir = pendingRepair;
        // Does nothing if there is no pending repair, a recovery is already running, or recording
        // is in progress.
        if (dir == null || recovering || RecordingNow) return;
        // Clears the failure message before retrying.
        Error(null);
        // Set before the buttons and tray update so both reflect the running recovery.
        // QuitDecisionFor also reads this flag.
        recovering = true;
        ShowRepairButtons();
        UpdateTray();
        Priderel.Core.RecoveryResult result;
        try
        {
            // Runs off the UI thread. The second argument is true when the interface language is
            // not Estonian.
            result = await Task.Run(() => new Priderel.Windows.Rescue.RecoveryService(folders).RecoverOneAsync(dir, !Localization.Strings.Estonian));
        }
        finally
        {
            // Resets the flag even if recovery throws; the exception then leaves this async void
            // handler.
            recovering = false;
            UpdateTray();
            UpdateRecordEnabled();
        }
        AppLog.Write($"recover now {dir}: {result.DeliveredPath ?? result.Error} ({result.DeliveredSeconds:F2} s)");
        // An empty result has nothing to deliver, so the offer is simply dropped.
        if (result.Empty)
        {
            pendingRepair = null;
            ShowRepairButtons();
        }
        else if (result.DeliveredPath is { } file)
        {
            pendingRepair = null;
            ShowRepairButtons();
            panel.RescueBoxVisible = true;
            AddRescueNews(Localization.Strings.Lf("Taastasin katkenud salvestuse (%@ s)", result.DeliveredSeconds.ToString("F1", CultureInfo.CurrentCulture)), Path.GetFileName(file));
            // The file was delivered, but the original parts were not removed, so the user is told
            // to check it.
            if (result.PartsKept)
                rescueLines.Add(Localization.Strings.L("Taastatud faili ei saanud täielikuks kinnitada, seepärast jätsin salvestuse algsed osad alles. Vaata fail üle; kui see on korras, võid osade kausta kustutada."));
            RescueClose.Visibility = Visibility.Visible;
            Show(panel.State);
            if (LibraryOpen) ReloadLibrary();
        }
        else
        {
            // The folder may have been removed meanwhile; its size then counts as 0.
            var stillBytes = Directory.Exists(dir) ? Priderel.Core.PartNames.TotalBytes(dir) : 0;
            // "?" stands in when free space cannot be read.
            Error(Localization.Strings.Lf("Kokkupanek ei õnnestunud ka nüüd. Salvestuse osad võtavad %1$@, vaba ruumi on %2$@; kokkupanekuks on vaja umbes sama palju lisaruumi. Osad on alles kaustas %3$@.", Priderel.Core.SizeEstimate.Text(stillBytes, Localization.Strings.LanguageCode), AssemblyFreeBytes() is { } f2 ? Priderel.Core.SizeEstimate.Text(f2, Localization.Strings.LanguageCode) : "?", dir));
            ShowRepairButtons();
        }
    }

    /// <summary>Keep the parts; repair later from the tray menu/Library or next start.</summary>
    private void OnRepairLater(object sender, RoutedEventArgs e)
    {
        // Only acts on a pending offer, so a repeated click is ignored.
        if (pendingRepair == null) return;
        pendingRepair = null;
        ShowRepairButtons();
        Error(null);
        panel.RescueBoxVisible = true;
        rescueLines.Add(Localization.Strings.L("Salvestuse osad on alles. Panen need kokku järgmisel käivitusel või kui valid teavitusala ikooni menüüst „Taasta katkenud salvestus…“."));
        RescueClose.Visibility = Visibility.Visible;
        Show(panel.State);
    }

    // ------------------------------------------------------------------ session safety

    /// <summary>Hooks the closing guard and the session-end message, and fills the end time pickers.</summary>
    private void InitSafeguards()
    {
        Closing += OnClosingGuard;
        // The message hook is added on SourceInitialized because the window handle exists only
        // from then on.
        SourceInitialized += (_, _) => System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle)?.AddHook(SessionEndHook);

        // Item index equals the hour or minute value, which lets OnEndTimeButton select by t.Hour
        // and t.Minute.
        for (var h = 0; h < 24; h++) EndTimeHourBox.Items.Add(h.ToString("00", CultureInfo.InvariantCulture));
        for (var m = 0; m < 60; m++) EndTimeMinuteBox.Items.Add(m.ToString("00", CultureInfo.InvariantCulture));
        AutomationProperties.SetAutomationId(EndTimeHourBox, "EndTimeHour");
        AutomationProperties.SetAutomationId(EndTimeMinuteBox, "EndTimeMinute");
    }

    /// <summary>Static texts and the quick picks.</summary>
    private void ApplySafeguardTexts()
    {
        var L = Localization.Strings.L;
        EndTimeHeader.Text = L("Salvestus lõpeb ise");
        EndTimeClockLabel.Text = L("Kell");
        AutomationProperties.SetName(EndTimeHourBox, L("Lõpuaeg") + " h");
        AutomationProperties.SetName(EndTimeMinuteBox, L("Lõpuaeg") + " min");
        EndTimeApply.Content = L("Määra");
        EndTimeHint.Text = L(EndTimeHintKey);
        EndTimeClear.Content = L("Ära lõpeta ise");
        // Cleared first so reapplying texts after a language change does not duplicate the preset
        // buttons.
        EndTimePresets.Children.Clear();
        foreach (var m in Priderel.Core.EndTime.Presets)
        {
            // Tag carries the preset minutes as an int, which OnEndTimePreset reads back.
            var preset = new WpfButton { Content = Localization.Strings.Lf("%@ pärast", AutoStop.Label(m)), Tag = m, Padding = new Thickness(9, 2, 9, 2), Margin = new Thickness(0, 0, 4, 4) };
            AutomationProperties.SetAutomationId(preset, "EndTime_in" + m.ToString(CultureInfo.InvariantCulture));
            preset.Click += OnEndTimePreset;
            EndTimePresets.Children.Add(preset);
        }
        ShowEndTime();
    }

    private void OnEndTimeButton(object sender, RoutedEventArgs e)
    {
        // The button toggles the picker. Opening it preselects the current end time, or now plus
        // 30 minutes.
        var open = EndTimeBox.Visibility != Visibility.Visible;
        if (open)
        {
            var t = endAt ?? DateTime.Now.AddMinutes(30);
            EndTimeHourBox.SelectedIndex = t.Hour;
            EndTimeMinuteBox.SelectedIndex = t.Minute;
        }
        EndTimeBox.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        ShowEndTime();
    }

    /// <summary>Relative quick pick: now plus the preset's minutes.</summary>
    private void OnEndTimePreset(object sender, RoutedEventArgs e)
    {
        if (sender is WpfButton { Tag: int minutes }) SetEndTime(DateTime.Now.AddMinutes(minutes));
    }

    private void OnEndTimeApply(object sender, RoutedEventArgs e)
    {
        // Math.Max guards SelectedIndex -1, which a combo box reports when nothing is selected.
        SetEndTime(Priderel.Core.EndTime.Next(Math.Max(0, EndTimeHourBox.SelectedIndex), Math.Max(0, EndTimeMinuteBox.SelectedIndex), DateTime.Now));
    }

    private void OnEndTimeClear(object sender, RoutedEventArgs e) => SetEndTime(null);

    private void SetEndTime(DateTime? t)
    {
        // A new end time is accepted only during Recording or Paused, while clearing with null is
        // always allowed.
        if (t != null && panel.State is not (PanelState.Recording or PanelState.Paused)) return;
        endAt = t;
        EndTimeBox.Visibility = Visibility.Collapsed;
        AppLog.Write(t is { } v ? $"end time: {v:yyyy-MM-dd HH:mm:ss}" : "end time: cleared");
        // Keep-awake is re-evaluated after endAt changes.
        UpdateKeepAwake();
        ShowEndTime();
    }

    /// <summary>Summary, button label and the clear button from <c>endAt</c> alone; safe any time.</summary>
    private void ShowEndTime()
    {
        var now = DateTime.Now;
        if (endAt is { } at)
        {
            // EndTime.Text supplies a string key and two arguments for formatting.
            var (key, a, b) = Priderel.Core.EndTime.Text(at, now);
            AutoStopLiveValue.Text = Localization.Strings.Lf(key, a, b);
        }
        else
            AutoStopLiveValue.Text = settings.AutoStopMinutes is { } m
                ? Localization.Strings.Lf("automaatselt %@ järel", AutoStop.Label(m))
                : Localization.Strings.L("ise ei lõpeta");
        // The muted brush marks the state where neither an end time nor a duration limit is set.
        AutoStopLiveValue.Foreground = endAt != null || settings.AutoStopMinutes != null ? SystemColors.ControlTextBrush : (System.Windows.Media.Brush)FindResource("Muted");
        EndTimeButton.Content = endAt == null ? Localization.Strings.L("Määra lõpuaeg") : Localization.Strings.L("Muuda");
        EndTimeClear.Visibility = endAt == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Stops like the Lõpeta button and the duration limit, keeps every byte.</summary>
    private void CheckEndTime()
    {
        if (endAt == null || engine == null) return;
        // Stops only when the end time is due and no earlier auto stop or disk stop has been
        // requested. Otherwise it just refreshes the remaining-time text.
        if (Priderel.Core.EndTime.Due(endAt, DateTime.Now) && !autoStopped && stopNotice == null && panel.State is (PanelState.Recording or PanelState.Paused))
        {
            autoStopped = true;
            AppLog.Write($"end time: reached at {DateTime.Now:HH:mm:ss}, {engine.RecordedSeconds:F2} s recorded");
            StopRecordingAsync();
        }
        else ShowEndTime();
    }

    // Under WHOLETAKE_TEST_SAVE_ROOT, tests may set the free space through the file named by WHOLETAKE_TEST_FREE_BYTES_FILE.
    private long? FreeBytesForParts()
    {
        // The test override applies only when WHOLETAKE_TEST_SAVE_ROOT is set. A missing,
        // unreadable or non-numeric file falls back to the real drive query.
        var stage = Environment.GetEnvironmentVariable("WHOLETAKE_TEST_SAVE_ROOT");
        if (!string.IsNullOrEmpty(stage))
        {
            var freeBytesFile = Environment.GetEnvironmentVariable("WHOLETAKE_TEST_FREE_BYTES_FILE");
            if (!string.IsNullOrEmpty(freeBytesFile)) try { if (long.TryParse(File.ReadAllText(freeBytesFile).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return n; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return Native.WindowsShell.FreeBytes(folders.SessionsRoot);
    }

    /// <summary>The low-space line and the automatic stop, checked while recording when DiskGuard says it is due.</summary>
    private void CheckDisk()
    {
        if (engine == null || panel.State is not (PanelState.Recording or PanelState.Paused)) return;
        var now = DateTime.UtcNow;
        // DiskGuard.CheckDue throttles how often the drive is queried.
        if (!DiskGuard.CheckDue(lastDiskCheck, now)) return;
        lastDiskCheck = now;
        var free = FreeBytesForParts();
        var verdict = DiskGuard.Check(free);
        // Logs the first verdict of a take, every change of the warn state, and every stop
        // verdict.
        if (lastDiskVerdictLogged is not { } logged || logged != verdict.Warn || verdict.Stop)
        {
            lastDiskVerdictLogged = verdict.Warn;
            AppLog.Write($"disk check: free {free?.ToString(CultureInfo.InvariantCulture) ?? "unknown"} B at {folders.SessionsRoot}, warn {verdict.Warn}, stop {verdict.Stop}");
        }
        lowDisk = verdict.Warn;
        // The text is always set; only its visibility follows lowDisk.
        LiveDiskLine.Text = Localization.Strings.L("Kettal on alla 3 GB vaba ruumi. Alla 1,5 GB juures lõpetan salvestuse ise ja salvestan kõik seni salvestatu.");
        LiveDiskLine.Visibility = lowDisk ? Visibility.Visible : Visibility.Collapsed;
        // stopNotice doubles as the once-only flag for the disk stop.
        if (verdict.Stop && stopNotice == null)
        {
            // Kept as an untranslated key; SafeguardsAfterStop localizes it on the Stopped page.
            stopNotice = "Kettaruum hakkas otsa saama (alla 1,5 GB), seepärast lõpetasin salvestuse ise. Kõik seni salvestatu on alles.";
            AppLog.Write($"disk guard: stopping at {engine.RecordedSeconds:F2} s recorded");
            StopRecordingAsync();
        }
    }

    private void ResetSafeguardsForRecording()
    {
        // Clears the previous take's end time, disk state and stop reason.
        endAt = null;
        lowDisk = false;
        // Nulling the logged verdict makes this take log its first disk check.
        lastDiskCheck = null;
        lastDiskVerdictLogged = null;
        stopNotice = null;
        LiveDiskLine.Visibility = Visibility.Collapsed;
        EndTimeBox.Visibility = Visibility.Collapsed;
        ShowEndTime();
        // The take keeps the computer and the display awake; SafeguardsAfterStop lets them sleep again.
        UpdateKeepAwake();
    }

    /// <summary>Runs on the Stopped page after the flow's own reset: no future promise may outlive the recording.</summary>
    private void SafeguardsAfterStop()
    {
        // Clears the end time and picker so no scheduled stop carries past the take.
        endAt = null;
        EndTimeBox.Visibility = Visibility.Collapsed;
        LiveDiskLine.Visibility = Visibility.Collapsed;
        UpdateKeepAwake();
        // stopNotice is shown here but not cleared; the next ResetSafeguardsForRecording clears
        // it.
        DoneStopReason.Text = stopNotice == null ? "" : Localization.Strings.L(stopNotice);
        DoneStopReason.Visibility = stopNotice == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// QuitPolicy decides from panel state, whether a recording is starting, whether a recovery is
    /// running, and the reason for quitting.
    /// </summary>
    private QuitDecision QuitDecisionFor(QuitReason reason) =>
        QuitPolicy.Decide(panel.State, startingRecording, recovering, reason);
}
