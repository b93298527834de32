using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Priderel.Core;
using Priderel.Windows.Editing;
using Priderel.Windows.Localization;
using Priderel.Windows.Native;
using Priderel.Windows.Rescue;
using SharpGen.Runtime;

namespace Priderel.Windows.Ui;

/// <summary>
/// Zooms for one recording: the session it came from is found, zoom blocks are planned from its
/// activity log (or the saved edits are read back), each block's level and range can be changed or
/// the block deleted, every change is saved to zoom-edits.json, and the zoomed copy is exported
/// beside the original with a time estimate.
/// </summary>
public sealed class ZoomEditor : Window
{
    /// <summary>Raised with the zoomed copy's path once it is in place.</summary>
    public event Action<string>? Exported;

    readonly string path, sessionsRoot;
    /// <summary>
    /// This stays empty until Read finds the session. Edits are saved into this folder.
    /// </summary>
    string session = "";
    /// <summary>
    /// Read sets both before the editing panel and Export become usable, and nothing reads them
    /// before that.
    /// </summary>
    ZoomExportPlan plan = null!;
    ZoomPlanner.Input input = null!;
    ZoomPlanner.Density density;
    List<ZoomBlock> blocks = [];
    CancellationTokenSource? exporting;
    string? done;
    bool older;

    readonly TextBlock info = Line(), message = Line(), eta = Line();
    readonly StackPanel editing = new() { Visibility = Visibility.Collapsed };
    readonly StackPanel rows = new();
    readonly ComboBox densityBox = new() { Margin = new Thickness(8, 0, 8, 0), MinWidth = 110 };
    readonly Image preview = new() { MaxHeight = 270, Margin = new Thickness(0, 8, 0, 0) };
    readonly ProgressBar bar = new() { Height = 6, Maximum = 1, Visibility = Visibility.Collapsed };
    readonly Button export = Action(ZoomTexts.Export, "ZoomExport"), cancel = Action(ZoomTexts.Cancel, "ZoomCancel"),
        play = Action(ZoomTexts.Play, "ZoomPlay"), reveal = Action(ZoomTexts.Reveal, "ZoomReveal"),
        close = Action(ZoomTexts.Close, "ZoomClose");

    public ZoomEditor(string path, string sessionsRoot)
    {
        this.path = path;
        this.sessionsRoot = sessionsRoot;
        Title = Strings.Lf(ZoomTexts.Title, Path.GetFileName(path));
        Width = 640;
        SizeToContent = SizeToContent.Height;
        SetResourceReference(BackgroundProperty, "PanelBg");
        AutomationProperties.SetAutomationId(this, "ZoomEditor");

        foreach (var d in Enum.GetValues<ZoomPlanner.Density>())
            densityBox.Items.Add(Strings.L(ZoomPlanner.LabelKey(d)));
        densityBox.SelectionChanged += (_, _) =>
        {
            // Load sets the box to the saved density, and this comparison keeps that from
            // replanning over the saved blocks. The index is cast to Density, so its values must
            // run 0, 1, 2 and so on in GetValues order.
            if ((ZoomPlanner.Density)densityBox.SelectedIndex != density) Replan();
        };
        var regenerate = Action(ZoomTexts.Regenerate, "ZoomRegenerate");
        regenerate.Click += (_, _) => Replan();
        var removeAll = Action(ZoomTexts.RemoveAll, "ZoomRemoveAll");
        // The empty list is saved as well, so the file reopens with no zooms.
        removeAll.Click += (_, _) => Change([]);
        editing.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8),
            Children = { new TextBlock { Text = Strings.L(ZoomTexts.Density), VerticalAlignment = VerticalAlignment.Center }, densityBox, regenerate, removeAll },
        });
        editing.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 300, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        editing.Children.Add(preview);

        export.Click += (_, _) => Export();
        cancel.Click += (_, _) => exporting?.Cancel();
        play.Click += (_, _) => Process.Start(new ProcessStartInfo(done!) { UseShellExecute = true });
        reveal.Click += (_, _) => MainWindow.OpenInExplorer(done);
        close.Click += (_, _) => Close();
        export.IsEnabled = false;
        cancel.Visibility = play.Visibility = reveal.Visibility = Visibility.Collapsed;
        // Closing the window stops an export; its partial file is removed by the export itself.
        Closing += (_, _) => exporting?.Cancel();

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                info, editing, bar, eta, message,
                new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0), Children = { export, cancel, play, reveal, close } },
            },
        };
        Load();
    }

    static TextBlock Line() => new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };

    static Button Action(string key, string id)
    {
        var b = new Button { Content = Strings.L(key), Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 8, 0) };
        AutomationProperties.SetAutomationId(b, id);
        return b;
    }

    async void Load()
    {
        info.Text = Strings.L(ZoomTexts.Loading);
        // A file that is already a zoomed copy is refused before anything is read. Read fills the
        // fields on a worker thread, and they are used only after the await returns here.
        string? problem = ZoomNames.IsZoomed(path) ? ZoomTexts.AlreadyZoomed : await Task.Run(Read);
        if (problem != null)
        {
            info.Text = Strings.L(problem);
            return;
        }

        var lines = new List<string> { Strings.Lf(ZoomTexts.SharpLine, ZoomEditing.LevelText(plan.SharpLimit, Strings.LanguageCode)) };
        // Below 4K the deepest zoom is already past the sharp limit.
        if (plan.SourceHeight < ZoomPolicy.SharpRows) lines.Add(Strings.L(ZoomTexts.FourK));
        if (older) lines.Add(Strings.L(ZoomTexts.OlderRecording));
        if (input.ResizedClicks > 0) lines.Add(Strings.L(ZoomTexts.Resized));
        info.Text = string.Join("\n", lines);
        // This equals density, so SelectionChanged does not replan.
        densityBox.SelectedIndex = (int)density;
        editing.Visibility = Visibility.Visible;
        export.IsEnabled = true;
        ShowBlocks();
    }

    /// <summary>Off the window's thread: the file's plan, its session, log and saved edits. The
    /// text key of the reason when there is nothing to edit.</summary>
    string? Read()
    {
        if (ZoomExport.Plan(path, s => AppLog.Write("zoom editor: " + s)) is not { } probed) return ZoomTexts.CannotOpen;
        // Both the session folder and its activity log are needed.
        if (ZoomSessions.Find(path, sessionsRoot) is not { } dir
            || ActivityLog.Read(Path.Combine(dir, ActivityLog.FileName)) is not { } log) return ZoomTexts.NoLog;
        var manifest = ManifestStore.Load(dir);
        // The export keeps the frame rate the recording was made at, when its notes say one.
        plan = manifest != null && ZoomExportPlan.RecordedFps(manifest.Notes) is { } fps ? probed.Following(fps) : probed;
        if (ActivityTimeline.From(manifest, log) is not { } timeline) return ZoomTexts.BadLog;
        try { input = ZoomPlanner.FromLog(log, timeline, plan.SourceSeconds); }
        catch (ZoomPlanner.InputException e) { AppLog.Write($"zoom editor: log {e.Reason} {e.Mode}"); return ZoomTexts.BadLog; }
        // session is set only once the log has been read, so edits are never saved before a
        // session is known.
        session = dir;
        // Without the manifest's ledger the times come from the log's own markers.
        older = timeline.Source == ActivityTimeline.Origin.AppMarkers;
        var saved = ZoomEdits.Load(dir);
        // Saved edits take precedence over a fresh plan. With no saved edits, the density starts
        // at Few.
        density = saved?.Density ?? ZoomPlanner.Density.Few;
        blocks = saved?.Blocks.ToList() ?? ZoomPlanner.Plan(input, density, ZoomPolicy.DefaultLevel, ZoomPolicy.MaxLevel);
        AppLog.Write($"zoom editor: session {Path.GetFileName(dir)}, {blocks.Count} blocks{(saved != null ? " saved" : "")}, timeline {timeline.Source}");
        return null;
    }

    void Replan()
    {
        density = (ZoomPlanner.Density)densityBox.SelectedIndex;
        // A new plan replaces every block, hand edits included, and is saved at once.
        Change(ZoomPlanner.Plan(input, density, ZoomPolicy.DefaultLevel, ZoomPolicy.MaxLevel));
    }

    /// <summary>Every change is saved at once, so the edits are there the next time the file is opened.</summary>
    void Change(List<ZoomBlock> next)
    {
        blocks = next;
        // A failed save keeps the edit in memory and says so, while a successful save clears the
        // message line.
        message.Text = new ZoomEdits(density, blocks).Save(session) ? "" : Strings.L("Suumide muudatusi ei saanud salvestada.");
        ShowBlocks();
    }

    void ShowBlocks()
    {
        rows.Children.Clear();
        if (blocks.Count == 0) rows.Children.Add(new TextBlock { Text = Strings.L(ZoomTexts.Empty), TextWrapping = TextWrapping.Wrap });
        var language = Strings.LanguageCode;
        int n = 0;
        // Rows are numbered by start time. The list keeps its own order, and edits find blocks by
        // Id.
        foreach (var b in blocks.OrderBy(b => b.Start))
        {
            n++;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            AutomationProperties.SetAutomationId(row, $"ZoomBlock{n}");
            row.Children.Add(new TextBlock { Text = Strings.Lf(ZoomTexts.Block, n), Width = 70, VerticalAlignment = VerticalAlignment.Center });

            var level = new ComboBox { Width = 110, Margin = new Thickness(0, 0, 8, 0) };
            foreach (var l in ZoomPolicy.Levels)
                level.Items.Add(ZoomEditing.LevelText(l, language) + (ZoomPolicy.IsSofter(l, plan.SharpLimit) ? " · " + Strings.L(ZoomTexts.Softer) : ""));
            // A level not in ZoomPolicy.Levels gives -1 and leaves the box empty.
            level.SelectedIndex = Array.IndexOf(ZoomPolicy.Levels, b.Level);
            // The rows are rebuilt after each change, so b is the block as it currently stands.
            level.SelectionChanged += (_, _) => Change(blocks.Select(x => x.Id == b.Id ? ZoomEditing.WithLevel(x, ZoomPolicy.Levels[level.SelectedIndex]) : x).ToList());
            row.Children.Add(level);

            // Only the start is passed here, and null keeps the end as it is. The range rules get
            // the recording's length.
            row.Children.Add(TimeBox(ZoomTexts.Start, b.Start, t => ZoomEditing.SetRange(blocks, b.Id, t, null, plan.SourceSeconds)));
            row.Children.Add(TimeBox(ZoomTexts.End, b.End, t => ZoomEditing.SetRange(blocks, b.Id, null, t, plan.SourceSeconds)));

            var seek = new Button { Content = "👁", ToolTip = Strings.L(ZoomTexts.Seek), Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(0, 0, 4, 0) };
            // The preview shows the middle of the block.
            seek.Click += (_, _) => Preview((b.Start + b.End) / 2);
            var delete = new Button { Content = "✕", ToolTip = Strings.L(ZoomTexts.Delete), Padding = new Thickness(6, 0, 6, 0) };
            AutomationProperties.SetName(delete, Strings.L(ZoomTexts.Delete));
            delete.Click += (_, _) => Change(blocks.Where(x => x.Id != b.Id).ToList());
            row.Children.Add(seek);
            row.Children.Add(delete);
            if (ZoomPolicy.IsSofter(b.Level, plan.SharpLimit)) row.ToolTip = Strings.L(ZoomTexts.SofterLine);
            rows.Children.Add(row);
        }
    }

    /// <summary>A start or end time as m:ss,t; the typed time is taken on Enter or when the box is
    /// left, and the block is redrawn with what the range rules allowed.</summary>
    FrameworkElement TimeBox(string key, double seconds, Func<double, List<ZoomBlock>> apply)
    {
        var box = new TextBox { Text = ZoomEditing.PreciseClock(seconds, Strings.LanguageCode), Width = 64, Margin = new Thickness(4, 0, 8, 0), ToolTip = Strings.L(ZoomTexts.Times) };
        AutomationProperties.SetName(box, Strings.L(key));
        // The box shows tenths of a second, so its own text reads back within 0.05 s. For example,
        // 63.44 is shown as 1:03,4, which reads 63.4 and is not taken.
        void Commit()
        {
            // The box also loses focus when the rows are rebuilt: a time already taken is not taken twice.
            if (Seconds(box.Text) is not { } t || Math.Abs(t - seconds) <= 0.05) return;
            // The time is remembered so that Enter followed by leaving the box saves only once.
            seconds = t;
            Change(apply(t));
        }
        box.LostFocus += (_, _) => Commit();
        box.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Commit(); };
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = Strings.L(key), VerticalAlignment = VerticalAlignment.Center }, box } };
    }

    /// <summary>"1:03,5", "1:03.5" or "63.5" in seconds; null when it is not a time.</summary>
    static double? Seconds(string text)
    {
        double total = 0;
        // Commas become points first, so "1:03,5" splits into 1 and 3.5. Each part multiplies the
        // earlier total by 60, giving 1*60+3.5 = 63.5, and "1:02:03" gives 3723. Empty text does
        // not parse and gives null.
        foreach (var part in text.Trim().Replace(',', '.').Split(':'))
        {
            // Invariant culture makes the point the decimal mark whatever the system language.
            // NumberStyles.Float also accepts a leading sign.
            if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return null;
            total = total * 60 + v;
        }
        return total;
    }

    /// <summary>The output frame at t as the export renders it.</summary>
    async void Preview(double t)
    {
        // The camera is built from the blocks as they are at the click.
        var camera = new ZoomCamera(blocks);
        // The height is 270, and the width keeps the output's shape, rounded down to an even
        // number. 1920×1080 gives 480, and 1280×1024 gives 336.
        int w = plan.OutWidth * 270 / plan.OutHeight / 2 * 2, h = 270;
        var picture = await Task.Run(() =>
        {
            try
            {
                // Each preview gets its own decoder, which is disposed once the frame is taken.
                using var frames = new VideoFrames(path);
                return frames.Frame(frames.Grid.IndexAt(t)) is { } f ? ZoomExport.Preview(f, frames.Width, frames.Height, camera, t, w, h) : null;
            }
            catch (Exception e) when (e is SharpGenException or COMException or IOException or InvalidOperationException)
            {
                AppLog.Write("zoom preview: " + e.Message);
                return null;
            }
        });
        // On failure the preview is cleared rather than left on an older frame.
        preview.Source = picture == null ? null : BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, picture, w * 4);
    }

    async void Export()
    {
        var language = Strings.LanguageCode;
        // Refused ahead when the drive is short, rather than failing halfway through the render.
        if (WindowsShell.FreeBytes(Path.GetDirectoryName(Path.GetFullPath(path))!) is { } free && free < plan.NeededBytes)
        {
            message.Text = Strings.Lf(ZoomTexts.DiskShort, LibraryText.Size(free, language), LibraryText.Size(plan.NeededBytes, language));
            return;
        }

        string suffix = " " + Strings.L(ZoomNames.SuffixKey);
        string destination = ZoomNames.Destination(path, suffix);
        // Blocks and plan are copied before the worker starts, and the editing panel stays
        // disabled until it ends.
        var chosen = blocks.ToList();
        var p = plan;
        var cts = exporting = new CancellationTokenSource();
        message.Text = Strings.Lf(ZoomTexts.NewFile, Path.GetFileName(destination));
        editing.IsEnabled = export.IsEnabled = false;
        cancel.Visibility = bar.Visibility = Visibility.Visible;
        play.Visibility = reveal.Visibility = Visibility.Collapsed;
        AppLog.Write($"zoom export {path} -> {destination}, {chosen.Count} blocks");
        // Progress is posted from the worker thread to the window's thread.
        var outcome = await Task.Run(() => ZoomExport.Video(path, destination, suffix, chosen, p,
            progress => Dispatcher.BeginInvoke(() => ShowProgress(progress)), cts.Token, s => AppLog.Write("zoom export: " + s)));
        // This is cleared before any late progress posts run, so ShowProgress ignores them.
        exporting = null;
        cts.Dispose();
        editing.IsEnabled = export.IsEnabled = true;
        cancel.Visibility = bar.Visibility = Visibility.Collapsed;
        eta.Text = "";
        if (outcome.Path is { } file)
        {
            done = file;
            message.Text = Strings.Lf(ZoomTexts.Done, Path.GetFileName(file));
            play.Visibility = reveal.Visibility = Visibility.Visible;
            // Raised only when the copy is in place.
            Exported?.Invoke(file);
        }
        else
        {
            message.Text = outcome.Cancelled ? Strings.L(ZoomTexts.Cancelled) : Strings.Lf(ZoomTexts.Failed, outcome.Error ?? "?");
        }
    }

    void ShowProgress(ZoomProgress p)
    {
        if (exporting == null) return;
        bar.Value = p.Fraction;
        // EtaText gives a text key and, when time remains, an amount with its own key for
        // counting. The percentage truncates, so 0.999 shows as 99.
        var (key, remaining) = ZoomEditing.EtaText(p.Remaining, p.Finishing, p.Pass);
        eta.Text = Strings.Lf(ZoomTexts.Percent, (int)(p.Fraction * 100)) + "   "
            + (remaining is { } r ? Strings.Lf(key, Strings.Lf(r.Key, r.Count)) : Strings.L(key));
    }
}
