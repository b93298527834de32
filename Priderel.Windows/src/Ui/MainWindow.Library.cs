/*
 * Runs the recordings library: a separate window that borrows the main window's LibraryContent,
 * lists broken sessions and saved files, and repairs files whose length could not be read.
 * OpenLibraryWindow creates or reuses the window; ReloadLibrary rescans disk, queues thumbnails
 * and measures lengths in the background; ShowLibrary then rebuilds every row from shared fields.
 * The fields hold selection, expanded takes, the item being renamed, cached lengths and running
 * rescues, so they survive each rebuild. RescueForeign runs a repair on the thread pool, shows its
 * progress in the row, may ask the user for a reference file, and reloads the list when it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Priderel.Core;
using Priderel.Windows.Localization;
using Priderel.Windows.Rescue;
using IOPath = System.IO.Path;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Priderel.Windows.Ui;

public partial class MainWindow
{
    private void OnOpenLibrary(object sender, RoutedEventArgs e) => OpenLibraryWindow();

    internal void OpenLibraryWindow()
    {
        // A local copy is taken so the checks below work on one window even if the field changes
        // later.
        var open = libraryWindow;
        // A window that is already loaded is reused: it is restored if minimized, its notice is
        // cleared, its rows are rescanned and it is brought forward, so no second window is
        // created.
        if (open is { IsLoaded: true })
        {
            if (open.WindowState == WindowState.Minimized)
            {
                open.WindowState = WindowState.Normal;
            }

            LibraryNote(null);
            ReloadLibrary();
            open.Activate();
            return;
        }

        // LibraryContent is moved into the new window, and a WPF element can have only one parent,
        // so it must first be taken out of the parking host.
        LibraryParking.Content = null;
        var window = new LibraryWindow(LibraryContent)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
        window.PlaceBeside(this);
        // On close, the field is cleared only if it still points to this window, because a newer
        // window may already have replaced it. Rename mode is dropped, and the content released by
        // the window goes back into the parking host so the next open can borrow it again.
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(libraryWindow, window))
            {
                libraryWindow = null;
            }

            libraryRenaming = null;
            LibraryParking.Content = window.Release();
        };
        libraryWindow = window;
        window.Show();
        LibraryNote(null);
        // The window counts as open once it has loaded, so the first reload waits for that.
        window.Loaded += (_, _) => ReloadLibrary();
        window.Activate();
        AppLog.Write("recordings window opened");
    }

    /// <summary>
    /// Sets the localized labels and the automation ids of the library controls, then passes on to
    /// the repair texts. The window title is set only while a library window exists.
    /// </summary>
    private void ApplyLibraryTexts()
    {
        LibraryButton.Content = Strings.L("Salvestused");
        LibraryButton.ToolTip = Strings.L("Kõik salvestused");
        if (libraryWindow != null)
        {
            libraryWindow.Title = Strings.L("Salvestused");
        }

        LibraryRefreshButton.Content = Strings.L("Värskenda");
        LibraryFolderButton.Content = Strings.L("Ava kaust");
        LibraryTrashSelected.Content = Strings.L("Vii valitud prügikasti");
        LibraryEmpty.Text = Strings.L("Siin pole veel midagi.");
        AutomationProperties.SetAutomationId(LibraryButton, "LibraryButton");
        AutomationProperties.SetAutomationId(LibraryTrashSelected, "LibraryTrashSelected");
        ApplyRepairTexts();
    }

    private void OnLibraryRefresh(object sender, RoutedEventArgs e)
    {
        LibraryNote(null);
        ReloadLibrary();
    }

    /// <summary>
    /// Switches between the short list and the full list and only redraws; nothing is rescanned.
    /// </summary>
    private void OnLibraryMore(object sender, RoutedEventArgs e)
    {
        libraryShowAll = !libraryShowAll;
        ShowLibrary();
    }

    private void OnLibraryFolder(object sender, RoutedEventArgs e)
    {
        folders.Ensure();
        OpenInExplorer(folders.SaveRoot);
    }

    /// <summary>
    /// Does nothing unless LibraryOpen is true, so scans and length measuring happen only while the
    /// library is shown.
    /// </summary>
    private void ReloadLibrary()
    {
        if (!LibraryOpen)
        {
            return;
        }

        libraryItems = RecordingLibrary.Scan(folders.SaveRoot);
        try
        {
            // Repairable sessions are gathered from every session root. The current engine's
            // session directory is passed along, or null when there is no engine. An IO or access
            // error leaves the broken list empty, so the file list still appears.
            libraryBroken = folders.AllSessionRoots
                .SelectMany(r => RecoveryScanner.Repairable(r, engine?.SessionDir))
                .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            libraryBroken = Array.Empty<RecoveryDecision>();
        }
        // Selections for items that have disappeared from the scan are dropped, so later actions
        // on the selection never refer to missing files.
        librarySelected.IntersectWith(libraryItems.Select(i => i.Id));
        LibraryFolderLine.Text = folders.SaveRoot;
        ShowLibrary();

        // Thumbnails are queued for every item except those of kind Takes.
        foreach (var item in libraryItems.Where(i => i.Kind != LibraryKind.Takes))
        {
            QueueThumb(item);
        }

        // Only non-image items whose key is not yet cached are measured. Because the key includes
        // the size and the date, a file that changed on disk is measured again.
        var missing = libraryItems
            .Where(i => i.Kind != LibraryKind.Image && !libraryLengths.ContainsKey(LengthKey(i)))
            .ToList();
        if (missing.Count == 0)
        {
            return;
        }

        // Lengths are read on the thread pool. A null LengthSeconds is stored too, and NeedsRepair
        // treats that as unreadable. The continuation runs whatever the outcome and redraws
        // through the dispatcher, because ShowLibrary touches UI elements.
        _ = Task.Run(() =>
        {
            foreach (var item in missing)
            {
                libraryLengths[LengthKey(item)] = Mp4Reader.Read(item.Path).LengthSeconds;
            }
        }).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(ShowLibrary)),
            TaskScheduler.Default);
    }

    /// <summary>
    /// Cache key for lengths and thumbnails. For example, path a.mp4 with 1000 bytes and 5 ticks
    /// gives "a.mp4|1000|5".
    /// </summary>
    private static string LengthKey(LibraryItem i) => $"{i.Path}|{i.Bytes}|{i.Date.Ticks}";

    /// <summary>
    /// The rows: the broken sessions, then the files, a take's further files only while the take
    /// is opened; the short list unless all were asked for.
    /// </summary>
    private void ShowLibrary()
    {
        if (!LibraryOpen)
        {
            return;
        }

        // Rows are rebuilt from scratch each time. The counter n runs across broken rows and file
        // rows, so automation ids stay unique: with two broken rows, the first file row gets index
        // 2.
        LibraryRows.Children.Clear();
        var n = 0;
        foreach (var d in libraryBroken)
        {
            LibraryRows.Children.Add(BrokenRow(d, n++));
        }

        var shown = libraryItems.Where(i => i.TakeFolder is not { } take || libraryExpandedTakes.Contains(take)
            || RecordingLibrary.TakeHead(libraryItems, i) is not null).ToList();
        // Only file rows are cut to LibraryShortList; broken-session rows are always shown in
        // full.
        foreach (var item in libraryShowAll ? shown : shown.Take(LibraryShortList))
        {
            LibraryRows.Children.Add(LibraryRow(item, n++));
        }

        // The empty text appears only when there are neither broken rows nor file rows.
        LibraryEmpty.Visibility = n == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The more button is shown only when the visible files exceed the short list. Its label
        // either offers to show fewer or gives the full count.
        LibraryMoreButton.Visibility = shown.Count > LibraryShortList ? Visibility.Visible : Visibility.Collapsed;
        LibraryMoreButton.Content = libraryShowAll ? Strings.L("Näita vähem") : Strings.Lf("Näita kõiki (%@)", shown.Count);
    }

    /// <summary>
    /// Null or empty text hides the notice; any other text shows it.
    /// </summary>
    private void LibraryNote(string? text)
    {
        LibraryNotice.Text = text ?? "";
        LibraryNotice.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        AutomationProperties.SetAutomationId(LibraryNotice, "LibraryNotice");
    }

    private static string LibraryDate(DateTime utc) =>
        LibraryText.Date(utc.ToLocalTime(), Strings.LanguageCode);

    private static string LibrarySize(long bytes) => LibraryText.Size(bytes, Strings.LanguageCode);

    /// <summary>
    /// Three cases: images get a screenshot label, items not yet in the length cache get a
    /// measuring placeholder, and a cached null means the file would not open.
    /// </summary>
    private string LibraryLength(LibraryItem i)
    {
        if (i.Kind == LibraryKind.Image)
        {
            return Strings.L("kuvatõmmis");
        }

        if (!libraryLengths.TryGetValue(LengthKey(i), out var seconds))
        {
            return Strings.L("mõõdan…");
        }

        return seconds is { } value ? Format(value) : Strings.L("ei avane – vajab parandamist");
    }

    /// <summary>
    /// Builds one file row with four columns: checkbox, thumbnail, text and actions. The index n
    /// becomes the suffix of every automation id in the row.
    /// </summary>
    private FrameworkElement LibraryRow(LibraryItem item, int n)
    {
        var grid = new Grid
        {
            Margin = new Thickness(0, 3, 0, 3),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };

        var row = new UiaGroup { Child = grid };
        AutomationProperties.SetAutomationId(row, $"LibraryRow{n}");
        AutomationProperties.SetName(row, item.Name);

        // The checkbox state is read from librarySelected and written back on toggle, so a
        // selection survives the wholesale rebuilds.
        var select = new CheckBox { IsChecked = librarySelected.Contains(item.Id), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        AutomationProperties.SetAutomationId(select, $"LibrarySelect{n}");
        AutomationProperties.SetName(select, Strings.Lf("Vali %@", item.Name));
        select.Checked += (_, _) => librarySelected.Add(item.Id);
        select.Unchecked += (_, _) => librarySelected.Remove(item.Id);
        grid.Children.Add(select);

        // The thumbnail cache uses the same key as lengths; until QueueThumb has filled it, Thumb
        // is given null.
        var thumb = Thumb(item.Kind, libraryThumbs.TryGetValue(LengthKey(item), out var cached) ? cached : null, n, "LibraryThumb");
        Grid.SetColumn(thumb, 1);
        grid.Children.Add(thumb);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 2);
        // Files of an expanded take other than its head are indented under the head.
        if (item.TakeFolder is { } takeFolder && libraryExpandedTakes.Contains(takeFolder)
            && RecordingLibrary.TakeHead(libraryItems, item) is null)
        {
            text.Margin = new Thickness(14, 0, 0, 0);
        }
        // In rename mode the name and meta lines are replaced by an edit box. For a take, the box
        // starts with the take folder's name. No click-to-open handler is attached in this mode.
        if (libraryRenaming == item.Id)
        {
            var box = new TextBox { Text = item.TakeFolder ?? item.Name, MinWidth = 220, Margin = new Thickness(0, 0, 0, 3) };
            AutomationProperties.SetAutomationId(box, "LibraryRenameBox");
            AutomationProperties.SetName(box, Strings.L("Nimi"));
            var save = new Button { Content = Strings.L("Salvesta nimi"), Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(0, 0, 6, 0) };
            var cancel = new Button { Content = Strings.L("Tühista"), Padding = new Thickness(8, 1, 8, 1) };
            AutomationProperties.SetAutomationId(save, "LibraryRenameSave");
            AutomationProperties.SetAutomationId(cancel, "LibraryRenameCancel");
            // Both the save button and Enter hand the current box text to RenameLibraryItem.
            save.Click += (_, _) => RenameLibraryItem(item, box.Text);
            cancel.Click += (_, _) =>
            {
                libraryRenaming = null;
                ShowLibrary();
            };
            box.KeyDown += (_, key) =>
            {
                if (key.Key == System.Windows.Input.Key.Enter)
                {
                    RenameLibraryItem(item, box.Text);
                }
            };
            text.Children.Add(box);
            text.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { save, cancel } });
            // Focus and select-all are deferred through the dispatcher so they run after the new
            // box has been added to the window.
            Dispatcher.BeginInvoke(new Action(() => { box.Focus(); box.SelectAll(); }));
        }
        else
        {
            var line = new WrapPanel();
            var name = new TextBlock { Text = item.Name, FontWeight = FontWeights.SemiBold, FontSize = 13, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 36, MaxWidth = 250, ToolTip = item.Path };
            AutomationProperties.SetAutomationId(name, $"LibraryName{n}");
            line.Children.Add(name);
            // TakeHead is non-null only for a take's head row; its value is the file count shown
            // on the expand button.
            if (RecordingLibrary.TakeHead(libraryItems, item) is { } files)
            {
                var folder = item.TakeFolder;
                if (folder != null)
                {
                    var expanded = libraryExpandedTakes.Contains(folder);
                    var count = new Button
                    {
                        Content = (expanded ? "▾ " : "▸ ") + Strings.Lf("%@ faili", files),
                        Padding = new Thickness(6, 0, 6, 0),
                        Margin = new Thickness(6, 0, 0, 0),
                        FontSize = 11.5,
                        ToolTip = Strings.L("Näita võtte kõiki faile"),
                        Background = Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                    };
                    AutomationProperties.SetAutomationId(count, $"LibraryTake{n}");
                    // The expanded flag is captured when the row is drawn. That is enough because
                    // every click redraws all rows with fresh state.
                    count.Click += (_, _) =>
                    {
                        if (expanded)
                        {
                            libraryExpandedTakes.Remove(folder);
                        }
                        else
                        {
                            libraryExpandedTakes.Add(folder);
                        }

                        ShowLibrary();
                    };
                    line.Children.Add(count);
                }
            }

            if (SubtitleChip(item, n) is { } chip)
            {
                line.Children.Add(chip);
            }

            // A rescued item shows only the rescued badge; the recovered badge appears only when
            // the item is not rescued.
            if (item.Rescued)
            {
                line.Children.Add(Badge(Strings.L("päästetud"), Brushes.SeaGreen));
            }
            else if (item.Recovered)
            {
                line.Children.Add(Badge(Strings.L("taastatud"), Brushes.SeaGreen));
            }

            if (item.Blurred)
            {
                line.Children.Add(Badge(Strings.L("udustatud"), Brushes.SteelBlue));
            }

            text.Children.Add(line);

            var meta = MetaLine(
                (Brush)FindResource("Muted"),
                LibraryLength(item),
                LibrarySize(item.Bytes),
                LibraryDate(item.Date));
            AutomationProperties.SetAutomationId(meta, $"LibraryMeta{n}");
            text.Children.Add(meta);
            // In normal mode, a left click on the row grid opens the item.
            grid.MouseLeftButtonDown += (_, _) => OpenLibraryItem(item);
        }

        grid.Children.Add(text);

        var more = new Button
        {
            Content = "⋯",
            Width = 30,
            Height = 26,
            Padding = new Thickness(0),
            MinWidth = 0,
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = Strings.L("Toimingud"),
        };
        AutomationProperties.SetAutomationId(more, $"LibraryActions{n}");
        AutomationProperties.SetName(more, Strings.Lf("Toimingud: %@", item.Name));
        more.Click += (_, _) => ShowLibraryMenu(item, more, n);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        // The repair control is offered only for items measured as unreadable and not currently
        // being renamed.
        if (NeedsRepair(item) && libraryRenaming != item.Id)
        {
            actions.Children.Add(RescueControl(item, n));
        }

        foreach (var marker in SubtitleProgress(item, n))
        {
            actions.Children.Add(marker);
        }

        actions.Children.Add(more);
        Grid.SetColumn(actions, 3);
        grid.Children.Add(actions);
        return row;
    }

    private bool NeedsRepair(LibraryItem i) =>
        i.Kind != LibraryKind.Image && libraryLengths.TryGetValue(LengthKey(i), out var len) && len is null;

    private FrameworkElement RescueControl(LibraryItem item, int n)
    {
        // While a rescue runs for this path, a percentage label replaces the button, for example
        // 0.37 as "37 %". The label is registered so progress updates can change its text without
        // a full redraw.
        if (libraryRescue.TryGetValue(item.Path, out var running))
        {
            var label = new TextBlock
            {
                Text = Strings.Lf("Päästan… %@ %%", (int)(running * 100)),
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 8, 0),
                Foreground = (Brush)FindResource("Muted"),
            };
            AutomationProperties.SetAutomationId(label, $"LibraryRescueProgress{n}");
            libraryRescueLabels[item.Path] = label;
            return label;
        }

        // The repair button starts a rescue with no reference files, so candidates are chosen
        // automatically.
        var button = new Button
        {
            Content = Strings.L("Paranda"),
            Padding = new Thickness(10, 2, 10, 2),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = ForeignRepairText,
        };
        AutomationProperties.SetAutomationId(button, $"LibraryRescue{n}");
        AutomationProperties.SetHelpText(button, ForeignRepairText);
        button.Click += (_, _) => RescueForeign(item, null);
        return button;
    }

    private static string ForeignRepairText =>
        Strings.L("Taastab rikutud video sisukorra. Originaal jääb puutumata; selle kõrvale salvestatakse päästetud koopia „… (päästetud).mp4“.");

    private static string ReferenceWhy =>
        Strings.L("Rikutud failil puudub sisukord; sama rakendusega tehtud korras salvestus näitab, kuidas pilt ja heli on kokku pandud.");

    /// <summary>
    /// Marking the path with progress 0 before any await blocks a second rescue of the same file
    /// and makes the redraw show the progress label.
    /// </summary>
    private async void RescueForeign(LibraryItem item, IReadOnlyList<string>? references)
    {
        if (libraryRescue.ContainsKey(item.Path))
        {
            return;
        }

        libraryRescue[item.Path] = 0;
        var path = item.Path;
        var file = IOPath.GetFileName(path);
        var suffix = Strings.L("(päästetud)");
        LibraryNote(Strings.Lf("Päästan faili „%@“…", file));
        ShowLibrary();
        ForeignRepair.Outcome? outcome = null;
        Exception? error = null;
        try
        {
            // The repair runs on the thread pool. Without explicit references, it tries candidates
            // from ReferenceCandidates with a limit of 40.
            outcome = await Task.Run(() => ForeignRepair.Repair(
                path,
                references ?? ForeignRepair.ReferenceCandidates(path, 40),
                MfRepairVerifier.Verify, suffix, p => Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Progress updates are dropped once the rescue entry is gone, or when they
                    // rise less than 0.01 and are not final. With the current value at 0.30, 0.305
                    // is ignored while 0.31 or 1 is applied.
                    if (!libraryRescue.TryGetValue(path, out var cur) || p - cur < 0.01 && p < 1)
                    {
                        return;
                    }

                    libraryRescue[path] = p;
                    if (libraryRescueLabels.TryGetValue(path, out var label))
                    {
                        label.Text = Strings.Lf("Päästan… %@ %%", (int)(p * 100));
                    }
                })), MfFrameDecoder.Decode, MfAudioMixer.MixDown));
        }
        catch (Exception e)
        {
            error = e;
        }
        finally
        {
            // Rescue state is cleared whether the repair succeeded or threw, so the row goes back
            // to a button on the next redraw.
            libraryRescue.Remove(path);
            libraryRescueLabels.Remove(path);
        }

        // The log line has the outcome's frame and audio details, or the failure kind and detail,
        // or else the raw exception.
        AppLog.Write("library rescue " + file + ": " +
            (outcome is { } o
                ? $"{IOPath.GetFileName(o.Output)} {o.VideoFrames} frames {o.Seconds:F3} s, audio {o.AudioTracksDelivered}/{o.AudioTracksFound} {o.AudioSeconds:F3} s; " +
                  string.Join(" | ", o.Notes)
                : error is ForeignRepair.Failure failure
                    ? $"{failure.Kind} {failure.Detail}"
                    : error?.ToString()));
        if (outcome is not null)
        {
            LibraryNote(RepairSummary(outcome));
        }
        else if (error is ForeignRepair.Failure f &&
            (f.Kind is ForeignRepair.FailureKind.NoReference or ForeignRepair.FailureKind.ReferenceMismatch) &&
            references == null)
        {
            // The user is asked for a reference only when none were passed in, so the retry with
            // the picked file cannot ask again. The rescue state was already removed in finally,
            // so the retry's guard lets it run. The return skips the reload because the retry
            // reloads itself.
            var picked = AskReference(path, f.Kind == ForeignRepair.FailureKind.ReferenceMismatch);
            if (picked is not null)
            {
                RescueForeign(item, [picked]);
                return;
            }

            LibraryNote(RepairFailure(f) + " " + Strings.L("Fail jäi puutumata."));
        }
        else if (error is ForeignRepair.Failure fail)
        {
            LibraryNote(RepairFailure(fail));
        }
        else
        {
            LibraryNote(Strings.Lf("Päästmine ei õnnestunud (%@). Fail jäi puutumata.", error?.Message ?? "?"));
        }

        // Reloading picks up the rescued copy next to the original and measures it.
        ReloadLibrary();
    }

    /// <summary>
    /// Returns the chosen reference path, or null if the dialog is cancelled or the user picks the
    /// broken file itself. The two paths are compared as full paths, ignoring case.
    /// </summary>
    private string? AskReference(string broken, bool mismatch)
    {
        LibraryNote((mismatch ? Strings.L("Kõrvalolevad salvestused ei sobinud näidiseks.") + " " : "")
            + Strings.L("Vali sama rakenduse terve salvestus näidiseks.") + " " + ReferenceWhy);
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Strings.L("Vali sama rakenduse terve salvestus näidiseks"),
            CheckFileExists = true,
            Multiselect = false,
            Filter = "MP4, MOV|*.mp4;*.mov;*.m4v",
            InitialDirectory = IOPath.GetDirectoryName(broken) ?? "",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return null;
        }

        if (!string.Equals(IOPath.GetFullPath(dialog.FileName), IOPath.GetFullPath(broken), StringComparison.OrdinalIgnoreCase))
        {
            return dialog.FileName;
        }

        return null;
    }
}
