/*
 * Builds the library view's parts inside the window class and runs its actions. The parts are
 * thumbnail tiles, rows for broken sessions and each row's action menu, and the actions open,
 * rename, repair or recycle recordings. It also sets the overlay-tool texts and the recording-mode
 * warning. Thumbnails come from a lazily started STA thread that fills libraryThumbs and asks the
 * UI thread for one combined redraw. The actions share window state (librarySelected,
 * libraryRenaming, libraryRepairing, libraryExpandedTakes), and most end with ReloadLibrary or
 * ShowLibrary so the list shows the change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Priderel.Core;
using Priderel.Windows.Localization;
using Priderel.Windows.Native;
using Priderel.Windows.Rescue;

namespace Priderel.Windows.Ui;

// Library: the recordings on disk, opened, renamed, repaired or moved to the Recycle Bin.
public partial class MainWindow : Window, IScheduleHost
{
    /// <summary>
    /// Maps a repair failure kind to a localized message. NoSpace shows the needed byte count
    /// through LibrarySize, and WriteFailed shows f.Detail. Any kind not listed, including
    /// verification failures, falls to the default arm, which also shows f.Detail.
    /// </summary>
    private static string RepairFailure(ForeignRepair.Failure f) => f.Kind switch
    {
        ForeignRepair.FailureKind.NotMediaFile => Strings.L("See ei ole MP4/MOV-video – seda ei saa siin parandada."),
        ForeignRepair.FailureKind.HasIndex => Strings.Lf("Failil on sisukord olemas, viga on mujal – seda tüüpi viga ei oska %@ parandada.", "Wholetake"),
        ForeignRepair.FailureKind.NoMedia => Strings.L("Failis ei ole salvestatud pilti ega heli – päästa ei ole midagi."),
        ForeignRepair.FailureKind.UnsupportedCodec => Strings.Lf("Failist ei leidnud H.264- ega HEVC-pilti – seda vormingut %@ ei päästa.", "Wholetake"),
        ForeignRepair.FailureKind.NoReference => Strings.L("Parandamiseks on vaja sama rakenduse tervet salvestust näidiseks."),
        ForeignRepair.FailureKind.ReferenceMismatch => Strings.L("Näidisfail ei sobi: selle video on tehtud teise rakenduse või teiste seadetega. Vali sama rakendusega tehtud salvestus."),
        ForeignRepair.FailureKind.NoSpace => Strings.Lf("Kettal pole ruumi: päästmiseks on vaja umbes %@ vaba ruumi.", LibrarySize(f.Needed)),
        ForeignRepair.FailureKind.WriteFailed => Strings.Lf("Päästetud faili kirjutamine ebaõnnestus (%@).", f.Detail),
        _ => Strings.Lf("Päästetud fail ei läbinud kontrolli (%@), seda ei jäetud alles.", f.Detail)
    };

    /// <summary>
    /// Builds one sentence that starts with the output file name and the video length. Exactly one
    /// audio clause follows, chosen in this order: tracks were delivered, tracks were found but not
    /// restored, no reference file was given, more than 2% of the file was unread, or no audio at
    /// all. A dropped-frame note and a closing remark about the original follow.
    /// </summary>
    private static string RepairSummary(ForeignRepair.Outcome o)
    {
        // Rounds half away from zero and shows m:ss below one hour, h:mm:ss from one hour on. For
        // example, 59.5 rounds to 60 and gives "1:00", and 3725 gives 3725/3600=1, (3725/60)%60=2
        // and 3725%60=5, so "1:02:05".
        static string Clock(double t)
        {
            var s = (int)Math.Round(t, MidpointRounding.AwayFromZero);
            return s < 3600 ? $"{s / 60}:{s % 60:00}" : $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}";
        }

        var text = Strings.Lf("Päästetud: %1$@ – pilt %2$@", Path.GetFileName(o.Output), Clock(o.Seconds));
        // When tracks were delivered, AudioMixed picks the wording that also gives how many
        // sources were merged into the single track.
        if (o.AudioTracksDelivered > 0)
            text += o.AudioMixed
                ? Strings.Lf(", heli %1$@ (%2$@ heliallikat ühendatud üheks rajaks)", Clock(o.AudioSeconds), o.AudioTracksDelivered)
                : Strings.Lf(", heli %@", Clock(o.AudioSeconds));
        else if (o.AudioTracksFound > 0)
            text += Strings.L(", heli ei õnnestunud taastada (ainult pilt)");
        else if (o.Reference == null)
            text += Strings.L(", heli taastamiseks on vaja sama rakenduse tervet salvestust (praegu ainult pilt)");
        else if (o.UnreadShare > 0.02)
            text += Strings.L(", osa failist (tõenäoliselt heli) jäi lugemata – ainult pilt");
        else
            text += Strings.L(", heli failis ei olnud");
        text += ".";
        // The dropped-frame sentence appears only when at least one frame was left out.
        if (o.DroppedFrames > 0)
            text += " " + Strings.Lf("%@ loetamatut kaadrit jäeti välja.", o.DroppedFrames);
        return text + " " + Strings.L("Originaal on puutumata.");
    }

    // Spaces inside a part do not break; the screen-reader name keeps ordinary spaces.
    private static TextBlock MetaLine(Brush color, params string[] parts)
    {
        // Null or empty parts are dropped first, so they leave no extra separator gap. Only the
        // three-space separators stay breakable, so the line wraps between parts and never inside
        // one.
        var shown = parts.Where(p => !string.IsNullOrEmpty(p)).ToList();
        var line = new TextBlock
        {
            Text = string.Join("   ", shown.Select(p => p.Replace(' ', '\u00A0'))),
            FontSize = 11.5, Foreground = color, TextWrapping = TextWrapping.Wrap
        };
        AutomationProperties.SetName(line, string.Join("   ", shown));
        return line;
    }

    /// <summary>
    /// Builds a 64x36 tile. With no picture it is dimmed to 0.35 opacity and shows a glyph: ✚ when
    /// kind is null (as for broken sessions), ♪ for Snippet and ▶ for any other kind.
    /// </summary>
    private FrameworkElement Thumb(LibraryKind? kind, BitmapSource picture, int n, string idPrefix = "LibraryThumb")
    {
        var tile = new Border
        {
            Width = 64, Height = 36, CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 0, 8, 0),
            ClipToBounds = true, Background = (Brush)FindResource("Muted"),
            Opacity = picture == null ? 0.35 : 1, VerticalAlignment = VerticalAlignment.Center
        };
        if (picture != null)
            tile.Child = new Image { Source = picture, Stretch = Stretch.UniformToFill };
        else
            tile.Child = new TextBlock
            {
                Text = kind == null ? "✚" : kind == LibraryKind.Snippet ? "♪" : "▶",
                FontSize = 15, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
        // The automation id is idPrefix plus n. ItemStatus and Name tell UI automation whether a
        // real picture (with its pixel size) or a placeholder tile is shown.
        var group = new UiaGroup { Child = tile };
        AutomationProperties.SetAutomationId(group, $"{idPrefix}{n}");
        AutomationProperties.SetItemStatus(group, picture == null ? "tile" : "picture");
        AutomationProperties.SetName(group, picture == null ? "tile" : $"picture {picture.PixelWidth}x{picture.PixelHeight}");
        return group;
    }

    // One background STA thread decodes shell thumbnails, one file at a time.
    private void QueueThumb(LibraryItem i)
    {
        // A key already in libraryThumbs is skipped, even when its stored value is null, so a file
        // whose decode gave nothing is not queued again. TryAdd on thumbQueued checks and marks
        // the key in one step, so concurrent calls enqueue it only once.
        var key = LengthKey(i);
        if (libraryThumbs.ContainsKey(key) || !thumbQueued.TryAdd(key, 0)) return;
        // The queue and its single worker are created on the first request. Nothing here completes
        // the collection, so the worker waits for work for the life of the process; IsBackground
        // keeps it from holding the process open.
        if (thumbQueue == null)
        {
            thumbQueue = new BlockingCollection<(string Key, string Path)>();
            var worker = new Thread(() =>
            {
                foreach (var (thumbKey, file) in thumbQueue.GetConsumingEnumerable())
                {
                    var watch = Stopwatch.StartNew();
                    // Asks the shell for a 128x72 image; the result may be null, and that null is
                    // stored too.
                    var thumb = ShellThumbnail.Get(file, 128, 72);
                    // The thumbnail is stored before the queued mark is removed. This leaves no
                    // moment when neither map holds the key and QueueThumb could enqueue the file
                    // again.
                    libraryThumbs[thumbKey] = thumb;
                    thumbQueued.TryRemove(thumbKey, out _);
                    AppLog.Write($"thumbnail {Path.GetFileName(file)}: {(thumb == null ? "none" : $"{thumb.PixelWidth}x{thumb.PixelHeight}")} in {watch.ElapsedMilliseconds} ms");
                    // The worker must not touch WPF elements, so it posts the redraw to the UI
                    // dispatcher. The null check covers the case where no Application object is
                    // left.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                        (Application.Current.MainWindow as MainWindow)?.RedrawForThumbs()));
                }
            }) { IsBackground = true, Name = "library thumbnails" };
            // Shell COM thumbnail objects expect a single-threaded apartment, and the apartment
            // must be set before Start.
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
        }
        thumbQueue.Add((key, i.Path));
    }

    // Fires when a thumbnail lands for a row that is still showing. Coalesced: many thumbnails
    // can land at once and one redraw is enough.
    private void RedrawForThumbs()
    {
        // The flag stays set until the Background-priority callback runs, so every call in between
        // returns at once and a burst of thumbnails causes one redraw.
        if (thumbRedrawPending) return;
        thumbRedrawPending = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            thumbRedrawPending = false;
            // Nothing is redrawn while the library is closed or a rename is in progress.
            // Thumbnails stored in the meantime show on the next ShowLibrary.
            if (LibraryOpen && libraryRenaming == null) ShowLibrary();
        });
    }

    private void OnLibraryTrashSelected(object sender, RoutedEventArgs e)
    {
        // Only selected ids that are still among libraryItems count. If none are left, the stale
        // selection is cleared and the list redrawn without asking.
        var paths = libraryItems.Where(i => librarySelected.Contains(i.Id)).Select(i => i.Path).ToList();
        if (paths.Count == 0) { librarySelected.Clear(); ShowLibrary(); return; }
        // Cancel is the default button. Any answer other than OK leaves the selection and files as
        // they were.
        if (MessageBox.Show(this, Strings.Lf("Viia %@ valitud faili prügikasti?", paths.Count)
                + "\n" + Strings.L("Sealt saab selle tagasi tuua."),
                "Wholetake", MessageBoxButton.OKCancel, MessageBoxImage.Question,
                MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
        var failed = 0;
        // Files are recycled one by one. Each failure is counted, and each success also sends that
        // recording's subtitles. The note gives the total on full success, otherwise only the
        // number of failures.
        foreach (var path in paths)
        {
            var ok = RecycleBin.Send(path);
            AppLog.Write($"library trash {path}: {(ok ? "ok" : "failed")}");
            if (!ok) failed++; else TrashSubtitlesOf(path);
        }
        // The selection is cleared whether or not any file failed.
        librarySelected.Clear();
        LibraryNote(failed == 0
            ? Strings.Lf("Prügikasti viidi faile: %@ (sealt saab need tagasi tuua).", paths.Count)
            : Strings.Lf("Faile, mida ei saanud prügikasti viia: %@.", failed));
        ReloadLibrary();
    }

    private FrameworkElement BrokenRow(RecoveryDecision d, int n)
    {
        var name = Path.GetFileName(d.SessionDir);
        var headline = Strings.Lf("Katkenud salvestus %@", name);
        var busy = libraryRepairing.Contains(d.SessionDir);

        // Four columns: a fixed 22-pixel indent, the thumbnail, the text (which takes the
        // remaining width) and the repair button.
        var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var group = new UiaGroup { Child = row };
        AutomationProperties.SetAutomationId(group, $"LibraryBroken{n}");
        AutomationProperties.SetName(group, headline);

        var thumb = Thumb(null, null, n, "LibraryBrokenThumb");
        Grid.SetColumn(thumb, 1);
        row.Children.Add(thumb);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = headline, FontWeight = FontWeights.SemiBold, FontSize = 13,
            TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 36, ToolTip = d.SessionDir
        });
        // The size is best-effort: an IO or access error leaves 0, which is still passed to
        // LibrarySize.
        var bytes = 0L;
        try { bytes = PartNames.TotalBytes(d.SessionDir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        var meta = MetaLine((Brush)FindResource("Accent"), busy ? Strings.L("Taastan katkenud salvestust…") : Strings.L("katkenud – vajab parandamist"),
            LibrarySize(bytes));
        AutomationProperties.SetAutomationId(meta, $"LibraryBrokenMeta{n}");
        text.Children.Add(meta);
        Grid.SetColumn(text, 2);
        row.Children.Add(text);

        // Repair is disabled while this session is already being repaired or while a recording
        // runs.
        var repair = new Button
        {
            Content = Strings.L("Paranda"), Padding = new Thickness(10, 2, 10, 2),
            VerticalAlignment = VerticalAlignment.Center, IsEnabled = !busy && !RecordingNow
        };
        AutomationProperties.SetAutomationId(repair, $"LibraryRepair{n}");
        repair.Click += (_, _) => RepairFromLibrary(d.SessionDir);
        Grid.SetColumn(repair, 3);
        row.Children.Add(repair);
        return group;
    }

    // Repairs one session the library listed as broken.
    private async void RepairFromLibrary(string dir)
    {
        // Add returns false when a repair of this folder is already running, so a second click
        // does nothing. The redraw right after shows the row as busy with its button disabled.
        if (!libraryRepairing.Add(dir)) return;
        LibraryNote(null);
        ShowLibrary();
        // The folder comparison ignores case, matching how Windows paths compare.
        if (string.Equals(pendingRepair, dir, StringComparison.OrdinalIgnoreCase))
        {
            // The start screen was offering to repair this same session: it is handled here now.
            pendingRepair = null;
            ShowRepairButtons();
            Error(null);
        }
        RecoveryResult r;
        try
        {
            // The recovery runs on a thread pool thread. The finally block removes the folder from
            // libraryRepairing even if recovery throws, so the row can be repaired again.
            r = await Task.Run(() => new RecoveryService(folders).RecoverOneAsync(dir, !Strings.Estonian));
        }
        finally
        {
            libraryRepairing.Remove(dir);
        }
        AppLog.Write($"library repair {dir}: {r.DeliveredPath ?? r.Error} ({r.DeliveredSeconds:F2} s)");
        var delivered = r.DeliveredPath;
        // On success the note names the delivered file and its duration. When r.Empty is set the
        // note is cleared. Otherwise the note says the parts remain in the folder.
        LibraryNote(delivered != null
            ? Strings.Lf("Parandatud: %1$@ (%2$@)", Path.GetFileName(delivered), Format(r.DeliveredSeconds))
            : r.Empty ? null : Strings.Lf("Parandamine ei õnnestunud. Osad on alles kaustas %@", dir));
        ReloadLibrary();
        UpdateTray();
    }

    private static Border Badge(string text, Brush color) => new()
    {
        Child = new TextBlock { Text = text, FontSize = 10.5, Foreground = color, FontWeight = FontWeights.SemiBold },
        BorderBrush = color, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7),
        Padding = new Thickness(5, 0, 5, 0), Margin = new Thickness(6, 1, 0, 1),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Images can always be blurred. A Whole recording can be blurred (and, in CanZoom, zoomed)
    /// unless libraryLengths holds a null length for it. A recording with no entry yet is allowed.
    /// </summary>
    private bool CanBlur(LibraryItem i)
        => i.Kind == LibraryKind.Image
           || (i.Kind == LibraryKind.Whole && (!libraryLengths.TryGetValue(LengthKey(i), out var len) || len != null));

    private bool CanZoom(LibraryItem i)
        => i.Kind == LibraryKind.Whole
           && (!libraryLengths.TryGetValue(LengthKey(i), out var len) || len != null);

    private void OpenLibraryItem(LibraryItem item)
    {
        AppLog.Write("library open " + item.Path);
        // The file opens through its default shell association. If Process.Start throws
        // Win32Exception or InvalidOperationException, for example when nothing is associated, the
        // file is shown in Explorer instead.
        try { Process.Start(new ProcessStartInfo(item.Path) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { OpenInExplorer(item.Path); }
    }

    private void RenameLibraryItem(LibraryItem item, string typed)
    {
        try
        {
            // A file inside a take goes through RenameTake, which is also given the take folder.
            // Other files go through Rename. Both return the new path.
            var renamed = item.TakeFolder != null
                ? RecordingLibrary.RenameTake(item.Path, item.TakeFolder, typed)
                : RecordingLibrary.Rename(item.Path, typed);
            AppLog.Write("library rename " + item.Path + " -> " + renamed);
            // A renamed take keeps its expansion: the folder it was open under is gone.
            if (item.TakeFolder is { } open && libraryExpandedTakes.Remove(open))
                libraryExpandedTakes.Add(Path.GetFileName(Path.GetDirectoryName(renamed)));
            // Rename mode ends only on success. Both catch blocks return before ReloadLibrary,
            // leaving libraryRenaming set so the name can be corrected.
            libraryRenaming = null;
            LibraryNote(null);
        }
        catch (LibraryException ex)
        {
            // Each rename problem gets its own message; any other problem falls to the
            // invalid-characters message.
            LibraryNote(ex.Problem switch
            {
                RenameProblem.Empty => Strings.L("Nimi ei tohi olla tühi."),
                RenameProblem.Exists => Strings.Lf("Fail nimega „%@“ on juba olemas.", ex.Detail),
                RenameProblem.Reserved => Strings.L("Seda nime Windows failinimena ei luba."),
                _ => Strings.L("Nimes ei tohi olla märke \\ / : * ? \" < > |.")
            });
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Write("library rename failed: " + ex.Message);
            LibraryNote(Strings.L("Nime ei saanud muuta: fail on mõnes teises programmis lahti."));
            return;
        }
        ReloadLibrary();
    }

    private void TrashLibraryItem(LibraryItem item, bool wholeTake)
    {
        // For a whole take, the folder that holds the file is recycled as one unit. The empty
        // folder value for files outside a take is never used, because the whole-take entry is
        // offered only when TakeFolder is set.
        var folder = item.TakeFolder != null ? Path.GetDirectoryName(item.Path) : "";
        // The file count comes from TakeFiles over the current list and appears only in the
        // prompt.
        var count = wholeTake ? RecordingLibrary.TakeFiles(libraryItems, item.TakeFolder!).Count : 1;
        var prompt = wholeTake
            ? Strings.Lf("Viia kogu võte „%1$@“ (%2$@ faili) prügikasti?", item.TakeFolder!, count)
            : Strings.Lf("Viia „%@“ prügikasti?", Path.GetFileName(item.Path));
        if (MessageBox.Show(this, prompt + "\n" + Strings.L("Sealt saab selle tagasi tuua."),
                "Wholetake", MessageBoxButton.OKCancel, MessageBoxImage.Question,
                MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
        var ok = RecycleBin.Send(wholeTake ? folder : item.Path);
        AppLog.Write("library trash " + (wholeTake ? folder : item.Path) + ": " + (ok ? "ok" : "failed"));
        // Subtitles are recycled separately only for a single file, never after a whole take.
        if (ok && !wholeTake) TrashSubtitlesOf(item.Path); // the subtitle goes with the recording
        if (wholeTake) LibraryNote(ok ? Strings.Lf("Võte „%@“ viidi prügikasti (sealt saab tagasi tuua).", item.TakeFolder!)
            : Strings.Lf("Võtet „%@“ ei saanud prügikasti viia.", item.TakeFolder!));
        else LibraryNote(ok ? Strings.Lf("Prügikasti viidi faile: %@ (sealt saab need tagasi tuua).", 1)
            : Strings.Lf("Faile, mida ei saanud prügikasti viia: %@.", 1));
        // Removes a recycled take from libraryExpandedTakes so its name does not stay there.
        if (ok && wholeTake) libraryExpandedTakes.Remove(item.TakeFolder!);
        ReloadLibrary();
    }

    /// <summary>The row's "⋯" menu: what can be done with the file.</summary>
    private void ShowLibraryMenu(LibraryItem item, Button anchor, int n)
    {
        var menu = new ContextMenu { PlacementTarget = anchor };
        // The local builder gives each entry the automation id LibraryMenu + id + n and returns
        // the entry. AddSubtitleMenuItems receives it so subtitle entries follow the same scheme.
        MenuItem Add(string title, string id, Action run)
        {
            var entry = new MenuItem { Header = title };
            AutomationProperties.SetAutomationId(entry, $"LibraryMenu{id}{n}");
            entry.Click += (_, _) => run();
            menu.Items.Add(entry);
            return entry;
        }
        Add(Strings.L("Ava"), "Open", () => OpenLibraryItem(item));
        Add(Strings.L("Näita Exploreris"), "Reveal", () => OpenInExplorer(item.Path));
        // Rename only marks the row and redraws it; RenameLibraryItem later clears the mark.
        Add(Strings.L("Nimeta ümber"), "Rename", () => { libraryRenaming = item.Id; ShowLibrary(); });
        AddSubtitleMenuItems(item, Add);
        // Zoom and blur entries appear only when CanZoom and CanBlur allow them, and the
        // whole-take entry only for files inside a take.
        if (CanZoom(item)) Add(Strings.L(ZoomTexts.Menu), "Zoom", () => OpenZoomEditor(item));
        if (CanBlur(item)) Add(Strings.L("Udusta…"), "Blur", () => OpenBlurEditor(item));
        Add(Strings.L("Vii prügikasti"), "Trash", () => TrashLibraryItem(item, false));
        if (item.TakeFolder != null) Add(Strings.L("Vii kogu võte prügikasti"), "TrashTake", () => TrashLibraryItem(item, true));
        menu.IsOpen = true;
    }

    private void OpenZoomEditor(LibraryItem item)
    {
        AppLog.Write("zoom editor " + item.Path);
        // The list reloads both after an export and when the editor closes, so new files appear
        // without a manual refresh.
        var w = new ZoomEditor(item.Path, folders.SessionsRoot) { Owner = this };
        w.Exported += _ => ReloadLibrary();
        w.Closed += (_, _) => ReloadLibrary();
        w.Show();
    }

    private void OpenBlurEditor(LibraryItem item)
    {
        AppLog.Write("blur editor " + item.Path);
        // The blur editor is told whether the item is an image rather than a video.
        var w = new BlurEditor(item.Path, item.Kind == LibraryKind.Image) { Owner = this };
        w.Closed += (_, _) => ReloadLibrary();
        w.Show();
    }

    private void InitOverlays()
    {
        // Tray updates follow overlay changes. A chosen drawing colour is saved and logged at
        // once. A new recording mode re-checks the overlay warning, and closing the window stops
        // the overlays.
        screenOverlay = new OverlayCenter(settings, Dispatcher);
        screenOverlay.Changed += UpdateTray;
        screenOverlay.ColorChosen += () =>
        {
            SaveSettings();
            AppLog.Write($"settings: drawing colour {settings.DrawColor}");
        };
        ModeBox.SelectionChanged += (_, _) => ShowOverlayWarning();
        Closed += (_, _) => screenOverlay?.Stop();
    }

    // ---- localized text ---------------------------------------------------

    private void ApplyOverlayTexts()
    {
        OverlayExpander.Header = Strings.L("SALVESTUSES NÄHTAV");
        // Long reasons wrap onto a second line instead of running behind the following controls.
        Wrapped(ShowClicksBox, Strings.L("Klikkide esiletõst"));
        ShowClicksWhy.Text = Strings.L("Pehme ring iga klõpsu ümber: vasak kollane, parem sinine");
        Wrapped(ShowKeysBox, Strings.L("Klahvivajutused"));
        ShowKeysWhy.Text = Strings.L("Vajutatud klahvid ekraani alaservas; paroolivälju ei näidata");
        Wrapped(DrawingBarBox, Strings.L("Joonistamine"));
        DrawingBarWhy.Text = Strings.L("Salvestuse ajal ekraani ülaservas joonistusriba: pliiats, nool, kast, tekst. Esc lõpetab");
        // Each chip shows a symbol before its label, while its automation name is the plain label,
        // so screen readers do not read the symbol.
        ChipClicks.Content = "◎  " + Strings.L("Klikid");
        ChipKeys.Content = "⌨  " + Strings.L("Klahvid");
        ChipBar.Content = "✎  " + Strings.L("Joonistusriba");
        AutomationProperties.SetName(ChipClicks, Strings.L("Klikid"));
        AutomationProperties.SetName(ChipKeys, Strings.L("Klahvid"));
        AutomationProperties.SetName(ChipBar, Strings.L("Joonistusriba"));
        // Called last so the boxes, chips and warning match the settings after the texts change.
        RestoreOverlayTools();
    }

    // ---- overlay tools --------------------------------------------------

    private void RestoreOverlayTools()
    {
        // restoringOverlay is true only while the boxes and chips are being set from settings.
        // Each box and its chip always get the same value.
        restoringOverlay = true;
        ShowClicksBox.IsChecked = ChipClicks.IsChecked = settings.ShowClicks;
        ShowKeysBox.IsChecked = ChipKeys.IsChecked = settings.ShowKeys;
        DrawingBarBox.IsChecked = ChipBar.IsChecked = settings.DrawingBar;
        restoringOverlay = false;
        ShowOverlayWarning();
    }

    private void ShowOverlayWarning()
    {
        // Returns early while either control is still null.
        if (OverlayModeWarning == null || ModeBox == null) return;
        var overlaysOn = OverlayTools.Wanted(settings.ShowClicks, settings.ShowKeys, settings.DrawingBar);
        // The warning appears only when at least one overlay tool is wanted and the current Mode
        // cannot record overlays. Otherwise its text is emptied and it is collapsed.
        var lost = overlaysOn && !OverlayTools.Supports(Mode);
        OverlayModeWarning.Text = lost
            ? Strings.Lf("Režiimis „%@“ salvestatakse ainult akna sisu – need ei tule salvestusse. Kasuta „Kogu ekraan“ või „Ala“.",
                Strings.L(RecordModes.LabelKey(Mode)))
            : "";
        OverlayModeWarning.Visibility = lost ? Visibility.Visible : Visibility.Collapsed;
        // Counts the enabled tools, from 0 to 3. For example, clicks and keys on with the drawing
        // bar off gives "2 on".
        var on = (settings.ShowClicks ? 1 : 0) + (settings.ShowKeys ? 1 : 0) + (settings.DrawingBar ? 1 : 0);
        // Windows does not announce a header's state: report it as the item status.
        AutomationProperties.SetItemStatus(OverlayExpander, $"{on} on");
    }
}
