/*
 * Builds the per-source controls and the recording plan for a take with several sources, and shows
 * its live and finished status. PictureBox and SoundBox fill combo boxes with Choice items whose
 * actions rewrite one source card; a selection queues that action through the dispatcher unless
 * the cards are being rebuilt. PrepareTake turns the card list into a TakePlan with one folder and
 * one file per source. CardTarget resolves each capture target, and AudioFor and FileOneAudioFor
 * map each route's app keys to process ids of the visible windows. The remaining methods draw area
 * frames, write engine status text and apply the panel theme.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Priderel.Core;
using Priderel.Windows.Audio;
using Priderel.Windows.Capture;
using Priderel.Windows.Localization;
using Priderel.Windows.Native;
using Priderel.Windows.Recording;
using Priderel.Windows.Rescue;

namespace Priderel.Windows.Ui
{
    public partial class MainWindow
    {
        /// <summary>
        /// Lists the picture choices for one card in this order: drag a new area, the card's
        /// current area if any, each visible window of other processes, then each monitor. sel
        /// stays -1, so nothing is selected, unless the card's kind and handle match an entry. n
        /// only feeds the automation id.
        /// </summary>
        private ComboBox PictureBox(TakeSource s, int n)
        {
            List<Choice> items = new() { new Choice(Strings.L("Lohista uus ala…"), () => PickCardArea(s.Id)) };
            int sel = -1;
            if (s.Kind == TakeKind.Area && s.Area is { } ar)
            {
                // The current-area entry has a null action, so picking it again changes nothing;
                // it only shows the area's size.
                sel = items.Count;
                items.Add(new Choice($"{Strings.L("Ala")} {ar.Width} × {ar.Height}", null));
            }
            // Windows of this process are left out, so the app's own window is never offered as a
            // picture.
            List<WindowList.Entry> windows = WindowList.Visible().Where(w => w.ProcessId != Environment.ProcessId).ToList();
            // This placeholder has a null action, so choosing it does nothing.
            if (windows.Count == 0) items.Add(new Choice(Strings.L("Ühtegi akent ei leitud"), null));
            foreach (WindowList.Entry w in windows)
            {
                if (s.Kind == TakeKind.Window && w.Handle.ToInt64() == s.Handle) sel = items.Count;
                WindowList.Entry entry = w;
                items.Add(new Choice(Strings.L("Aken") + ": " + WindowName(w), () => ChooseCardWindow(s.Id, entry)));
            }
            foreach (MonitorInfo m in monitors)
            {
                // A screen card is matched by comparing its stored handle with the monitor handle,
                // just as a window card is matched with the window handle.
                if (s.Kind == TakeKind.Screen && m.Handle.ToInt64() == s.Handle) sel = items.Count;
                MonitorInfo monitor = m;
                items.Add(new Choice(Strings.Lf("Ekraan %@", m.Number) + $" · {m.Width} × {m.Height}", () => ChooseCardDisplay(s.Id, monitor)));
            }
            ComboBox box = new() { ItemsSource = items, SelectedIndex = sel, MinWidth = 200 };
            AutomationProperties.SetAutomationId(box, $"TakePicture{n}");
            box.SelectionChanged += (_, _) =>
            {
                // Selections made while buildingCards is set are ignored, as are items without an
                // action. BeginInvoke queues the action to run after the selection change, not
                // inside the event.
                if (!buildingCards && box.SelectedItem is Choice c && c.Do is { } act) Dispatcher.BeginInvoke(act);
            };
            return box;
        }

        /// <summary>
        /// Lists the sound choices: automatic first (its label depends on whether the card is a
        /// window), one "only this app" entry per app key, a combined entry for several chosen
        /// apps, the checklist opener, and "no computer sound". For example, Only with one app
        /// selects that app's row, while Only with two apps selects the combined row.
        /// </summary>
        private ComboBox SoundBox(TakeSource s, int n)
        {
            bool windowSource = s.Kind == TakeKind.Window;
            List<Choice> items = new() { new Choice(windowSource ? Strings.L("Automaatne (akna äpp)") : Strings.L("Automaatne (ülejäänud äpid)"), () => ReplaceCard(s.Id, c => c with { Audio = TakeAudio.Automatic })) };
            int sel = s.Sound.Mode == TakeAudioMode.Automatic ? 0 : -1;
            // Collects app keys from other processes' visible windows, drops empty keys, and
            // removes duplicates and sorts case-insensitively.
            List<string> seen = WindowList.Visible()
                .Where(w => w.ProcessId != Environment.ProcessId)
                .Select(w => AppKeyOf(w.ProcessId))
                .Where(e => e.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(e => e, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Keys already stored on the card are appended even when no window of theirs is
            // visible, so the current choice still has a row.
            foreach (string e in s.Sound.Apps) if (!seen.Contains(e, StringComparer.OrdinalIgnoreCase)) seen.Add(e);
            foreach (string app in seen)
            {
                if (s.Sound.Mode == TakeAudioMode.Only && s.Sound.Apps.Count == 1 && string.Equals(s.Sound.Apps[0], app, StringComparison.OrdinalIgnoreCase))
                    sel = items.Count;
                string one = app;
                items.Add(new Choice(Strings.Lf("Ainult: %@", AppName(app)), () => ReplaceCard(s.Id, c => c with { Audio = TakeAudio.Only(one) })));
            }
            // The combined entry has a null action; it only displays a multi-app choice made
            // through the checklist.
            if (s.Sound.Mode == TakeAudioMode.Only && s.Sound.Apps.Count > 1)
            {
                sel = items.Count;
                items.Add(new Choice(Strings.Lf("Ainult: %@", string.Join(", ", s.Sound.Apps.Select(AppName))), null));
            }
            // The checklist action needs the box it belongs to, so the reference is declared here
            // and filled once the box exists, before any selection can run the action.
            ComboBox? boxRef = null;
            // The checklist starts with the card's apps only in Only mode. An empty result falls
            // back to Automatic instead of an empty Only list.
            items.Add(new Choice(Strings.L("Ainult valitud rakendused") + "…", () =>
                    OpenAppsChecklist(boxRef!, s.Sound.Mode == TakeAudioMode.Only ? s.Sound.Apps : Array.Empty<string>(),
                        chosen => ReplaceCard(s.Id, c => c with { Audio = chosen.Count == 0 ? TakeAudio.Automatic : TakeAudio.Only(chosen.ToArray()) }), false)));
            if (s.Sound.Mode == TakeAudioMode.None) sel = items.Count;
            items.Add(new Choice(Strings.L("Ilma arvuti helita"), () => ReplaceCard(s.Id, c => c with { Audio = TakeAudio.None })));
            ComboBox box = new() { ItemsSource = items, SelectedIndex = sel, MinWidth = 200 };
            boxRef = box;
            AutomationProperties.SetAutomationId(box, $"TakeSound{n}");
            box.SelectionChanged += (_, _) =>
            {
                if (!buildingCards && box.SelectedItem is Choice c && c.Do is { } act) Dispatcher.BeginInvoke(act);
            };
            return box;
        }

        /// <summary>The PID for one app key: a window source prefers its own window while that window
        /// still belongs to the app.</summary>
        private static uint PidFor(string key, TakeSource s, IReadOnlyList<WindowList.Entry> windows)
        {
            if (s.Kind == TakeKind.Window)
            {
                WindowList.Entry? ownWindow = windows.FirstOrDefault(w => w.Handle.ToInt64() == s.Handle);
                // The card's own window wins only while its process still maps to the same key. If
                // the window's app key has changed, the general search below is used.
                if (ownWindow != null && string.Equals(AppKeyOf(ownWindow.ProcessId), key, StringComparison.OrdinalIgnoreCase)) return ownWindow.ProcessId;
            }
            // Otherwise the first visible window with a matching key supplies the PID. 0 means no
            // match, and AudioFor drops it.
            return windows.FirstOrDefault(w => string.Equals(AppKeyOf(w.ProcessId), key, StringComparison.OrdinalIgnoreCase))?.ProcessId ?? 0;
        }

        /// <summary>File 1 gets the silencing hook when its route names apps but none of them is running.</summary>
        private static AudioPlan FileOneAudioFor(TakeRoute r, TakeSource s, IReadOnlyList<WindowList.Entry> windows)
        {
            AudioPlan plan = AudioFor(r, s, windows);
            LoopbackPlan route = MultiTake.Loopback(r);
            // Silencing applies when the route neither takes all sound nor is empty but no named
            // app resolved to a PID. For example, Include ["x"] with no window of x gives
            // IncludePids empty and SilentApps true.
            return !route.All && route.Include.Count > 0 && plan.IncludePids.Count == 0
                ? plan with { SilentApps = true }
                : plan;
        }

        /// <summary>The audio plan of one file: the PIDs of the apps its route includes, and the excluded
        /// apps when it records the rest of the computer.</summary>
        private static AudioPlan AudioFor(TakeRoute r, TakeSource s, IReadOnlyList<WindowList.Entry> windows)
        {
            LoopbackPlan route = MultiTake.Loopback(r);
            // Keys that resolve to 0 are dropped, and two keys that resolve to the same process
            // collapse into one PID.
            List<uint> apps = route.Include.Select(k => PidFor(k, s, windows)).Where(p => p != 0).Distinct().ToList();
            // The excluded apps are passed only when the route records the rest of the computer;
            // otherwise that slot is null.
            return new AudioPlan(r.Mic, route.All, apps, 0, null, 0, route.Rest ? route.Excluded : null, false);
        }

        /// <summary>
        /// Returns either a capture target or a user-facing problem, never both. A screen card with
        /// handle 0 uses the primary monitor. An area card without an Area falls through to the
        /// default message.
        /// </summary>
        private (CaptureTarget? Target, string? Problem) CardTarget(TakeSource s)
        {
            switch (s.Kind)
            {
                case TakeKind.Screen:
                    return (s.Handle != 0 ? CaptureTarget.ForMonitor(new IntPtr(s.Handle)) : CaptureTarget.PrimaryMonitor(), null);
                case TakeKind.Area when s.Area is { } ar:
                    return (CaptureTarget.ForArea(new IntPtr(s.Handle),
                        new Native.Win32.RECT { Left = ar.Left, Top = ar.Top, Right = ar.Right, Bottom = ar.Bottom }), null);
                case TakeKind.Window:
                    {
                        IntPtr window = new IntPtr(s.Handle);
                        // A window that has closed or is minimised is refused up front, because
                        // the message says a minimised window would record black.
                        if (!WindowsShell.Exists(window))
                            return (null, Strings.L("Valitud aken suleti. Vali uus aken ja vajuta uuesti Salvesta."));
                        // The message names the window by its remembered title for this card id,
                        // falling back to the card's app.
                        string name = cardWindowTitles.GetValueOrDefault(s.Id, s.App);
                        if (WindowsShell.Minimised(window))
                            return (null, Strings.Lf("Aken „%@“ on minimeeritud: salvestus jääks mustaks. Too aken ette (klõpsa sellel tegumiribal) ja vajuta uuesti Salvesta.", name));
                        return (CaptureTarget.ForWindow(window), null);
                    }
                default:
                    return (null, Strings.L("Vali kõigepealt pilt: ala, aken või kogu ekraan"));
            }
        }

        /// <summary>Builds the plan of a take with several sources: one folder, one file per source.
        /// A null plan means no take; with a reason set, the take cannot start.</summary>
        private (TakePlan? Plan, string? Reason) PrepareTake()
        {
            // (null, null) lets the caller record normally; a non-null reason blocks the start.
            if (!TakeActive) return (null, null);
            List<TakeSource> sources = TakeSources();
            // A single source records as an ordinary recording.
            if (sources.Count < 2) return (null, null);
            if (!MultiTake.Ready(sources))
                return (null, Strings.L("Vali kõigepealt pilt: ala, aken või kogu ekraan"));
            (IReadOnlyList<TakeRoute> routes, IReadOnlyList<TakeNotice> _) = MultiTake.Routes(sources, AppName);
            IReadOnlyList<WindowList.Entry> windows = WindowList.Visible();
            string stamp = RecordingName(SessionPaths.Stamp(DateTime.Now));
            string folder = MultiTake.FolderName(folders.SaveRoot, stamp);
            IReadOnlyList<string> names = MultiTake.FileNames(folder, sources, KindLabel, Strings.L("kaamera"));
            IReadOnlyList<int?> numbers = MultiTake.FileNumbers(sources);
            // One upper-case GUID is shared by every file of this take.
            string take = Guid.NewGuid().ToString().ToUpperInvariant();
            List<TakeMember> cards = new();
            TakeFile? camera = null;
            // Starts at 1 because source 0 is file one, built after the loop with its own audio
            // plan. A camera source becomes the camera file instead of a capture member.
            for (int i = 1; i < sources.Count; i++)
            {
                TakeFile file = new(take, folder, names[i], numbers[i]);
                if (sources[i].IsCamera) { camera = file; continue; }
                (CaptureTarget? target, string? problem) = CardTarget(sources[i]);
                // The first source without a target aborts the whole plan, with its file number
                // and kind in front of the problem.
                if (target == null)
                    return (null, numbers[i] + " · " + KindLabel(sources[i]) + ": " + problem);
                cards.Add(new TakeMember(target, AudioFor(routes[i], sources[i], windows), file, KindLabel(sources[i])));
            }
            TakeFile fileOne = new(take, folder, names[0], numbers[0]);
            takeFileOneLabel = KindLabel(sources[0]);
            // Logs every source's file name, kind and route, so the chosen audio routing can be
            // checked later.
            AppLog.Write("take " + folder + ": " + string.Join("; ", sources.Select((s, i) => $"{names[i]} [{s.Kind}] route sys={routes[i].SystemAudio} apps={string.Join(',', routes[i].Apps ?? Array.Empty<string>())} excl={string.Join(',', routes[i].ExcludedApps ?? Array.Empty<string>())} mic={routes[i].Mic}")));
            return (new TakePlan(fileOne, FileOneAudioFor(routes[0], sources[0], windows), cards, camera), null);
        }

        private void ShowTakeFrames()
        {
            // With no active take an empty list is walked, so no frames appear.
            foreach (TakeSource s in TakeActive ? extraCards : new List<TakeSource>())
            {
                if (s.Kind != TakeKind.Area || s.Area is not { } ar) continue;
                // An area is drawn only if its stored handle matches a known monitor; otherwise it
                // gets no frame.
                MonitorInfo? monitor = monitors.FirstOrDefault(m => m.Handle.ToInt64() == s.Handle);
                if (monitor == null) continue;
                AreaFrame frame = new(monitor, new Native.Win32.RECT { Left = ar.Left, Top = ar.Top, Right = ar.Right, Bottom = ar.Bottom });
                frame.Show();
                // Kept in takeFrames so CloseTakeFrames can close them and clear the list.
                takeFrames.Add(frame);
            }
        }

        private void CloseTakeFrames()
        {
            foreach (AreaFrame frame in takeFrames) frame.Close();
            takeFrames.Clear();
        }

        private void ShowLiveTake()
        {
            // Without an engine or a take folder there is no take, so the lines are hidden.
            if (engine == null || engine.TakeFolder == null)
            {
                LiveTakeLines.Visibility = Visibility.Collapsed;
                return;
            }
            // File one is always listed first and shown as recording.
            List<string> lines = new() { "1 · " + takeFileOneLabel + " · " + Strings.L("salvestab") };
            // files the engine lost during the take read as stopped
            IReadOnlyList<(int? Number, string Kind, double)> lost = engine.ExtraLost;
            foreach ((int? number, string kind, int w, int h, string _) in engine.ExtraFiles)
                lines.Add(number + " · " + kind + " " + w + " × " + h + " · " + (lost.Any(l => l.Number == number) ? Strings.L("peatus") : Strings.L("salvestab")));
            // pictures that failed to start read as stopped too
            foreach (string startError in engine.ExtraStartErrors)
            {
                // Each start error is split on '|' into at most three parts; the first two are
                // shown as number and kind. For example, "2|kind|text" becomes "2 · kind · "
                // followed by the stopped label.
                string[] part = startError.Split('|', 3);
                lines.Add(part[0] + " · " + part[1] + " · " + Strings.L("peatus"));
            }
            if (engine.RecordsCameraFile)
                lines.Add(Strings.L("Kaamera") + " · " + Strings.L("salvestab"));
            LiveTakeLines.Text = string.Join("\n", lines);
            LiveTakeLines.Visibility = Visibility.Visible;
        }

        private void ShowDoneTake(RecorderEngine e, List<string> notes)
        {
            // Without a take folder the finished-files text is hidden and no notes are added.
            if (e.TakeFolder == null) { DoneTakeFiles.Visibility = Visibility.Collapsed; return; }
            foreach ((int? num, string kind, IReadOnlyDictionary<AudioSourceKind, float> peaks, bool through) in e.ExtraPeaks)
            {
                // The warning arms only when every peak was attached (`through`) and no sound but the
                // microphone's reached the file.
                if (through && peaks.Where(kv => kv.Key != AudioSourceKind.Microphone).All(kv => kv.Value < 0.0001f))
                    notes.Add(Strings.Lf("Salvestuse ajal ei tulnud heli (%@) – failis on vaikne helirada.", num + " · " + kind));
            }
            List<string> lines = new() { Strings.Lf("Failid on kaustas %@", Path.GetFileName(e.TakeFolder)) };
            foreach (TakeFileResult done in e.TakeResults)
            {
                // A result with a number shows it in the current culture; a result without one is
                // labelled as the camera.
                string prefix = done.Number is { } n ? n.ToString(System.Globalization.CultureInfo.CurrentCulture) : Strings.L("Kaamera");
                // A delivered file shows its name and length. Otherwise the error is shown, or an
                // empty string when the error is null.
                lines.Add(done.Result.DeliveredPath is { } saved
                    ? prefix + " · " + Path.GetFileName(saved) + " · " + Strings.Lf("Pikkus %@", Format(done.Result.Seconds))
                    : Strings.Lf("%1$@ · fail puudub: %2$@", prefix, done.Result.Error ?? ""));
                // A separate tracks file adds an indented line under its file.
                if (done.Result.TracksPath is { } tracks)
                    lines.Add("   " + Strings.Lf("Eraldi rajad: %@", Path.GetFileName(tracks)));
            }
            DoneTakeFiles.Text = string.Join("\n", lines);
            DoneTakeFiles.Visibility = Visibility.Visible;
        }

        // Day icon shows while the panel is dark (click → lighten up).
        private void ApplyThemeButton()
        {
            bool dark = PanelLook.Dark;
            ThemeButton.Content = dark ? "\uE706" : "\uE708";
            ThemeButton.ToolTip = Strings.L(PanelThemes.ButtonHelpKey(dark));
            AutomationProperties.SetName(ThemeButton, Strings.L("Päev või öö"));
            AutomationProperties.SetHelpText(ThemeButton, Strings.L(PanelThemes.ButtonHelpKey(dark)));
            // The item status exposes the current look as "dark" or "light" to UI automation.
            AutomationProperties.SetItemStatus(ThemeButton, dark ? "dark" : "light");
        }

        private void OnThemeButton(object sender, RoutedEventArgs e) =>
            ChooseTheme(PanelThemes.Toggled(PanelLook.Dark));

        /// <summary>Applies one theme choice (the button toggles; the settings pick directly) and
        /// keeps it in the settings.</summary>
        internal void ChooseTheme(PanelTheme t)
        {
            // Returns early only when both the stored setting and the applied look already equal
            // t. If either one differs, both are updated.
            if (PanelThemes.Parse(settings.Theme) == t && PanelLook.Choice == t) return;
            settings.Theme = PanelThemes.Key(t);
            PanelLook.Apply(t);
            AppLog.Write($"theme chosen: {settings.Theme} (shows {(PanelLook.Dark ? "dark" : "light")})");
            ApplyThemeButton();
            // When the language can be switched the whole panel is rebuilt; otherwise the settings
            // are saved directly and an open settings window is refreshed.
            if (CanSwitchLanguage) RebuildPanel(); else { SaveSettings(); settingsWindow?.Refresh(); }
        }
    }
}
