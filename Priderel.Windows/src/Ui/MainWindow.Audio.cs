using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Priderel.Windows.Audio;
using Priderel.Core;
using Priderel.Windows.Localization;
using Priderel.Windows.Recording;
using Priderel.Windows.Rescue;

namespace Priderel.Windows.Ui;

// Microphone and sounds on MainWindow: the microphone list and its automatic
// pick, the line that explains the choice, the level preview and the panel's
// sound line.
public partial class MainWindow
{
    // ---- Microphone -------------------------------------------------------

    /// <summary>The chosen microphone, or the automatic one; null if none is usable.</summary>
    MicCandidate? EffectiveMic => MicRanking.Effective(
        MicBox.IsChecked == true, settings.MicDevice, mics, autoChoice);

    /// <summary>
    /// Wires the sound handlers; each call adds another subscription, so this runs once per window.
    /// </summary>
    void InitSound()
    {
        levelTimer.Tick += (_, _) => LevelTick();

        // One handler serves both events, because MicOnOff reads MicBox.IsChecked itself.
        void onOff(object _, RoutedEventArgs e) => MicOnOff();
        MicBox.Checked += onOff;
        MicBox.Unchecked += onOff;
        // System audio on or off changes the explanation under the list.
        SystemBox.Checked += (_, _) => ShowMicWhy();
        SystemBox.Unchecked += (_, _) => ShowMicWhy();

        // The list is probed only when the automatic choice is on.
        Loaded += async (_, _) => await RefreshMicsAsync(
            MicBox.IsChecked == true && settings.MicDevice == null);

        // The preview follows the window's visibility.
        IsVisibleChanged += (_, _) => UpdatePreview();
        StateChanged += (_, _) => UpdatePreview();
        // Stops the timer and the preview so nothing keeps reading a device after the window has
        // closed.
        Closed += (_, _) => { levelTimer.Stop(); StopPreview(); };
    }

    void ApplySoundTexts()
    {
        AutomationProperties.SetName(MicDeviceBox, Strings.L("Mikrofon"));
        AutomationProperties.SetName(MicLevelBar, Strings.L("Mikrofon"));
        LiveMicLabel.Text = Strings.L("Mikrofon");
        LiveSystemLabel.Text = Strings.L("Arvuti heli");
        AutomationProperties.SetName(LiveMicBar, Strings.L("Mikrofon"));
        AutomationProperties.SetName(LiveSystemBar, Strings.L("Arvuti heli"));
        AutomationProperties.SetName(LevelWave, Strings.L("Helilaine"));
        // Rebuilt because the first entry and the not-found entry are localized text.
        FillMicBox();
        ShowMicWhy();   // the reasons follow the language too
    }

    /// <summary>Loads the list, and on demand runs the check that chooses the microphone.</summary>
    async System.Threading.Tasks.Task RefreshMicsAsync(bool probe)
    {
        if (probe)
        {
            // Set before StopPreview so that any UpdatePreview during the check does not reopen
            // the preview.
            autoPickRunning = true;
            // The preview would hold the endpoint the check opens.
            StopPreview();
            ShowMicWhy();   // the line says it is looking
        }

        var choice = autoChoice;    // today's answer stays if the check fails
        List<MicCandidate> list;
        try
        {
            (list, choice, var info) = await System.Threading.Tasks.Task.Run(() =>
            {
                // Listing, ranking and probing run on a worker thread, so the window does not
                // stall while endpoints are opened.
                var ranked = MicRanking.Rank(Audio.MicDevices.List(), Audio.MicDevices.OutputContainer());
                var (pick, chosen) = MicRanking.AutoPick(ranked,
                    probe ? (MicCandidate m) => Audio.MicDevices.Probe(m.Id, 0.6) : null);
                // One log line, for example "microphones: Desk [bluetooth 3 default -41 dB];
                // automatic pick: Desk"; a peak of -41.4 is printed as -41.
                var info = "microphones: " + (chosen.Count == 0 ? "none"
                    : string.Join("; ", chosen.Select(m =>
                        $"{m.Name} [{m.Transport} {m.Score}{(m.IsDefault ? " default" : "")}"
                        + (m.ProbedPeakDb is double d ? $" {d:F0} dB" : "") + "]")))
                    + (probe ? $"; automatic pick: {pick?.Name ?? "none"}" : "");
                return (chosen, probe ? pick : null, info);
            });
            Rescue.AppLog.Write(info);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Any other failure keeps the previous list and choice; out of memory is not caught.
            Rescue.AppLog.Write($"microphone list failed: {e.Message}");
            list = mics;        // the old list stays; nothing is lost
        }
        // The continuation runs back on the UI thread, so these fields are only changed there.
        mics = list;
        // A failed probe still counts as done and clears the running flag, so it is not retried
        // automatically and the preview can resume.
        if (probe) { autoChoice = choice; autoPickDone = true; autoPickRunning = false; }
        // An automatic choice that is gone from the list is dropped.
        else if (autoChoice != null && !mics.Any(m => m.Id == autoChoice.Id)) autoChoice = null;
        FillMicBox();
        ShowMicWhy();
        UpdatePreview();
    }

    void FillMicBox()
    {
        // Stops OnMicDeviceChanged from storing the indexes set below as a user choice; the
        // finally keeps the flag from sticking if a setter throws.
        micBoxFilling = true;
        try
        {
            var names = new List<string> { Strings.L("Automaatne") };
            // Parallel to names: index 0 is "Automatic" (null), and both lists always have the
            // same length.
            micIds = new List<string?> { null };
            // Concat keeps the ranked order within each group.
            foreach (var m in mics.Where(m => m.Transport != "virtual")
                             .Concat(mics.Where(m => m.Transport == "virtual")))
            {
                names.Add(m.Name);      // virtual devices are listed, but last
                micIds.Add(m.Id);
            }
            // A chosen device that is not plugged in stays chosen and shows as not found.
            int sel = 0;
            if (settings.MicDevice is { Length: > 0 } chosen)
            {
                // A stored id that is missing gets its own entry mapped to the same id, so
                // selecting it later changes nothing.
                sel = micIds.IndexOf(chosen);
                if (sel < 0) { names.Add(Strings.L("Seadet ei leitud")); micIds.Add(chosen); sel = names.Count - 1; }
            }
            MicDeviceBox.ItemsSource = names;
            MicDeviceBox.SelectedIndex = sel;
            MicDeviceBox.IsEnabled = MicBox.IsChecked == true;
        }
        finally { micBoxFilling = false; }
    }

    void OnMicDeviceChanged(object sender, SelectionChangedEventArgs e)
    {
        // The index is -1 while ItemsSource is being replaced.
        if (micBoxFilling || MicDeviceBox.SelectedIndex < 0 || MicDeviceBox.SelectedIndex >= micIds.Count) return;
        var id = micIds[MicDeviceBox.SelectedIndex];
        // Picking the entry that is already stored does not save again.
        if (id == settings.MicDevice) return;
        settings.MicDevice = id; settings.Save();
        Rescue.AppLog.Write("microphone chosen: "
            + (id == null ? "automatic" : mics.FirstOrDefault(m => m.Id == id)?.Name ?? id));
        ShowMicWhy();   // the reasons describe the newly chosen microphone
        // If a pick has already run, "Automatic" reuses it without probing again.
        if (id == null && !autoPickDone && !autoPickRunning)
        {
            // "Automatic" chosen before any pick ran: probe now.
            _ = RefreshMicsAsync(true);
            // The refresh ends with UpdatePreview itself.
            return;
        }
        UpdatePreview();
    }

    void MicOnOff()
    {
        MicDeviceBox.IsEnabled = MicBox.IsChecked == true;
        ShowMicWhy();   // the line changes with the switch
        // Switched on with the automatic choice and no pick yet: probe.
        if (MicBox.IsChecked == true && settings.MicDevice == null && !autoPickDone && !autoPickRunning
            && IsLoaded)
            _ = RefreshMicsAsync(true);
        else
            UpdatePreview();
    }

    // ---- What is taken away, and why -------------------------------------

    static string Reasons(MicCandidate m)
        => string.Join(", ", m.Reasons.Select(r =>
        {
            // The ranking gives a localization key, plus an argument for keys that take one.
            var (key, arg) = MicRanking.ReasonKey(r);
            return arg == null ? Strings.L(key) : Strings.Lf(key, arg);
        }));

    // The line under the list: which microphone records and why. With the
    // microphone off it only says when the computer's sound is recorded alone.
    void ShowMicWhy()
    {
        if (MicWhyLine == null) return;
        string? line = null;
        if (MicBox.IsChecked != true)
        {
            if (SystemBox.IsChecked == true)
                line = Strings.L("salvestan ainult arvuti heli");
        }
        else if (settings.MicDevice == null)
        {
            var chosen = EffectiveMic;
            // The searching text shows only while there is no earlier choice; a repeat check keeps
            // showing the current pick.
            line = autoPickRunning && autoChoice == null
                ? Strings.L("Otsin parimat mikrofoni…")       // no candidate chosen yet, so no reasons
                : chosen == null ? Strings.L("Sobivat mikrofoni ei leitud")
                : Strings.Lf("%@ (automaatne)", chosen.Name) + " · " + Reasons(chosen);
        }
        else
        {
            var chosen = EffectiveMic;
            // A stored device that is missing from the list is reported as not found.
            line = chosen == null ? Strings.L("Seadet ei leitud") : Reasons(chosen);
        }
        // A Bluetooth microphone shows its level only while recording.
        if (line != null && MicBox.IsChecked == true)
        {
            var mic = EffectiveMic;
            if (mic != null && mic.Transport == "bluetooth")
                line += ", " + Strings.L("nivoo ilmub salvestamisel (eelkuulamine viiks kõrvaklapid kõnerežiimi)");
        }
        MicWhyLine.Text = line ?? "";
        // Collapsed rather than left empty, so it takes no space.
        MicWhyLine.Visibility = line == null ? Visibility.Collapsed : Visibility.Visible;
        // The closed box shows "Automatic", not why
        MicDeviceBox.ToolTip = line;
        AutomationProperties.SetHelpText(MicDeviceBox, line ?? "");
    }

    // ---- Preview while it is open ----------------------------------------

    void UpdatePreview()
    {
        var mic = EffectiveMic;
        // Previews only in a visible, idle window with no pick running;
        // a Bluetooth microphone gets none.
        if (IsVisible && WindowState != WindowState.Minimized && panel.State == PanelState.Ready
            && engine == null && !autoPickRunning && mic != null && mic.Transport != "bluetooth") {
            // Reopened only when the device changes; the same device keeps its running preview.
            if (micPreview?.DeviceId != mic.Id) {
                StopPreview();
                micPreview = Audio.MicPreview.Open(mic.Id);
            }
        }
        else StopPreview();

        // The timer also runs while recording, paused or saving, to drive the live bars when there is no
        // preview.
        if (micPreview != null || panel.State is PanelState.Recording or PanelState.Paused or PanelState.Saving)
            levelTimer.Start();
        else
        {
            levelTimer.Stop();
            SetBar(MicLevelBar, 0, MicBox.IsChecked == true);
        }
    }

    void StopPreview()
    {
        var p = micPreview; micPreview = null;   // before Dispose: the tick reads it
        p?.Dispose();
    }

    // ---- The panel's sound line ------------------------------------------

    void ShowSound(PanelState s)
    {
        bool recording = s is PanelState.Recording or PanelState.Paused or PanelState.Saving;
        // Only on the first step into Recording or Saving, so Recording to Saving keeps the same
        // wave.
        if (recording && soundWatch == null)
        {
            // Fresh wave for this take; earlier samples would shift every bar.
            soundWatch = new SoundWatch();
            levelTicks = 0;
            LevelWave.Clear();
            LiveSoundWarning.Visibility = Visibility.Collapsed;
            LiveMicBack.Visibility = System.Windows.Visibility.Collapsed;
            // soundRec holds microphone on, system sound on, app names, and microphone name.
            LiveMicText.Text = soundRec.Item1 ? soundRec.Item4 : Strings.L("Väljas");
            // No app names means every app is heard.
            LiveSystemText.Text = soundRec.Item2 ? soundRec.Item3 ?? Strings.L("Kõik rakendused") : Strings.L("Väljas");
            LiveMicText.ToolTip = LiveMicText.Text;
            LiveSystemText.ToolTip = LiveSystemText.Text;
            StopPreview();   // the preview and the recorder do not share an endpoint
        }
        else if (!recording) soundWatch = null;

        // Back to ready: the list is read again, unprobed.
        if (s == PanelState.Ready && lastSoundState != PanelState.Ready && IsLoaded)
            _ = RefreshMicsAsync(false);
        lastSoundState = s;
        UpdatePreview();
    }

    // What the live panel shows for this take: whether the microphone and the
    // computer's sound are on, which apps are heard and which microphone records.
    void NoteSoundAtStart(RecordOptions o)
    {
        // A take's first-file audio settings override the plain options.
        bool mic = o.Take?.FileOneAudio.Microphone ?? o.Microphone;
        bool sys = o.Take is { } t ? t.FileOneAudio.All || t.FileOneAudio.IncludePids.Count > 0
            : o.SystemAudio;
        // The window's exe name loses ".exe" in any case, so "Notepad.EXE" shows as "Notepad".
        string? app = o.Take == null && o.SystemAudio && o.OnlyWindowAppAudio
            ? recordingWindowForSound is { } w
                ? Native.WindowsShell.ProcessExe(w.ProcessId).Replace(".exe", "",
                    StringComparison.OrdinalIgnoreCase)
                : null
            : null;
        // Runs before recordingChosenApps is read below.
        NoteChosenAppsAtStart(o);
        // Silent apps also count as computer sound being on.
        if (o.Take is { } tt) sys |= tt.FileOneAudio.SilentApps;
        if (app == null && recordingChosenApps is { Count: > 0 } listed)
            app = AppNames(listed);   // apps of the take, if not yet named a window
        // The microphone name is captured now, so changing the choice mid-take does not change the
        // panel.
        soundRec = (mic, sys, app, EffectiveMic?.Name ?? "");
    }
}
