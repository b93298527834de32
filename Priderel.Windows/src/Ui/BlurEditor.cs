using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Priderel.Core;
using Priderel.Windows.Editing;
using Priderel.Windows.Encoding;
using Priderel.Windows.Licensing;
using Priderel.Windows.Localization;
using Priderel.Windows.Rescue;
using SharpGen.Runtime;
using IOPath = System.IO.Path;

namespace Priderel.Windows.Ui;

/// <summary>
/// Hides parts of a video or a picture: boxes are drawn over the preview or taken from the private
/// text the scan suggests, all in one cover style, and a covered copy is written beside the
/// original. Blur and pixelate are Pro; a box is free, and the preview shows what the export writes.
/// </summary>
public sealed class BlurEditor : Window
{
    readonly string path;
    readonly bool isImage;
    /// <summary>
    /// The licence is read once when the editor opens, so the choice of styles stays fixed while
    /// the window is open.
    /// </summary>
    readonly bool pro = ProAccess.Allows(ProFeature.Redaction);
    RedactStyle style;
    readonly List<RedactRegion> regions = [];
    List<SensitiveHit> hits = [];
    VideoFrames? video;
    byte[]? frame;
    int width, height;
    double time;
    bool loading, closed;
    double? wanted;
    Point? from;
    Rectangle? rubber;
    CancellationTokenSource? working;
    string? done;

    readonly Image picture = new() { Stretch = Stretch.Fill };
    readonly Canvas marks = new() { Background = Brushes.Transparent };
    readonly Grid stage = new();
    readonly Slider seek = new() { Margin = new Thickness(0, 6, 0, 0) };
    readonly ComboBox styleBox = new() { Margin = new Thickness(8, 0, 16, 0), MinWidth = 130 };
    readonly CheckBox share = new() { Content = Strings.L("Ilma helita (jagamiseks)"), VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock found = Line(), message = Line();
    readonly ProgressBar bar = new() { Height = 6, Maximum = 1, Visibility = Visibility.Collapsed };
    readonly Button find = Action(Strings.L("Otsi privaatset teksti"), "BlurFind"), coverAll = Action(Strings.L("Kata kõik"), "BlurCoverAll"),
        export = Action(Strings.L("Salvesta udustatud koopia"), "BlurExport"), cancel = Action(Strings.L("Katkesta"), "BlurCancel"),
        open = Action(Strings.L("Ava"), "BlurOpen"), reveal = Action(Strings.L("Näita Exploreris"), "BlurReveal"), close = Action(Strings.L("Sulge"), "BlurClose");

    public BlurEditor(string path, bool isImage)
    {
        this.path = path;
        this.isImage = isImage;
        Title = Strings.Lf("Udusta: %@", IOPath.GetFileName(path));
        Width = 760;
        SizeToContent = SizeToContent.Height;
        SetResourceReference(BackgroundProperty, "PanelBg");
        AutomationProperties.SetAutomationId(this, "BlurEditor");

        // Paid styles are shown with their mark and cannot be picked without Pro.
        style = RedactPolicy.DefaultStyle(pro);
        foreach (var (s, name) in new[] { (RedactStyle.Blur, Strings.L("Udusta")), (RedactStyle.Pixelate, Strings.L("Pikselda")), (RedactStyle.Box, Strings.L("Kast")) })
            styleBox.Items.Add(new ComboBoxItem
            {
                Content = name + (s == RedactStyle.Box ? "" : " " + Strings.L("(Pro)")),
                Tag = s, IsEnabled = RedactPolicy.Allows(s, pro),
            });
        // The index comes from the style's number, so the items must stay listed in RedactStyle's
        // numeric order.
        styleBox.SelectedIndex = (int)style;
        styleBox.SelectionChanged += (_, _) =>
        {
            style = (RedactStyle)((ComboBoxItem)styleBox.SelectedItem).Tag;
            // Every box is restyled, so all boxes always share the one chosen style.
            for (int i = 0; i < regions.Count; i++) regions[i] = regions[i] with { Style = style };
            Draw();
        };
        AutomationProperties.SetName(styleBox, Strings.L("Kattestiil"));

        stage.Children.Add(picture);
        stage.Children.Add(marks);
        marks.MouseLeftButtonDown += (_, e) =>
        {
            from = e.GetPosition(marks);
            rubber = new Rectangle { Stroke = Brushes.White, StrokeThickness = 2, StrokeDashArray = [4, 2] };
            marks.Children.Add(rubber);
            // The mouse is captured so that the release still reaches the canvas when the pointer
            // leaves it during a drag.
            marks.CaptureMouse();
        };
        marks.MouseMove += (_, e) =>
        {
            // A move with no press in progress draws nothing.
            if (from is not { } a || rubber == null) return;
            var b = e.GetPosition(marks);
            Canvas.SetLeft(rubber, Math.Min(a.X, b.X));
            Canvas.SetTop(rubber, Math.Min(a.Y, b.Y));
            rubber.Width = Math.Abs(b.X - a.X);
            rubber.Height = Math.Abs(b.Y - a.Y);
        };
        marks.MouseLeftButtonUp += (_, e) =>
        {
            if (from is not { } a) return;
            from = null;
            marks.ReleaseMouseCapture();
            // Canvas positions are frame pixels, so dividing by width and height gives fractions.
            // For example, x 480 on a 1920-wide frame is 0.25.
            var b = e.GetPosition(marks);
            // A drawn box covers the whole video; a click without a drag draws nothing.
            if (Math.Abs(b.X - a.X) > 3 && Math.Abs(b.Y - a.Y) > 3)
                regions.Add(RedactRegion.Make(a.X / width, a.Y / height, (b.X - a.X) / width, (b.Y - a.Y) / height, style: style));
            // This also removes the dashed drag outline, even when the drag was too small to keep.
            Draw();
        };
        seek.ValueChanged += (_, e) => ShowAt(e.NewValue);
        // A picture has no timeline and no sound to drop.
        seek.Visibility = share.Visibility = isImage ? Visibility.Collapsed : Visibility.Visible;

        find.Click += (_, _) => Scan();
        coverAll.Click += (_, _) => Cover(Uncovered());
        export.Click += (_, _) => Export();
        cancel.Click += (_, _) => working?.Cancel();
        // done is set before Open is shown, and Open is hidden again when an export starts.
        open.Click += (_, _) => Process.Start(new ProcessStartInfo(done!) { UseShellExecute = true });
        reveal.Click += (_, _) => MainWindow.OpenInExplorer(done);
        close.Click += (_, _) => Close();
        find.IsEnabled = export.IsEnabled = false;
        coverAll.Visibility = cancel.Visibility = open.Visibility = reveal.Visibility = Visibility.Collapsed;
        Closed += (_, _) =>
        {
            closed = true;
            working?.Cancel();
            // While ShowAt is decoding it still uses the decoder. That loop disposes it once it
            // sees closed.
            if (!loading) video?.Dispose();
        };

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                new TextBlock { Text = Strings.L("Joonista hiirega kast üle selle, mida peita. Paremklõps eemaldab kasti."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) },
                new Viewbox { Child = stage, MaxHeight = 430 },
                seek,
                Row(new TextBlock { Text = Strings.L("Kattestiil"), VerticalAlignment = VerticalAlignment.Center }, styleBox, share),
                Row(find, coverAll), found, bar, message,
                Row(export, cancel, open, reveal, close),
            },
        };
        Load();
    }

    static TextBlock Line() => new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };

    static StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var item in items) row.Children.Add(item);
        return row;
    }

    static Button Action(string text, string id)
    {
        var b = new Button { Content = text, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 8, 0) };
        AutomationProperties.SetAutomationId(b, id);
        return b;
    }

    async void Load()
    {
        try
        {
            if (isImage)
            {
                (frame, width, height) = BlurExport.LoadPicture(path);
            }
            else
            {
                video = await Task.Run(() =>
                {
                    // Media Foundation is started on the worker thread before the first decoder is
                    // made there.
                    MediaFoundationRuntime.Start();
                    return new VideoFrames(path);
                });
                (width, height) = (video.Width, video.Height);
                seek.Maximum = video.Grid.Duration;
                frame = await Task.Run(() => video.Frame(0));
            }
        }
        catch (Exception e) when (e is SharpGenException or COMException or IOException or InvalidOperationException
            or NotSupportedException or UnauthorizedAccessException or FormatException)
        {
            AppLog.Write("blur editor: " + e.Message);
            // Find and export stay disabled, so nothing acts on a file that did not open.
            message.Text = Strings.L("Seda faili ei õnnestunud avada.");
            return;
        }

        // The stage is sized to the frame in pixels, and the Viewbox scales it down. Canvas
        // positions are therefore frame pixels.
        stage.Width = width;
        stage.Height = height;
        find.IsEnabled = export.IsEnabled = true;
        Draw();
    }

    /// <summary>Only the latest wanted time is decoded once the frame in hand is done.</summary>
    async void ShowAt(double t)
    {
        wanted = t;
        if (loading || video == null) return;
        loading = true;
        // Each pass clears wanted before decoding. A time asked for meanwhile causes one more
        // pass, and any times in between are dropped.
        while (wanted is { } next && !closed)
        {
            wanted = null;
            // A time that yields no frame keeps the frame and time already shown.
            if (await Task.Run(() => video.Frame(video.Grid.IndexAt(next))) is { } f)
            {
                frame = f;
                time = next;
            }
        }
        loading = false;
        // Closed skipped the disposal while this loop ran.
        if (closed) video.Dispose();
        else Draw();
    }

    /// <summary>The frame as the export writes it, the boxes at this time, and the suggestions not yet covered.</summary>
    void Draw()
    {
        if (frame == null) return;
        // The cover is applied to a copy, and frame stays uncovered. That way boxes and styles can
        // change and be redrawn.
        var shown = (byte[])frame.Clone();
        // Each row is width * 4 bytes of BGRA, so a 1920-wide frame has 7680-byte rows. A picture
        // passes no time, so every box applies to it.
        Redactor.Apply(shown, width, height, width * 4, RedactPolicy.Allowed(regions, pro), isImage ? null : time);
        picture.Source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, shown, width * 4);
        // This also removes the drag outline.
        marks.Children.Clear();
        foreach (var r in regions.Where(r => r.Active(isImage ? null : time)))
        {
            var mark = Mark(r.X, r.Y, r.W, r.H, Brushes.White, Strings.L("Paremklõps eemaldab kasti."));
            mark.MouseRightButtonUp += (_, e) =>
            {
                // Removal goes by value, so of two identical boxes only one is removed.
                regions.Remove(r);
                e.Handled = true;
                Draw();
            };
        }

        foreach (var h in Uncovered())
        {
            var mark = Mark(h.X, h.Y, h.W, h.H, Brushes.Orange, h.Text);
            mark.MouseLeftButtonDown += (_, e) =>
            {
                // Marking the event handled keeps the click from reaching the canvas and starting
                // a drag.
                e.Handled = true;
                Cover([h]);
            };
        }
        coverAll.Visibility = Uncovered().Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    Rectangle Mark(double x, double y, double w, double h, Brush color, string tip)
    {
        // Positions and sizes are fractions of the frame. The stroke grows with the frame height
        // so it stays visible once scaled down: it is 3 at 1080 rows and the minimum 2 at 720 rows
        // or fewer.
        var mark = new Rectangle
        {
            Width = w * width, Height = h * height, Stroke = color, StrokeThickness = Math.Max(2, height / 360.0),
            StrokeDashArray = [3, 2], Fill = Brushes.Transparent, ToolTip = tip,
        };
        Canvas.SetLeft(mark, x * width);
        Canvas.SetTop(mark, y * height);
        marks.Children.Add(mark);
        return mark;
    }

    /// <summary>
    /// Coverage is judged by position alone, because the boxes' time ranges are not passed.
    /// </summary>
    List<SensitiveHit> Uncovered() => SensitiveText.NotCovered(hits, regions.Select(r => (r.X, r.Y, r.W, r.H)));

    /// <summary>A suggestion is covered for the time it was seen.</summary>
    void Cover(List<SensitiveHit> chosen)
    {
        regions.AddRange(chosen.Select(h => RedactRegion.Make(h.X, h.Y, h.W, h.H, h.Start, h.End, style)));
        Draw();
    }

    void Busy(bool on)
    {
        find.IsEnabled = export.IsEnabled = styleBox.IsEnabled = !on;
        cancel.Visibility = bar.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // The bar starts from empty for each job.
        bar.Value = 0;
    }

    async void Scan()
    {
        // The source is stored in working so that Cancel and closing the window can stop the scan.
        var cts = working = new CancellationTokenSource();
        Busy(true);
        var progress = new Progress<double>(p => bar.Value = p);
        SensitiveScan.Result? result = null;
        try
        {
            // A picture is scanned from the frame in hand, while a video is read again from its
            // file.
            result = await Task.Run(() => SensitiveScan.ScanAsync(path, isImage ? frame : null, width, height, progress, cts.Token));
        }
        catch (Exception e) when (e is OperationCanceledException or SharpGenException or COMException or IOException
            or InvalidOperationException)
        {
            AppLog.Write("blur scan: " + e.Message);
        }
        working = null;
        cts.Dispose();
        // After the window closes, nothing more is shown.
        if (closed) return;
        Busy(false);
        // A cancelled or failed scan leaves the earlier suggestions as they were.
        if (result == null) return;
        AppLog.Write($"blur scan: {result.Kept.Count} kept, {result.More} more, language {result.Language}, {result.Frames} frames");
        hits = result.Kept;
        // Unavailable holds the text key for why the scan could not run.
        found.Text = result.Unavailable is { } why ? Strings.L(why)
            : hits.Count == 0 ? Strings.L("Privaatset teksti ei leitud.")
            : Strings.Lf("Leitud kohti: %@. Klõpsa kohal, et see katta.", hits.Count)
              + (result.More > 0 ? " " + Strings.Lf("Veel %@ jäi näitamata.", result.More) : "");
        Draw();
    }

    async void Export()
    {
        // A picture is always written as PNG; a video as MP4.
        var destination = RedactNames.Destination(path, " " + Strings.L("(udustatud)"), isImage ? ".png" : ".mp4");
        // This is a copy, so boxes changed while a video exports do not reach the export.
        var chosen = regions.ToList();
        message.Text = Strings.Lf("Uus fail: „%@“. Originaal jääb alles.", IOPath.GetFileName(destination));
        open.Visibility = reveal.Visibility = Visibility.Collapsed;
        AppLog.Write($"blur export {path} -> {destination}, {chosen.Count} areas, {style}");
        void Log(string s) => AppLog.Write("blur export: " + s);
        BlurOutcome outcome;
        if (isImage)
        {
            // A picture is written on the window's thread, without the progress bar or Cancel.
            outcome = BlurExport.Picture(path, destination, chosen, Log);
        }
        else
        {
            var cts = working = new CancellationTokenSource();
            // The check box is read here on the window's thread, before the work moves to the
            // worker.
            bool withoutSound = share.IsChecked == true;
            Busy(true);
            // Progress is reported from the worker and posted to the window's thread.
            outcome = await Task.Run(() => BlurExport.Video(path, destination, chosen, withoutSound,
                p => Dispatcher.BeginInvoke(() => bar.Value = p), cts.Token, Log));
            working = null;
            cts.Dispose();
            Busy(false);
        }

        // No path means the export was cancelled or failed.
        if (outcome.Path is { } file)
        {
            done = file;
            message.Text = Strings.Lf("Valmis: %@", IOPath.GetFileName(file));
            open.Visibility = reveal.Visibility = Visibility.Visible;
        }
        else
        {
            message.Text = outcome.Cancelled ? Strings.L("Eksport katkestatud. Originaal jäi puutumata.")
                : Strings.Lf("Eksport ebaõnnestus (%@). Originaal jäi puutumata.", outcome.Error ?? "?");
        }
    }
}
