/*
 * Drives the live sound meters and once-a-tenth-tick sound warnings while recording, runs the
 * library's subtitle actions, and builds the list of take sources for recording several videos at
 * once. ProgressPiece fills the librarySubsLabels and libraryEmbedLabels maps with progress labels
 * keyed by path, and OnSubtitleWork later either rewrites those labels in place or rebuilds the
 * library when the set of running jobs changes. Take cards live in extraCards as records that are
 * swapped whole, and every checkbox or selection change queues RefreshTakes through the dispatcher
 * rather than running it inline.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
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
    private void LevelTick()
    {
        // Outside a recording only the mic preview bar moves; the live bars and the wave are left
        // as they were.
        if (panel.State is not (PanelState.Recording or PanelState.Paused))
        {
            SetBar(MicLevelBar, micPreview?.Level ?? 0f, MicBox.IsChecked == true);
            return;
        }
        if (engine == null) return;

        bool paused = panel.State == PanelState.Paused;
        var (mic, system) = engine.Levels();
        // The fourth tuple item is not needed here.
        var (micOn, systemOn, systemApps, _) = soundRec;
        SetBar(LiveMicBar, mic, micOn);
        SetBar(LiveSystemBar, system, systemOn);
        // The wave gets the louder of the enabled sources, so a disabled source can never lift it,
        // and it is pushed flat while paused.
        LevelWave.Push(paused ? 0 : LevelMeter.Fraction(Math.Max(micOn ? mic : 0f, systemOn ? system : 0f)), paused);

        // The sound check only needs to run about once a second.
        if (++levelTicks % 10 != 0 || paused || soundWatch == null) return;

        var sources = new List<(int?, float, string?)>();
        var extras = engine.ExtraLevels;
        if (systemOn)
        {
            // The system sound is tagged as file 1 only when extra files exist; with a single file
            // it carries no file number.
            int? file = extras.Count > 0 ? 1 : null;
            sources.Add((file, system, systemApps));
        }
        foreach (var (file, _, level) in extras)
            sources.Add((file, level, null));

        var (warnings, micBack) = soundWatch.Update(engine.RecordedSeconds, micOn, mic, engine.MicSignal(), sources, DateTime.Now);
        var lines = warnings
            .Select(w => w.Args.Length == 0 ? Strings.L(w.Key) : Strings.Lf(w.Key, w.Args))
            .ToList();

        // With chosen apps and no extra files, the generic silent-file warning is swapped for the
        // text from OtherPlayingWarning, if that returns one and the silent warning is actually
        // present.
        if (systemOn && extras.Count == 0 && recordingChosenApps is { Count: > 0 })
        {
            var silent = SoundWatch.SilentFileText(null, systemApps);
            int at = warnings.FindIndex(w => w.Key == silent.Key);
            string? other = OtherPlayingWarning(at >= 0);
            if (other != null && at >= 0)
                lines[at] = other;
        }

        // The text is compared before it is written, so the log gets one line per change rather
        // than one per check.
        string text = string.Join("\n", lines);
        if (LiveSoundWarning.Text != text)
        {
            if (text.Length > 0)
                AppLog.Write("sound warning: " + string.Join(" | ", warnings.Select(w => w.Key.Substring(0, Math.Min(40, w.Key.Length)))));
            LiveSoundWarning.Text = text;
        }
        LiveSoundWarning.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        LiveMicBack.Text = Strings.L("Mikrofon töötab jälle.");
        LiveMicBack.Visibility = micBack ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A frozen brush can no longer be changed, so WPF can share it between bars without change
    /// tracking.
    /// </summary>
    private static Brush Frozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    private static void SetBar(ProgressBar bar, float level, bool on)
    {
        // A disabled source always shows an empty bar, whatever level it reports.
        double fraction = on ? LevelMeter.Fraction(level) : 0;
        // Changes of 0.004 or less are skipped, so a bar at 0.500 ignores 0.503 and avoids a
        // redraw on every tick.
        if (Math.Abs(bar.Value - fraction) > 0.004)
            bar.Value = fraction;

        // Zone 1 gives the warning colour, zone 2 red, and any other value green.
        Brush brush = LevelMeter.Zone(fraction) switch
        {
            1 => BarWarn,
            2 => BarRed,
            _ => BarGreen,
        };
        if (bar.Foreground != brush)
            bar.Foreground = brush;

        // The cast truncates, so 0.999 is announced as 99 percent; the status is written only when
        // it differs, which spares screen readers repeated change events.
        string status = on ? Strings.Percent((int)(fraction * 100)) : Strings.L("Väljas");
        if (AutomationProperties.GetItemStatus(bar) != status)
            AutomationProperties.SetItemStatus(bar, status);
    }

    private void InitSubtitles()
    {
        SubtitleCenter.Settings = settings;
        // A report with changed set to true also reloads the library, so new subtitle files
        // appear.
        SubtitleCenter.Report = (message, changed) =>
        {
            LibraryNote(message);
            if (changed) ReloadLibrary();
        };
        SubtitleCenter.Changed += OnSubtitleWork;
        // The handler is removed when the window closes, so job updates no longer reach a closed
        // window.
        Closed += (_, _) => SubtitleCenter.Changed -= OnSubtitleWork;
    }

    /// <summary>
    /// Sorting makes the key depend only on which paths have jobs, not on dictionary order, and '#'
    /// keeps subtitle jobs apart from embed jobs; jobs {b, a} with no embeds give "a|b#".
    /// </summary>
    private static string JobsKey() =>
        string.Join("|", SubtitleCenter.Jobs.Keys.OrderBy(k => k))
        + "#" + string.Join("|", SubtitleCenter.EmbedJobs.Keys.OrderBy(k => k));

    private void OnSubtitleWork()
    {
        string key = JobsKey();
        // The key is stored even when the library is not redrawn, so a later tick takes the
        // cheaper label-only path.
        if (key != subtitleJobsShown)
        {
            // A job started or ended: the rows themselves change.
            subtitleJobsShown = key;
            // The library is not rebuilt during a rename, which would otherwise replace the row
            // being edited.
            if (LibraryOpen && libraryRenaming == null)
                ShowLibrary();
            return;
        }

        foreach (var (path, label) in librarySubsLabels)
        {
            // Only labels registered by ProgressPiece are touched; progress 0.456 shows as 45.
            if (SubtitleCenter.Jobs.TryGetValue(path, out double progress))
                label.Text = Strings.Lf("Subtiitrid… %@ %%", new object[] { (int)(progress * 100) });
        }
        foreach (var (path, label) in libraryEmbedLabels)
        {
            if (SubtitleCenter.EmbedJobs.TryGetValue(path, out double progress))
                label.Text = Strings.Lf("Põimin subtiitreid… %@ %%", new object[] { (int)(progress * 100) });
        }
    }

    /// <summary>
    /// A length cached as null rules the item out, while an item with no cached length yet is still
    /// allowed.
    /// </summary>
    private bool CanSubtitle(LibraryItem i) =>
        (i.Kind is LibraryKind.Whole or LibraryKind.Snippet)
        && (!libraryLengths.TryGetValue(LengthKey(i), out var length) || length.HasValue);

    /// <summary>
    /// Embedding is offered only for whole recordings that need no repair, have no embed job
    /// running and pass SubtitleEmbed.CanEmbed.
    /// </summary>
    private bool CanEmbedSubtitles(LibraryItem i) =>
        i.Kind == LibraryKind.Whole
        && !NeedsRepair(i)
        && !SubtitleCenter.EmbedJobs.ContainsKey(i.Path)
        && SubtitleEmbed.CanEmbed(i.Path);

    /// <summary>
    /// Without the feature the title only gains the Pro marker; the menu item is still added and
    /// the action checks access again.
    /// </summary>
    private static string ProTitle(string title, ProFeature f) =>
        ProAccess.Allows(f) ? title : title + " " + Strings.L("(Pro)");

    private void AddSubtitleMenuItems(LibraryItem item, Func<string, string, Action, MenuItem> add)
    {
        if (CanSubtitle(item))
            add(ProTitle(Strings.L("Tee subtiitrid…"), ProFeature.Captions), "Subtitles", () => OpenSubtitleWindow(item));
        if (CanEmbedSubtitles(item))
            add(ProTitle(Strings.L("Põimi subtiitrid videosse"), ProFeature.Captions), "Embed", () => EmbedSubtitles(item));
    }

    private void OpenSubtitleWindow(LibraryItem item)
    {
        if (!ProAccess.Allows(ProFeature.Captions))
        {
            LibraryNote(Strings.L("Subtiitrid") + " " + Strings.L("(Pro)"));
            return;
        }
        // At most one subtitle window per path: a second request brings the open one to the front.
        if (subtitleWindows.TryGetValue(item.Path, out var open))
        {
            open.Activate();
            return;
        }
        AppLog.Write("subtitles window " + item.Path);
        var window = new SubtitleWindow(item.Path) { Owner = this };
        subtitleWindows[item.Path] = window;
        // On close the path is freed for a new window and the library reloads to pick up any files
        // it wrote.
        window.Closed += (_, _) =>
        {
            subtitleWindows.Remove(item.Path);
            ReloadLibrary();
        };
        window.Show();
    }

    private void EmbedSubtitles(LibraryItem item)
    {
        if (!ProAccess.Allows(ProFeature.Captions))
        {
            LibraryNote(Strings.L("Subtiitrid") + " " + Strings.L("(Pro)"));
            return;
        }
        // Any earlier note is cleared before the job starts.
        LibraryNote(null);
        SubtitleCenter.Embed(item.Path);
    }

    private FrameworkElement? SubtitleChip(LibraryItem item, int n)
    {
        // Images never get the chip, even when subtitle files sit beside them.
        if (item.Kind == LibraryKind.Image || !Subtitles.HasSubtitles(item.Path))
            return null;

        Border chip = Badge("CC", (Brush)FindResource("Muted"));
        chip.CornerRadius = new CornerRadius(3);
        chip.ToolTip = Strings.L("Subtiitrid on olemas (.srt, .vtt)");
        var label = (TextBlock)chip.Child;
        AutomationProperties.SetName(label, Strings.L("Subtiitrid on olemas"));
        AutomationProperties.SetHelpText(label, Strings.L("Subtiitrid on olemas (.srt, .vtt)"));
        // The row number n keeps the automation id unique per row.
        AutomationProperties.SetAutomationId(label, $"LibraryCC{n}");
        return chip;
    }

    /// <summary>
    /// Being an iterator, nothing here runs until the result is enumerated; only then are the old
    /// labels for this path dropped, so a finished job leaves no stale label for OnSubtitleWork.
    /// </summary>
    private IEnumerable<FrameworkElement> SubtitleProgress(LibraryItem item, int n)
    {
        librarySubsLabels.Remove(item.Path);
        libraryEmbedLabels.Remove(item.Path);
        if (SubtitleCenter.Jobs.TryGetValue(item.Path, out double subs))
        {
            yield return ProgressPiece(item.Path,
                Strings.Lf("Subtiitrid… %@ %%", new object[] { (int)(subs * 100) }),
                Strings.L("Katkesta subtiitrid"),
                $"LibrarySubsProgress{n}", $"LibrarySubsCancel{n}",
                librarySubsLabels, () => SubtitleCenter.Cancel(item.Path));
        }
        if (SubtitleCenter.EmbedJobs.TryGetValue(item.Path, out double embed))
        {
            yield return ProgressPiece(item.Path,
                Strings.Lf("Põimin subtiitreid… %@ %%", new object[] { (int)(embed * 100) }),
                Strings.L("Katkesta põimimine"),
                $"LibraryEmbedProgress{n}", $"LibraryEmbedCancel{n}",
                libraryEmbedLabels, () => SubtitleCenter.CancelEmbed(item.Path));
        }
    }

    private FrameworkElement ProgressPiece(string path, string text, string cancelName, string labelId, string cancelId,
        Dictionary<string, TextBlock> labels, Action cancel)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        var label = new TextBlock
        {
            Text = text,
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("Muted"),
        };
        AutomationProperties.SetAutomationId(label, labelId);
        // A later call for the same path overwrites the entry, so the newest label is the one
        // updated.
        labels[path] = label;

        var cancelButton = new Button
        {
            Content = "✕",
            Width = 22,
            Height = 20,
            Padding = new Thickness(0),
            MinWidth = 0,
            MinHeight = 0,
            Margin = new Thickness(4, 0, 0, 0),
            ToolTip = Strings.L("Katkesta"),
        };
        AutomationProperties.SetAutomationId(cancelButton, cancelId);
        AutomationProperties.SetName(cancelButton, cancelName);
        cancelButton.Click += (_, _) => cancel();

        row.Children.Add(label);
        row.Children.Add(cancelButton);
        return row;
    }

    // The transcript (.txt) stays; only the subtitle files go to the recycle bin.
    private static void TrashSubtitlesOf(string media)
    {
        foreach (string path in Subtitles.ExistingSidecars(media)
                     .Where(p => !p.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)))
        {
            // A failed send is only logged and the loop moves on to the next file.
            bool ok = RecycleBin.Send(path);
            AppLog.Write("library trash " + path + ": " + (ok ? "ok" : "failed"));
        }
    }

    private void InitTakes()
    {
        AddTakeButton.Content = Strings.L("＋ Lisa teine video samal ajal") + "  " + Strings.L("(Pro)");
        AddTakeButton.ToolTip = Strings.L("Salvesta korraga ka teine aken või ekraan, oma faili ja oma heliga");
        // Every toggle that changes audio or camera files refreshes the take cards.
        foreach (var box in new[] { MicBox, SystemBox, AppOnlyBox, CameraFileBox })
        {
            box.Checked += (_, _) => RefreshTakesLater();
            box.Unchecked += (_, _) => RefreshTakesLater();
        }
        ModeBox.SelectionChanged += (_, _) => RefreshTakesLater();
        MicBox.Checked += (_, _) => ShowCameraFileRows();
        MicBox.Unchecked += (_, _) => ShowCameraFileRows();
        WindowBox.SelectionChanged += (_, _) => RefreshTakesLater();
        CameraBox.SelectionChanged += (_, _) => RefreshTakesLater();
        RefreshTakes();
    }

    private void RefreshTakesLater()
    {
        // Events fired while the window is still loading are ignored; later ones run after the
        // current event handling has finished.
        if (IsInitialized)
            Dispatcher.BeginInvoke(new Action(RefreshTakes));
    }

    /// <summary>
    /// Extra takes count only with cards present, the feature allowed and a screen mode selected.
    /// </summary>
    private bool TakeActive =>
        extraCards.Count > 0 && ProAccess.Allows(ProFeature.MultiSource) && RecordModes.IsScreen(Mode);

    /// <summary>
    /// Without active takes the check always passes.
    /// </summary>
    private bool TakeReadyNow => !TakeActive || MultiTake.Ready(TakeSources());

    private static string AppKeyOf(uint pid) => WindowsShell.ProcessExe(pid);

    private TakeSource FileOneSource()
    {
        bool mic = MicBox.IsChecked == true;
        int mode = ModeBox.SelectedIndex;

        if (mode == ModeWindow)
        {
            if (WindowBox.SelectedItem is not WindowList.Entry window)
            {
                // With no window picked yet, file one is a Pick source that keeps its audio
                // choice.
                return new TakeSource(FileOneId, TakeKind.Pick, 0, null, "", null,
                    SystemBox.IsChecked == true ? TakeAudio.Automatic : TakeAudio.None, mic);
            }

            string exe = AppKeyOf(window.ProcessId);
            // System sound off gives no audio; app-only with a known exe records just that app;
            // otherwise the chosen apps list, and with none, automatic.
            TakeAudio audio = SystemBox.IsChecked != true ? TakeAudio.None
                : AppOnlyBox.IsChecked == true && exe.Length > 0 ? TakeAudio.Only(new[] { exe })
                : FileOneApps.Count > 0 ? TakeAudio.Only(FileOneApps.ToArray())
                : TakeAudio.Automatic;
            return new TakeSource(FileOneId, TakeKind.Window, window.Handle.ToInt64(), null,
                MultiTake.AppLabel(exe), exe.Length > 0 ? exe : null, audio, mic);
        }

        TakeAudio sound = SystemBox.IsChecked != true ? TakeAudio.None
            : FileOneApps.Count > 0 ? TakeAudio.Only(FileOneApps.ToArray())
            : TakeAudio.Automatic;

        if (mode == ModeArea)
        {
            TakeRect? rect = area is { } r ? new TakeRect(r.Left, r.Top, r.Right, r.Bottom) : null;
            return new TakeSource(FileOneId, TakeKind.Area, areaMonitor.ToInt64(), rect, "", null, sound, mic);
        }

        // With no monitor selected the handle falls back to zero.
        nint monitor = SelectedMonitor?.Handle ?? IntPtr.Zero;
        return new TakeSource(FileOneId, TakeKind.Screen, monitor.ToInt64(), null, "", null, sound, mic);
    }

    private List<TakeSource> TakeSources()
    {
        // At most three sources: file one, up to two extra cards when allowed, then the camera
        // only if a slot remains, so file one plus two cards leaves no room for it.
        var sources = new List<TakeSource> { FileOneSource() };
        if (ProAccess.Allows(ProFeature.MultiSource))
            sources.AddRange(extraCards.Take(2));
        if (CameraForFile() != null && sources.Count < 3)
            sources.Add(new TakeSource(CameraId, TakeKind.Camera, 0, null, "", null, null, CameraFileMicWanted));
        return sources;
    }

    /// <summary>
    /// With the camera file present, file one plus one card already reaches three, so no further
    /// card can be added.
    /// </summary>
    private bool CanAddCard => TakeSources().Count < 3 && extraCards.Count < 2;

    private void OnAddTake(object sender, RoutedEventArgs e)
    {
        if (!CanAddCard || !ProAccess.Allows(ProFeature.MultiSource)) return;
        extraCards.Add(TakeSource.New(TakeKind.Pick));
        Error(null);
        RefreshTakes();
    }

    private void ReplaceCard(Guid id, Func<TakeSource, TakeSource> change)
    {
        int at = extraCards.FindIndex(c => c.Id == id);
        // An id that is no longer in the list is ignored.
        if (at < 0) return;
        // Cards are records, so the changed copy replaces the old one in place.
        extraCards[at] = change(extraCards[at]);
        RefreshTakesLater();
    }

    private void ChooseCardWindow(Guid id, WindowList.Entry w)
    {
        string exe = AppKeyOf(w.ProcessId);
        // The window title is kept per card id apart from the record.
        cardWindowTitles[id] = WindowName(w);
        ReplaceCard(id, c => c with
        {
            Kind = TakeKind.Window,
            Handle = w.Handle.ToInt64(),
            Area = null,
            App = MultiTake.AppLabel(exe),
            AppKey = exe.Length > 0 ? exe : null,
        });
    }

    private void ChooseCardDisplay(Guid id, MonitorInfo m)
    {
        // Choosing a display clears any area and app left over from an earlier window choice.
        ReplaceCard(id, c => c with
        {
            Kind = TakeKind.Screen,
            Handle = m.Handle.ToInt64(),
            Area = null,
            App = "",
            AppKey = null,
        });
    }
}
