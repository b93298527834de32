/*
 * Drives the picture side of the main window: a single still with optional markup, a timed picture
 * series, and the record tools' texts and settings. Number fields are read tolerantly and
 * committed into settings on Return, focus change or a step button, then saved. A shot or a series
 * first resolves a capture target, runs the shared countdown (with an on-screen overlay when there
 * is a delay), then captures through StillCapture and encodes and writes the file off the UI
 * thread. A finished picture either opens in a markup editor or goes straight to clipboard and
 * toast. The restoringPictureSettings and restoringRecordTools flags stop handlers from saving
 * while controls are being filled from settings.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Priderel.Core;
using Priderel.Windows.Audio;
using Priderel.Windows.Capture;
using Priderel.Windows.Encoding;
using Priderel.Windows.Licensing;
using Priderel.Windows.Localization;
using Priderel.Windows.Native;
using Priderel.Windows.Rescue;

namespace Priderel.Windows.Ui;

public partial class MainWindow
{
    // Custom-delay input: Return or a focus change applies it, clamped to its real range.
    void StepCustomDelay(int by)
    {
        // An unreadable box falls back to the stored delay, so a step always moves from a number;
        // with the box holding "abc", a stored 7 and a step of +1, the box becomes 8, or whatever
        // ClampCustom allows.
        int n = PictureDelay.ParseCustom(CustomDelayBox.Text) ?? settings.PictureCustomDelay;
        // The clamped value is written back in invariant digits so the box and the stored setting
        // agree before the commit reads it.
        CustomDelayBox.Text = PictureDelay.ClampCustom(n + by).ToString(System.Globalization.CultureInfo.InvariantCulture);
        CommitCustomDelay();
    }

    void OnCustomDelayKey(object sender, KeyEventArgs e)
    {
        // Only Return commits; any other key is left for normal typing.
        if (e.Key != Key.Enter)
        {
            return;
        }

        CommitCustomDelay();

        // Marking Return as handled keeps it from also reaching a default button or other window
        // handlers.
        e.Handled = true;
    }

    void OnCustomDelayArrow(object sender, KeyEventArgs e)
    {
        // Up and Down step the delay by one; the two checks are separate ifs, but a key can match
        // only one of them.
        if (e.Key == Key.Up)
        {
            StepCustomDelay(1);

            e.Handled = true;
        }

        if (e.Key == Key.Down)
        {
            StepCustomDelay(-1);

            e.Handled = true;
        }
    }

    /// <summary>
    /// Leaving the box applies whatever was typed, the same as Return.
    /// </summary>
    void OnCustomDelayCommit(object sender, KeyboardFocusChangedEventArgs e) => CommitCustomDelay();

    void OnCustomDelayStep(object sender, RoutedEventArgs e)
        => StepCustomDelay(int.Parse((string)((FrameworkElement)sender).Tag!, System.Globalization.CultureInfo.InvariantCulture));
    void OnMarkupToggle(object sender, RoutedEventArgs e)
    {
        // Filling the checkbox from settings raises this handler too; the flag keeps that from
        // writing the same value back and logging it as a change.
        if (restoringPictureSettings)
        {
            return;
        }

        settings.PictureMarkup = MarkupBox.IsChecked == true;
        SaveSettings();
        AppLog.Write("settings: markup after a picture " + (settings.PictureMarkup ? "on" : "off"));
    }
    void OnSeriesToggle(object sender, RoutedEventArgs e)
    {
        if (restoringPictureSettings)
        {
            return;
        }

        // Turning the series on without Pro access puts the box back to unchecked and shows an
        // error; nothing is saved.
        if (SeriesBox.IsChecked == true && !ProAccess.Allows(ProFeature.PictureSeries))
        {
            SeriesBox.IsChecked = false;
            Error(Strings.L("Pildisari on Pro funktsioon."));

            return;
        }

        settings.SeriesOn = SeriesBox.IsChecked == true;
        SaveSettings();
        // The options panel is redrawn so the series fields show or hide with the new state.
        ShowPictureOptions();
    }
    // Interval, count and minutes are read from their fields; the explicit commit points below (Return or focus
    // change) store and save the settings too.
    void CommitSeriesFields()
    {
        // A box with no digits leaves the stored interval as it was; the box is rewritten from
        // that stored value further down.
        int? v = NumberBoxDigits(SeriesIntervalBox.Text);

        if (v is { } iv)
        {
            settings.SeriesInterval = SeriesPlan.ClampInterval(iv);
        }

        // SelectedIndex is -1 when nothing is selected; Math.Max turns that into 0, the choice
        // that uses no limit field.
        int stop = Math.Max(0, SeriesStopBox.SelectedIndex);
        settings.SeriesStop = stop;

        // With stop 0 the limit box is not read at all; index 2 stores minutes and any other
        // non-zero index stores a picture count.
        if (stop != 0)
        {
            v = NumberBoxDigits(SeriesLimitBox.Text);

            if (v is { } limit)
            {
                if (stop == 2)
                {
                    settings.SeriesMinutes = SeriesPlan.ClampMinutes(limit);
                }
                else
                {
                    settings.SeriesCount = SeriesPlan.ClampCount(limit);
                }
            }
        }

        settings.SeriesKeepAwake = KeepAwakeBox.IsChecked == true;
        SaveSettings();
        // Writing the clamped interval back shows the user the value actually used; if
        // ClampInterval pulls a typed value into range, the box shows the clamped number.
        SeriesIntervalBox.Text = settings.SeriesInterval.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ShowPictureOptions();
    }

    // What a tolerant number box holds: the digits before any decimal separator, null if none; a long run caps at 999999.
    static int? NumberBoxDigits(string text)
    {
        // Only the text before the first comma or period is kept, then only ASCII digits; "12,5"
        // gives 12, "1 234" gives 1234 and "abc" gives null.
        string digits = new([.. (text ?? "").Split(',', '.')[0].Where(char.IsAsciiDigit)]);

        // Checking the length before parsing keeps int.Parse from overflowing; "1234567" has seven
        // digits and becomes 999999.
        return digits.Length == 0 ? null : digits.Length > 6 ? 999999 : int.Parse(digits, System.Globalization.CultureInfo.InvariantCulture);
    }

    void OnSeriesFieldKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        CommitSeriesFields();

        e.Handled = true;
    }

    void OnSeriesFieldCommit(object sender, KeyboardFocusChangedEventArgs e) => CommitSeriesFields();

    void OnSeriesFieldChanged(object sender, RoutedEventArgs e)
    {
        // Events raised while the window is still loading or while settings are being restored are
        // ignored, so they do not overwrite the stored values.
        if (!restoringPictureSettings && IsInitialized)
        {
            CommitSeriesFields();
        }
    }

    void OnSeriesStopChanged(object sender, SelectionChangedEventArgs e)
    {
        if (restoringPictureSettings || !IsInitialized)
        {
            return;
        }

        // Only the stop choice is stored here; the limit value is picked up on the next commit of
        // the series fields.
        settings.SeriesStop = Math.Max(0, SeriesStopBox.SelectedIndex);
        SaveSettings();
        ShowPictureOptions();
    }

    // The ready-made interval values are applied straight away.
    void OnSeriesQuick(object sender, RoutedEventArgs e)
    {
        // The button's Tag is the interval text; the commit parses and clamps it like typed input.
        SeriesIntervalBox.Text = (string)((FrameworkElement)sender).Tag!;
        CommitSeriesFields();
    }

    // A handle's own screen, falling back to the primary one for a vanished window or a bad handle.
    MonitorInfo? MonitorFor(CaptureTarget t)
    {
        // A target with no window carries its monitor handle directly; otherwise Win32 picks the
        // window's monitor, with flag 1 (MONITOR_DEFAULTTOPRIMARY) returning the primary monitor
        // when the window is on none.
        nint handle = t.Window == nint.Zero ? t.Monitor : Win32.MonitorFromWindow(t.Window, 1u);

        // If the handle matches no known monitor, the first entry in the list is used; with an
        // empty list the result is null.
        return monitors.FirstOrDefault(m => m.Handle == handle) ?? monitors.FirstOrDefault();
    }
    void StartCountdown(CaptureTarget target, Action then)
    {
        int seconds = settings.PictureDelay;

        // When the countdown refuses to start, nothing on screen changes and the action is not
        // queued.
        if (!countdown.Start(seconds, then))
        {
            return;
        }

        // The overlay and tick timer are set up only when there is time left to count; Start alone
        // decides when the action runs.
        if (countdown.IsRunning)
        {
            overlay = new CountdownOverlay(MonitorFor(target), false);
            overlay.Show();
            countdownTimer.Start();
        }

        ShowCountdown();
        UpdateRecordEnabled();
    }

    void ShowCountdown()
    {
        // A remaining count keeps the row and overlay showing that number; no count means the
        // countdown ended or was cancelled, so the row, timer and overlay are all cleared.
        if (countdown.Remaining is { } n)
        {
            CountdownRow.Visibility = Visibility.Visible;
            CountdownText.Text = Strings.Lf("Pilt %@ s pärast · Esc tühistab", n);
            overlay?.Set(n);
        }
        else
        {
            CountdownRow.Visibility = Visibility.Collapsed;
            countdownTimer.Stop();
            CloseCountdownOverlay();
        }

        UpdateRecordEnabled();
    }

    void CloseCountdownOverlay()
    {
        overlay?.Close();
        overlay = null;
    }

    /// <summary>
    /// Cancelling clears the countdown first so ShowCountdown sees no remaining time and tears the
    /// display down.
    /// </summary>
    void OnCancelCountdown(object sender, RoutedEventArgs e)
    {
        countdown.Cancel();
        ShowCountdown();
    }

    // Esc cancels a running picture countdown or record countdown, or closes the end-time field, so it is never sent on.
    void OnWindowKey(object? sender, KeyEventArgs e)
    {
        // Esc is checked in order: the picture countdown first, then the record countdown, then
        // the end-time field; only the first that applies is acted on.
        if (e.Key == Key.Escape && countdown.IsRunning)
        {
            countdown.Cancel();
            ShowCountdown();
            e.Handled = true;

            return;
        }

        // Esc also cancels the record countdown.
        if (e.Key == Key.Escape && CancelRecordCountdown())
        {
            e.Handled = true;

            return;
        }

        // …and closes the end-time field.
        if (e.Key == Key.Escape && EndTimeBox.Visibility == Visibility.Visible)
        {
            EndTimeBox.Visibility = Visibility.Collapsed;
            e.Handled = true;

            return;
        }

        // Ctrl+, opens the settings.
        if (e.Key == Key.OemComma && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Keyboard.Modifiers must be exactly Control, so Ctrl+Shift+comma does not open the
            // settings.
            OpenSettings();

            e.Handled = true;
        }
    }

    void PanelInPictures(bool allowed) => OwnWindows.Apply(this);

    void OnShot(object sender, RoutedEventArgs e)
    {
        Error(null);
        // The previous result line and folder button are hidden so a failed attempt does not show
        // an old picture's result.
        PictureResult.Visibility = PictureOpenFolder.Visibility = Visibility.Collapsed;
        (CaptureTarget? target, string? reason) = CurrentTarget(true);

        if (target == null)
        {
            Error(reason);
            UpdateRecordEnabled();

            return;
        }

        // The capture runs only when the countdown finishes; a cancelled countdown never calls it.
        StartCountdown(target, () => TakePictureAsync(target));
    }

    async Task TakePictureAsync(CaptureTarget target)
    {
        // Clearing the countdown display before capturing means the row and overlay are already
        // torn down when the still is taken.
        ShowCountdown();
        PanelInPictures(false);
        ShotButton.IsEnabled = false;

        try
        {
            byte[] png;

            try
            {
                // The shutter sound plays only after the capture returns, so a failed capture
                // stays silent.
                png = await StillCapture.PngAsync(target, 4000);
                PlayShutter();

                PictureFormat format = CurrentPictureFormat;
                string file = PictureName(Stamp(DateTime.Now));

                folders.Ensure();

                // The free path is chosen on the UI thread before encoding; the background task
                // only encodes and writes to it.
                string path = Priderel.Core.FileNames.FreePath(folders.SaveRoot, file, Priderel.Core.FileNames.Extension(format));
                byte[] encoded = await Task.Run(() =>
                {
                    byte[] data = PictureOutput.Encode(png, format);

                    SeriesWriter.Write(data, path);

                    return data;
                });

                (int w, int h)? size = Priderel.Core.FileNames.PngSize(png);

                AppLog.Write($"picture saved: {Path.GetFileName(path)} ({encoded.Length} bytes, {format})");
                // lastPictureFolder holds the file's path here, which makes OpenInExplorer select
                // the file instead of opening a folder.
                lastPictureFolder = path;
                // PngSize returns null when it cannot read the dimensions; then the shorter
                // message without a size is used.
                PictureResult.Text = size is { } s
                    ? Strings.Lf("Salvestatud: %1$@ (%2$@ × %3$@)", Path.GetFileName(path), s.w, s.h)
                    : Strings.Lf("Pilt salvestatud: %@", Path.GetFileName(path));
                PictureResult.Visibility = PictureOpenFolder.Visibility = Visibility.Visible;

                // When markup opens, delivery to clipboard and toast is left to the editor's save
                // or cancel callbacks.
                if (MarkupFlow.Opens(settings.PictureMarkup, false))
                {
                    OpenMarkup(png, path, target, format);
                }
                else
                {
                    DeliverPicture(png, path, target);
                }
            }
            catch (SeriesCaptureException ex)
            {
                AppLog.Write($"picture failed: {ex.Kind} {ex.Message}");
                // A closed window refreshes the window list with no selection and shows both an
                // inline error and a toast on the target's monitor.
                if (ex.Kind == SeriesCaptureFailure.WindowGone)
                {
                    LoadWindows(nint.Zero);
                    Error(Strings.L("Valitud aken suleti. Vali uus aken ja vajuta uuesti Salvesta."));
                    ShotToast.ShowError(MonitorFor(target), Strings.L("Akent ei leitud."));
                }
                else
                {
                    // Other capture failures show a specific message when the target window is
                    // minimised, naming its process, and a general one otherwise.
                    Error(target.Window != nint.Zero && WindowsShell.Minimised(target.Window)
                        ? Strings.Lf("Aken „%@“ on minimeeritud: salvestus jääks mustaks. Too aken ette (klõpsa sellel tegumiribal) ja vajuta uuesti Salvesta.", WindowsShell.ProcessExe(target.WindowProcessId()))
                        : Strings.L("Pilti ei õnnestunud teha. Proovi uuesti."));
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                string msg = FriendlyError(ex, windowMode: target.Window != nint.Zero);
                Error(msg);
                ShotToast.ShowError(MonitorFor(target), msg);
            }
        }
        finally
        {
            // The finally block runs on success and on every caught failure, so the panel is
            // always restored after an attempt.
            PanelInPictures(true);
            UpdateRecordEnabled();
        }
    }

    // A toast plus a clipboard image — best-effort: a stuck or missing clipboard must not spoil a finished picture.
    void DeliverPicture(byte[] png, string path, CaptureTarget target)
    {
        // Both stay at their defaults if the copy or thumbnail throws, so the toast still appears,
        // with no image and with the log saying the clipboard was not filled.
        bool clipped = false;
        BitmapSource? thumb = null;

        try
        {
            clipped = PictureOutput.Copy(PictureOutput.Decode(png), path);
            thumb = PictureOutput.Thumbnail(png);
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or InvalidOperationException)
        {
            AppLog.Write("picture: clipboard/thumbnail failed: " + ex.Message);
        }

        AppLog.Write("picture delivered: clipboard " + (clipped ? "image+file" : "NOT copied") + ", toast shown");
        // The toast gets two actions: one opens the file with its associated program, the other
        // selects it in Explorer.
        ShotToast.ShowSaved(MonitorFor(target), thumb, Path.GetFileName(path),
            () =>
            {
                try
                {
                    // UseShellExecute lets Windows pick the program registered for the file's
                    // extension; a missing association or a vanished file is only logged.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
                {
                    AppLog.Write("toast open: " + ex.Message);
                }
            },
            () => OpenInExplorer(path));
    }
    // The marking editor over the still. A save writes the marked picture and delivers it like every picture;
    // closing without saving delivers the original as taken.
    void OpenMarkup(byte[] png, string path, CaptureTarget target, PictureFormat format)
    {
        MonitorInfo? screen = MonitorFor(target);
        // MonitorScale is given a zero handle when no monitor was found.
        double scale = MarkupEditor.MonitorScale(screen?.Handle ?? nint.Zero);
        BitmapSource image = PictureOutput.Decode(png);
        string name = Path.GetFileName(path);
        MarkupEditor ed = new(image, scale, name, settings.DrawColor, screen);

        // The colour picked in the editor is remembered for the next one.
        ed.OnColor = i =>
        {
            settings.DrawColor = i;
            SaveSettings();
        };

        // Returning true lets the editor close after a successful save; returning false keeps it
        // open with the marks intact.
        ed.OnDone = items =>
        {
            try
            {
                (byte[] marked, long size) = MarkupPaint.Save(image, items, scale, path, format);
                // The log line counts marks per tool across every tool in MarkupTools.All, so a
                // tool that was not used appears with 0.
                string breakdown = string.Join(" ", MarkupTools.All.Select(t => $"{MarkupTools.Raw(t)} {items.Count(i => i.Tool == t)}"));

                AppLog.Write($"markup saved: {name}, {items.Count} marks ({breakdown}), {image.PixelWidth}x{image.PixelHeight}, {size} bytes, {format}");
                // The size shown is the decoded still's pixel size, the same picture the editor
                // was opened with.
                PictureResult.Text = Strings.Lf("Salvestatud: %1$@ (%2$@ × %3$@)", name, image.PixelWidth, image.PixelHeight);
                PictureResult.Visibility = PictureOpenFolder.Visibility = Visibility.Visible;
                DeliverPicture(marked, path, target);

                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException or System.Runtime.InteropServices.ExternalException)
            {
                // A clear message, and the editor stays open — the marks must not be lost on a plain save error.
                AppLog.Write($"markup save failed: {name}: {ex.GetType().Name}: {ex.Message}");
                MessageBox.Show(ed, Strings.L("Märgitud pilti ei saanud salvestada.") + "\n\n" + Strings.Lf("Algne pilt on alles: %@", path), "Wholetake", MessageBoxButton.OK, MessageBoxImage.Warning);

                return false;
            }
        };

        // Closing without saving still delivers the unmarked capture, so every picture ends in
        // clipboard and toast one way or the other.
        ed.OnCancel = () =>
        {
            AppLog.Write("markup closed without saving: " + name + " kept as taken");
            DeliverPicture(png, path, target);
        };

        // Each editor removes itself on close; the panel comes back only when the list is empty
        // and it was hidden for markup.
        ed.Closed += (_, _) =>
        {
            markupEditors.Remove(ed);

            if (markupEditors.Count == 0 && panelBackAfterMarkup)
            {
                panelBackAfterMarkup = false;

                ShowPanel();
            }
        };

        // The panel hides while an editor is open and comes back when the last one closes.
        if (PanelShown)
        {
            // panelBackAfterMarkup is set only when the panel was showing, so an editor never
            // brings back a panel that was already hidden.
            HidePanel("markup editor");

            panelBackAfterMarkup = true;
        }

        // The editor joins the list before it is shown so that its Closed handler always finds it
        // there.
        markupEditors.Add(ed);
        AppLog.Write($"markup editor opened: {name} ({image.PixelWidth}x{image.PixelHeight} px, {scale:0.##} px per point)");
        ed.Show();
        ed.Activate();
    }

    /// <summary>
    /// Before any picture or series this path is null and the button does nothing.
    /// </summary>
    void OnOpenPictureFolder(object sender, RoutedEventArgs e) => OpenInExplorer(lastPictureFolder);

    // A picture's path selects the file in Explorer, a series' folder opens that folder — the shared part of both "open" buttons.
    internal static void OpenInExplorer(string? path)
    {
        // A path that is neither an existing file nor an existing folder is ignored without error.
        if (path == null)
        {
            return;
        }

        if (File.Exists(path))
        {
            // The /select switch opens the parent folder with the file highlighted; quoting keeps
            // paths with spaces whole.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
        }
        else if (Directory.Exists(path))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
        }
    }
    void OnStartSeries(object sender, RoutedEventArgs e)
    {
        Error(null);
        // Fields are committed first, so values still being typed count toward the plan even
        // without a focus change.
        CommitSeriesFields();
        PictureResult.Visibility = PictureOpenFolder.Visibility = Visibility.Collapsed;

        // The Pro check repeats here because the series can be started even when the checkbox was
        // restored from settings.
        if (!ProAccess.Allows(ProFeature.PictureSeries))
        {
            Error(Strings.L("Pildisari on Pro funktsioon."));

            return;
        }

        (CaptureTarget? target, string? reason) = CurrentTarget(true);

        if (target == null)
        {
            Error(reason);
            UpdateRecordEnabled();

            return;
        }

        // As with a single picture, the series begins only after the countdown ends.
        StartCountdown(target, () => BeginSeries(target));
    }

    // The folder is made at start, so a refused destination fails here, loudly — not at the first frame.
    void BeginSeries(CaptureTarget target)
    {
        // The countdown display is cleared before the series starts.
        ShowCountdown();

        try
        {
            folders.Ensure();

            PictureFormat format = CurrentPictureFormat;

            // For PNG the capture is passed through as is; any other format is captured as PNG and
            // then encoded on a thread pool thread for each frame.
            series.Start(CurrentPlan(), folders.SaveRoot, SeriesFolderName(Stamp(DateTime.Now)),
                format == PictureFormat.Png
                    ? () => StillCapture.PngAsync(target, 4000)
                    : async () =>
                    {
                        byte[] png = await StillCapture.PngAsync(target, 4000);

                        return await Task.Run(() => PictureOutput.Encode(png, format));
                    },
                Priderel.Core.FileNames.Extension(format));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught; no timer or panel change has happened yet, so
            // returning leaves the window as it was.
            Error(FriendlyError(ex, windowMode: false));

            return;
        }

        AppLog.Write($"series start: every {series.Plan.Interval} s, stop {series.Plan.Stop}, folder {Path.GetFileName(series.Folder)}");
        // From here the open-folder button opens the series folder instead of a single file.
        lastPictureFolder = series.Folder;

        // A cancelled countdown never reaches this — nothing was started, so nothing to undo.
        PanelInPictures(false);
        UpdateKeepAwake();
        Show(panel.State);
        ShowSeriesStatus();
        // The series timer starts last, after the status line is first drawn from the new series
        // state.
        seriesTimer.Start();
    }

    void ShowSeriesStatus()
    {
        // The saved count always comes first; skipped, failed and the busy or next-in note are
        // added only when they apply.
        List<string> parts = [Pictures(series.Saved)];

        if (series.Skipped > 0)
        {
            parts.Add(Strings.Lf("vahele jäi %@", series.Skipped));
        }

        if (series.Failed > 0)
        {
            parts.Add(Strings.Lf("ebaõnnestus %@", series.Failed));
        }

        if (series.Busy)
        {
            parts.Add(Strings.L("pildistan…"));
        }
        else if (series.NextIn is { } s)
        {
            // Seconds left are rounded up, so 2.1 s shows as 3 and the display never reads 0 while
            // a frame is still ahead.
            parts.Add(Strings.Lf("järgmine %@ s pärast", (int)Math.Ceiling(s)));
        }

        SeriesStatus.Text = string.Join(" · ", parts);
        SeriesFolderLine.Text = series.Folder ?? "";
        // The stop button carries the running saved count.
        StopSeriesButton.Content = Strings.L("Lõpeta sari") + $" ({series.Saved})";
    }

    /// <summary>
    /// One picture has its own wording; every other count, including 0, uses the plural form.
    /// </summary>
    static string Pictures(int n) => n == 1 ? Strings.L("1 pilt") : Strings.Lf("%@ pilti", n);

    // The series' own stop button.
    void OnStopSeries(object sender, RoutedEventArgs e) => series.Stop(SeriesEnd.User);

    void OnOpenSeriesFolder(object sender, RoutedEventArgs e) => OpenInExplorer(series.Folder);

    // However a series ended, everything of a start flips back — the tick, the controls, the keep-awake. The folder button stays for the kept pictures.
    void OnSeriesEnded(SeriesEnd why, string? folder, int saved)
    {
        // The timer stops first so no tick redraws the status of a series that has already ended.
        seriesTimer.Stop();
        PanelInPictures(true);
        UpdateKeepAwake();
        AppLog.Write($"series end: {why}, saved {saved}, skipped {series.Skipped}, failed {series.Failed}");

        // Every SeriesEnd value not listed falls to the last message.
        string reason = why switch
        {
            SeriesEnd.User => Strings.L("lõpetasid ise"),
            SeriesEnd.Count => Strings.L("kõik pildid on tehtud"),
            SeriesEnd.Minutes => Strings.L("aeg sai täis"),
            SeriesEnd.DiskFull => Strings.L("kettal sai ruum otsa"),
            SeriesEnd.WindowGone => Strings.L("valitud aken suleti"),
            SeriesEnd.NoPermission => Strings.L("ekraani salvestamise luba puudub"),
            SeriesEnd.Failures => Strings.L("pildistamine ebaõnnestus mitu korda järjest"),
            _ => Strings.L("kausta ei saanud kirjutada")
        };

        string text = Strings.Lf("Pildisari lõppes: %1$@ (%2$@).", Pictures(saved), reason);

        // The frames that were due but ran over in waiting — on top of the reason, which is kept.
        if (series.Skipped > 0)
        {
            // The skipped note is added to the reason, not put in its place, and names common
            // causes of frames that were due but not taken.
            text += " " + Strings.Lf("Vahele jäi %@ (arvuti oli unerežiimis, ekraan oli lukus või pildistamine kestis kauem kui piltide vahe).", Pictures(series.Skipped));
        }

        lastPictureFolder = folder;
        PictureResult.Text = text;
        PictureResult.Visibility = Visibility.Visible;
        // A null folder hides the open button, since there is nothing to open.
        PictureOpenFolder.Visibility = folder != null ? Visibility.Visible : Visibility.Collapsed;
        Show(panel.State);

        // A series stopped with the stop button leaves the window where it is; any other end
        // brings it to the front.
        if (why != SeriesEnd.User)
        {
            // A series that ended on its own brings the window forward.
            Activate();
        }
    }

    // Texts of the record countdown, auto-stop and shutter controls.
    void ApplyRecordToolTexts()
    {
        RecordCountdownLabel.Text = Strings.L("Loendur enne algust");
        RecCount0.Content = Strings.L("Väljas");
        AutoStopHoursUnit.Text = Strings.L("h");
        AutoStopMinutesUnit.Text = Strings.L("min");
        AutoStopSetButton.Content = Strings.L("Määra");
        AutoStopLiveLabel.Text = Strings.L("Lõpetan");
        ShutterLabel.Text = Strings.L("Heli");
        Wrapped(ShutterBox, Strings.L("Katiku heli pildistamisel"));
        // The pills are cleared before being rebuilt, so calling this again does not add a second
        // set.
        AutoStopPills.Children.Clear();
        // Tags are "off", each preset as an invariant number, then "custom"; the auto-stop handler
        // reads these tags.
        AddAutoStopPill(Strings.L("Väljas"), "off");

        foreach (int n in AutoStop.Presets)
        {
            AddAutoStopPill(AutoStop.Label(n), n.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        AddAutoStopPill(Strings.L("Muu…"), "custom");
    }

    void AddAutoStopPill(string text, string tag)
    {
        // The shared GroupName makes the auto-stop pills exclusive; FindResource throws if the
        // Pill style cannot be found.
        RadioButton pill = new()
        {
            Content = text,
            Tag = tag,
            GroupName = "autostop",
            Style = (Style)FindResource("Pill")
        };

        // The automation id comes from the tag, so each pill can be found by the same name in any
        // UI language.
        AutomationProperties.SetAutomationId(pill, "AutoStop_" + tag);
        pill.Checked += OnAutoStopPill;
        AutoStopPills.Children.Add(pill);
    }

    void RestoreRecordTools()
    {
        // Setting IsChecked here raises the pill handlers; the flag makes them return without
        // saving.
        restoringRecordTools = true;

        if (settings.RecordCountdown == 3)
        {
            RecCount3.IsChecked = true;
        }
        else if (settings.RecordCountdown == 5)
        {
            RecCount5.IsChecked = true;
        }
        else
        {
            // Any stored value other than 3 or 5 selects the off pill.
            RecCount0.IsChecked = true;
        }

        ShutterBox.IsChecked = settings.ShutterSound;
        restoringRecordTools = false;
        // ShowAutoStop runs after the flag is cleared.
        ShowAutoStop();
    }

    void OnRecordCountdownPill(object sender, RoutedEventArgs e)
    {
        // Pill events for unchecking, or ones raised during a restore, are ignored.
        if (restoringRecordTools || sender is not RadioButton { IsChecked: true } pill)
        {
            return;
        }

        // The tag is parsed and then passed through Sanitize before it is stored, and the settings
        // window is refreshed to match.
        settings.RecordCountdown = RecordCountdown.Sanitize(int.Parse((string)pill.Tag!, System.Globalization.CultureInfo.InvariantCulture));
        SaveSettings();
        RefreshSettingsWindow();
    }
}
