/*
 * Drives a recording from the main window: starting it, pausing or resuming it, stopping it, and
 * clearing the Done screen for a new take. StartRecordingAsync checks the panel state and the
 * mode, then resolves a CaptureTarget using the same per-mode rules as CurrentTarget. It may run a
 * countdown, then builds and starts a RecorderEngine off the UI thread before applying
 * PanelCommand.Start. StopRecordingAsync reads the sound numbers first and closes the frames and
 * watches. It then turns window-watch results and silent sources into notes, awaits the engine's
 * stop, fills the Done screen and disposes the engine. The engine, panel, watch, cardWatches and
 * watchStart fields are shared across these steps, and each step is gated by a panel transition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Priderel.Core;
using Priderel.Windows.Audio;
using Priderel.Windows.Capture;
using Priderel.Windows.Licensing;
using Priderel.Windows.Localization;
using Priderel.Windows.Native;
using Priderel.Windows.Recording;
using Priderel.Windows.Rescue;

namespace Priderel.Windows.Ui;

public partial class MainWindow : Window, IScheduleHost
{
    /// <summary>
    /// Returns a target or a localized problem text, never both. Window mode fails when
    /// WindowProblemText reports something, and area mode may prompt for an area. Every other mode
    /// uses the selected monitor, or the primary monitor when none is selected.
    /// </summary>
    private (CaptureTarget? Target, string? Problem) CurrentTarget(bool pickAreaIfNone)
    {
        if (ModeBox.SelectedIndex == ModeWindow)
        {
            if (WindowProblemText() is { } problem)
            {
                return (null, problem);
            }
            return (CaptureTarget.ForWindow(((WindowList.Entry)WindowBox.SelectedItem).Handle), null);
        }
        if (ModeBox.SelectedIndex == ModeArea)
        {
            // With no area chosen, the prompt text is returned unless pickAreaIfNone is true and
            // PickArea returns true; when pickAreaIfNone is false, PickArea is never called.
            if (area is null && (!pickAreaIfNone || !PickArea()))
            {
                return (null, Strings.L("Vali enne ala: vajuta „Vali ala“ ja lohista ekraanil."));
            }
            return (CaptureTarget.ForArea(areaMonitor, area.Value), null);
        }
        return (SelectedMonitor is { } monitor ? CaptureTarget.ForMonitor(monitor.Handle) : CaptureTarget.PrimaryMonitor(), null);
    }

    /// <summary>
    /// Returns null when recording started and also when it quietly did not (panel refused Start,
    /// or the countdown was cancelled). A non-null return is a message for the caller to show.
    /// </summary>
    private async Task<string?> StartRecordingAsync()
    {
        if (!panel.Can(PanelCommand.Start) || !CanRecordNow)
        {
            return null;
        }

        // Mode is read once so every later check in this start uses the same value.
        var mode = Mode;
        if (RecordModes.StartProblem(mode, camera is not null, MicBox.IsChecked == true, SystemBox.IsChecked == true) is { } startProblem)
        {
            return SettingsWindow.Text(startProblem);
        }

        CaptureTarget target;
        // Modes that RecordModes.IsScreen rejects still get a monitor target, chosen the same way
        // as the default screen branch.
        if (!RecordModes.IsScreen(mode))
        {
            target = SelectedMonitor is { } shownMonitor ? CaptureTarget.ForMonitor(shownMonitor.Handle) : CaptureTarget.PrimaryMonitor();
        }
        else if (ModeBox.SelectedIndex == ModeWindow)
        {
            if (WindowProblemText() is { } windowProblem)
            {
                UpdateRecordEnabled();
                return windowProblem;
            }
            target = CaptureTarget.ForWindow(((WindowList.Entry)WindowBox.SelectedItem).Handle);
        }
        else if (ModeBox.SelectedIndex == ModeArea)
        {
            if (area is null && !PickArea())
            {
                return Strings.L("Vali enne ala: vajuta „Vali ala“ ja lohista ekraanil.");
            }
            target = CaptureTarget.ForArea(areaMonitor, area.Value);
        }
        else
        {
            target = SelectedMonitor is { } monitor ? CaptureTarget.ForMonitor(monitor.Handle) : CaptureTarget.PrimaryMonitor();
        }

        Error(null);
        // The countdown awaits, so the user can act meanwhile. The panel and CanRecordNow are
        // checked again, and a chosen window is re-validated because it may have closed. The
        // target itself is not recomputed.
        if (settings.RecordCountdown > 0)
        {
            if (!await RunRecordCountdownAsync(target))
            {
                return null;
            }
            if (!panel.Can(PanelCommand.Start) || !CanRecordNow)
            {
                return null;
            }
            if (ModeBox.SelectedIndex == ModeWindow && WindowProblemText() is { } afterCountdown)
            {
                UpdateRecordEnabled();
                return afterCountdown;
            }
        }

        // takePlan may be null; in that case cardWatches ends up empty further down.
        var (takePlan, planProblem) = PrepareTake();
        if (planProblem is not null)
        {
            UpdateRecordEnabled();
            return planProblem;
        }

        DropRescueNews();
        // A fresh engine is made for every take. prefix and title are copied into locals so the
        // file-name lambda keeps the values from this start even if the settings change later.
        engine = new RecorderEngine(folders.Snapshot());
        var prefix = settings.FilePrefix;
        var title = settings.RecordingTitle;
        engine.FileNameForStamp = stamp => FileNames.Recording(prefix, title, stamp);
        // Engine events may arrive off the UI thread, so each handler posts its work to the
        // Dispatcher before it touches any control.
        engine.Problem += text => Dispatcher.BeginInvoke(new Action(() => Error(FriendlyProblem(text))));
        engine.EnglishNames = !Strings.Estonian;
        engine.FileLost += (number, _, at) => Dispatcher.BeginInvoke(new Action(() =>
        {
            // A null file number is shown as "?".
            Error(Strings.Lf(
                "Faili %1$@ salvestamine peatus %2$@ pärast salvestuse algust (priderel protsess katkes). Teised failid salvestuvad edasi; selle faili osad parandatakse.",
                number?.ToString(CultureInfo.CurrentCulture) ?? "?",
                Format(at)));
            ShowLiveTake();
        }));

        try
        {
            // EffectiveMic is read once; the mic flag in the options is true only when the box is
            // checked and a device was actually found.
            var mic = EffectiveMic;
            var options = new RecordOptions(
                target,
                MicBox.IsChecked == true && mic is not null,
                SystemBox.IsChecked == true,
                AppOnlyBox.IsChecked == true && ModeBox.SelectedIndex == ModeWindow,
                EffectiveFps,
                ChosenQuality,
                settings.ShowCursor,
                CameraForFile(),
                Strings.L("(kaamera)"),
                takePlan,
                mode == RecordMode.Camera ? camera : null,
                mode == RecordMode.Sound,
                CameraForFile() is not null && CameraFileMicWanted,
                mic?.Id,
                settings.KeepSeparateTracks && ProAccess.Allows(ProFeature.SeparateTracks),
                Strings.L("(eraldi rajad)"),
                EffectiveResolution,
                MicDelayForRecording(mode),
                ActivityModeFor(mode),
                OverlayTools.ClicksBaked(settings.ShowClicks, mode),
                FileOneApps.Count > 0 ? PidsForApps(FileOneApps) : null);
            // Set before NoteSoundAtStart so that it can see the window being recorded.
            recordingWindowForSound = ModeBox.SelectedIndex == ModeWindow ? WindowBox.SelectedItem as WindowList.Entry : null;
            NoteSoundAtStart(options);
            if (mic is not null)
            {
                AppLog.Write($"microphone: {mic.Name} ({(settings.MicDevice is null ? "automatic" : "chosen")})");
            }
            else if (MicBox.IsChecked == true)
            {
                AppLog.Write("microphone: none found, recording without it");
            }

            // The local copy pins this engine instance for the Task.Run lambda. The button stays
            // disabled and startingRecording stays true only while the start runs, and the finally
            // block restores them even when StartAsync throws.
            var starting = engine;
            RecordButton.IsEnabled = false;
            startingRecording = true;
            try
            {
                // Task.Run keeps the engine's setup off the UI thread; any exception comes back
                // through the await into the catch below.
                await Task.Run(() => starting.StartAsync(options));
            }
            finally
            {
                startingRecording = false;
                RecordButton.IsEnabled = true;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The failed engine is disposed and the field is cleared, so a later
            // StopRecordingAsync returns at its first check.
            engine.Dispose();
            engine = null;
            var windowMode = ModeBox.SelectedIndex == ModeWindow;
            // If the chosen window no longer exists, the window list is reloaded so it stops being
            // offered.
            if (windowMode && WindowBox.SelectedItem is WindowList.Entry chosenWindow && !WindowsShell.Exists(chosenWindow.Handle))
            {
                LoadWindows(IntPtr.Zero);
            }
            UpdateRecordEnabled();
            // A quit requested during the start is honoured on both the failure path and the
            // success path.
            QuitIfAskedDuringStart();
            return FriendlyError(ex, windowMode);
        }

        NoteOverlayTarget(mode, target);
        panel.Apply(PanelCommand.Start);
        ClearRepairOffer();
        autoStopped = false;
        ResetSafeguardsForRecording();
        SaveSettings();
        // The on-screen area frame is shown only in area mode, with an area set, and when
        // areaMonitor matches a known monitor; any earlier frame is closed first.
        if (ModeBox.SelectedIndex == ModeArea && area is { } rect && monitors.FirstOrDefault(m => m.Handle == areaMonitor) is { } frameMonitor)
        {
            areaFrame?.Close();
            areaFrame = new AreaFrame(frameMonitor, rect);
            areaFrame.Show();
        }
        areaArmed = false;
        ShowTakeFrames();
        if (engine.CameraMicProblem is not null)
        {
            Error(Strings.L("Kaamerafaili jaoks ei õnnestunud mikrofoni avada: kaamerafail jääb helita, hääl on failis 1."));
        }
        if (engine.ExtraStartErrors.Count > 0)
        {
            // Each entry is split on '|' into at most three parts, and the first two are shown;
            // for example "A|B|C" gives A and B.
            Error(string.Join("\n", engine.ExtraStartErrors
                .Select(x => x.Split('|', 3))
                .Select(x => Strings.Lf("Lisavideo salvestamine ei alanud (%1$@ · %2$@); teiste failide salvestamine jätkub.", x[0], x[1]))));
        }

        recordingWindow = ModeBox.SelectedIndex == ModeWindow ? WindowBox.SelectedItem as WindowList.Entry : null;
        watch = recordingWindow is null ? null : new WindowWatch();
        // One WindowWatch is made per window-kind card with a nonzero handle. The title comes from
        // cardWindowTitles, otherwise from the card's App, otherwise from a localized fallback.
        cardWatches = takePlan is null
            ? []
            : extraCards
                .Where(c => c.Kind == TakeKind.Window && c.Handle != 0)
                .Select(c => ((nint)c.Handle, cardWindowTitles.GetValueOrDefault(c.Id, c.App.Length > 0 ? c.App : Strings.L("Aken")), new WindowWatch()))
                .ToList();
        // Seconds since the Unix epoch; StopRecordingAsync subtracts this value from the current
        // time to give each WindowWatch the elapsed recording time.
        watchStart = (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
        // The timer runs only when there is at least one window to watch.
        if (watch is not null || cardWatches.Count > 0)
        {
            watchTimer.Start();
        }

        Show(panel.State);
        if (PanelShell.HideAtStart(settings.ShowControlBar))
        {
            HidePanel("recording (show panel while recording is off)");
        }
        QuitIfAskedDuringStart();
        return null;
    }

    private void OnPauseResume(object sender, RoutedEventArgs e)
    {
        // The engine is paused or resumed only when the panel accepts the transition; the display
        // is refreshed in every case.
        if (panel.State == PanelState.Recording && panel.Apply(PanelCommand.Pause))
        {
            engine?.Pause();
        }
        else if (panel.State == PanelState.Paused && panel.Apply(PanelCommand.Resume))
        {
            engine?.Resume();
        }

        Show(panel.State);
    }

    private async void OnStop(object sender, RoutedEventArgs e) =>
        await StopRecordingAsync();

    // The single stop.
    private async Task StopRecordingAsync()
    {
        // Applying StopAndSave both checks and commits the state change, so a stop the panel
        // refuses, or one with no engine, does nothing.
        if (engine is null || !panel.Apply(PanelCommand.StopAndSave))
        {
            return;
        }

        // The sound rules need numbers that tear down with the controls; read them first.
        var micNoInput = soundWatch?.Mic.NoInputSeconds ?? 0;
        // Both values are taken before the teardown below, which would clear them.
        var expectAudio = soundRec.System || soundRec.Mic;

        areaFrame?.Close();
        areaFrame = null;
        CloseAreaBar();
        CloseTakeFrames();
        Show(panel.State);
        watchTimer.Stop();

        var notes = new List<string>();
        var offerAllApps = false; // “use every app’s sound” button on the Done screen
        if (watch is not null)
        {
            // The elapsed time is the current epoch seconds minus watchStart.
            watch.End((DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds - watchStart);
            if (watch.Note() is { } watchNote)
            {
                engine.Note(watchNote);
                notes.Add(Strings.L("Salvestatav aken oli vahepeal minimeeritud: neis kohtades on pilt failis must."));
            }
        }
        var cardWatchNote = false;
        // Each card watch writes its own note to the engine, but the Done screen gets at most one
        // minimized-window line. The Contains check skips it when the main window watch already
        // added that line.
        foreach (var (_, cardName, cardWatch) in cardWatches)
        {
            cardWatch.End((DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds - watchStart);
            if (cardWatch.Note() is { } cardNote)
            {
                engine.Note(cardNote + " — take card window \"" + cardName + "\"");
                cardWatchNote = true;
            }
        }
        if (cardWatchNote && !notes.Contains(Strings.L("Salvestatav aken oli vahepeal minimeeritud: neis kohtades on pilt failis must.")))
        {
            notes.Add(Strings.L("Salvestatav aken oli vahepeal minimeeritud: neis kohtades on pilt failis must."));
        }
        cardWatches = [];
        // The microphone and any source whose peak reaches 0.0001 are skipped, so only silent
        // non-mic sources produce notes. A peak of 0.00005, for example, counts as silent.
        foreach (var (kind, peak) in engine.SourcePeaks)
        {
            if (kind == AudioSourceKind.Microphone || peak >= 0.0001f)
            {
                continue;
            }
            // For app audio with chosen apps, ChosenAppsDoneLine supplies the note and the
            // all-apps offer, and the generic advice below is skipped.
            if (kind == AudioSourceKind.AppAudio)
            {
                if (ChosenAppsDoneLine(engine.ExtraPeaks.Count > 0) is { } chosen)
                {
                    notes.Add(chosen);
                    offerAllApps = true;
                    engine.Note($"audio: {kind} sent only silence (chosen apps{(recordingChosenNotRunning ? ", none running at the start" : "")})");
                    continue;
                }
            }
            // The app name is the recorded window's process executable with ".exe" removed
            // case-insensitively, e.g. "Player.EXE" becomes "Player". It is null when the source
            // is not app audio or no window was recorded.
            var app = kind == AudioSourceKind.AppAudio
                ? recordingWindow is { } rw ? WindowsShell.ProcessExe(rw.ProcessId).Replace(".exe", "", StringComparison.OrdinalIgnoreCase) : null
                : null;
            var (key, name, offerApps) = AppSoundAdvice.SilentSource(kind == AudioSourceKind.AppAudio, app);
            notes.Add(Strings.Lf(key, name ?? Strings.L("Arvuti heli")));
            offerAllApps |= offerApps;
            engine.Note($"audio: {kind} sent only silence");
        }
        watch = null;
        recordingWindow = null;
        // RecordedSeconds is read after the stop completes so that it reflects the whole take.
        var stop = await engine.StopAsync();
        var seconds = engine.RecordedSeconds;

        ShowDoneTake(engine, notes);
        DoneNotes.Text = string.Join("\n", notes);
        DoneNotes.Visibility = notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        DoneAllApps.Visibility = offerAllApps && (AppOnlyBox.IsChecked == true || settings.SystemAudioApps.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
        recordingChosenApps = null;

        var folder = engine.SessionDir;
        var cameraResult = engine.CameraResult;
        DoneCameraFile.Visibility = cameraResult is null ? Visibility.Collapsed : Visibility.Visible;
        // When the engine produced a take folder, the separate camera line is hidden, and the
        // tracks line below is hidden too.
        if (engine.TakeFolder is not null)
        {
            DoneCameraFile.Visibility = Visibility.Collapsed;
        }
        else if (cameraResult is not null)
        {
            DoneCameraFile.Text = cameraResult.DeliveredPath is { } camFile
                ? Strings.Lf("Kaamera eraldi: %@", Path.GetFileName(camFile) + "  ·  " + Strings.Lf("Pikkus %@", Format(cameraResult.Seconds)))
                : Strings.Lf("Kaamera eraldi: %@", cameraResult.Error ?? "");
        }
        DoneTracksFile.Visibility = stop.TracksPath is not null && engine.TakeFolder is null ? Visibility.Visible : Visibility.Collapsed;
        DoneTracksFile.Text = stop.TracksPath is { } tracks
            ? Strings.Lf("Eraldi rajad: %@", Path.GetFileName(tracks))
            : "";
        DoneTracksFile.ToolTip = stop.TracksPath;
        // Captured before Dispose, because the engine field is nulled right after.
        var tookTake = engine.TakeFolder is not null;
        engine.Dispose();
        engine = null;

        DoneTitle.Text = autoStopped ? Strings.L("Valmis (lõpetasin automaatselt)") : Strings.L("Valmis");
        SafeguardsAfterStop();
        // A delivered path means success. ShowDoneDurationAsync is awaited with the sound numbers
        // read at the top, before StopSucceeded is applied and the backup runs.
        if (stop.DeliveredPath is { } file)
        {
            deliveredPath = file;
            DoneFile.Text = Path.GetFileName(file) + "  ·  " + Strings.Lf("Pikkus %@", Format(stop.Seconds));
            DoneFile.ToolTip = file;
            ShareButton.ToolTip = Strings.Lf("Jaga faili %@ – e-post, Teams, lähedal olevad arvutid…", Path.GetFileName(file));
            await ShowDoneDurationAsync(file, folder, seconds, expectAudio, micNoInput);
            panel.Apply(PanelCommand.StopSucceeded);
            BackupAfterDelivery();
        }
        else
        {
            panel.Apply(PanelCommand.StopFailed);
            // On failure, repair is offered only when there was no take folder and a session
            // folder exists; otherwise the error names the folder holding the saved parts.
            if (!tookTake && folder is not null)
            {
                OfferRepair(folder);
            }
            else
            {
                Error(Strings.Lf("Faili kokkupanek ebaõnnestus. Salvestatud osad on alles kaustas %@", folder ?? ""));
            }
        }

        RestoreScheduleChoices();
        Show(panel.State);
        if (PanelShell.ShowWhenDone(PanelShown))
        {
            ShowPanel();
        }
    }

    private void OnNew(object sender, RoutedEventArgs e)
    {
        // Returns the panel to a new take and hides every Done-screen element the last stop may
        // have shown, including the stop notice and its reason.
        panel.Apply(PanelCommand.NewTake);
        Error(null);
        DoneNotes.Visibility = Visibility.Collapsed;
        DoneAllApps.Visibility = Visibility.Collapsed;
        DoneDuration.Visibility = Visibility.Collapsed;
        DoneTakeFiles.Visibility = Visibility.Collapsed;
        stopNotice = null;
        DoneStopReason.Visibility = Visibility.Collapsed;
        Show(panel.State);
    }
}
