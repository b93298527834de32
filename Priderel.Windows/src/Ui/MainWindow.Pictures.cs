/*
 * Runs the picture part of the panel: reading free disk space, naming by time stamp, wiring the
 * countdown and series timers, setting localized texts, and moving the saved picture options into
 * the controls and back. RestorePictureSettings fills the controls with restoringPictureSettings
 * set, so OnDelayPill does not write those values back. It clears the flag and then calls
 * ShowPictureOptions once. OnDelayPill and CommitCustomDelay save the edited settings and then
 * call ShowPictureOptions again. ShowPictureOptions recomputes which rows are visible and the
 * series summary sentence.
 */
using System.Globalization;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using Priderel.Core;
using Priderel.Windows.Capture;
using Priderel.Windows.Licensing;
using Priderel.Windows.Localization;
using Priderel.Windows.Rescue;
using Wpf = System.Windows.Controls;

namespace Priderel.Windows.Ui;

public partial class MainWindow
{
    // Free space on the drive the folder is on, or null when it cannot be read.
    private static long? FreeBytes(string folder)
    {
        // GetFullPath resolves a relative folder and GetPathRoot reduces it to the drive root,
        // such as C:\Videos to C:\. Only the three listed exception types become null; any other
        // exception propagates.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace; }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Invariant culture keeps digits and separators the same under every language setting; time
    /// parts are separated by dots, not colons.
    /// </summary>
    private static string Stamp(DateTime d) => d.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture);

    // ---------- pictures: one at a time, or a timed series ----------
    private void InitPictures()
    {
        // Each countdown tick advances the countdown first, then redraws it.
        countdownTimer.Tick += (_, _) => { countdown.Tick(); ShowCountdown(); };
        seriesTimer.Tick += async (_, _) =>
        {
            // Taking a picture is awaited, so the ticker can fire again before it
            // finishes; seriesTicking keeps that second tick from starting another.
            if (seriesTicking)
            {
                // An overlapping tick only refreshes the status text and takes no picture.
                ShowSeriesStatus();
                return;
            }

            seriesTicking = true;
            // The finally block clears the flag even when TickAsync throws, so later ticks are not
            // blocked for good.
            try { await series.TickAsync(); }
            finally { seriesTicking = false; }
            ShowSeriesStatus();
        };
        series.Ended += OnSeriesEnded;
        // Plays the shutter once for every picture the series saves.
        series.PictureSaved += _ => PlayShutter();
        // Runs after the handlers are attached, so the controls show the stored values from the
        // start.
        RestorePictureSettings();
    }

    private void ApplyPictureTexts()
    {
        PictureHeader.Text = Strings.L("Pilt");
        TimerLabel.Text = Strings.L("Taimer");
        Delay0.Content = Strings.L("Väljas");
        DelayCustom.Content = Strings.L("Oma…");
        DelayCustom.ToolTip = Strings.L("Oma viivitus sekundites");
        CustomDelayBefore.Text = Strings.L("Pilt");
        CustomDelayAfter.Text = Strings.L("s pärast klõpsu");
        CustomDelayBox.ToolTip = Strings.L("Sekundeid klõpsust pildini");
        SeriesBox.Content = Strings.L("Sari") + "  ·  " + Strings.L("Pilt iga") + " N s  " + Strings.L("(Pro)");
        SeriesEveryLabel.Text = Strings.L("Pilt iga");
        SeriesSecondsLabel.Text = Strings.L("s");
        SeriesIntervalBox.ToolTip = Strings.L("Sekundeid piltide vahel");
        SeriesEndLabel.Text = Strings.L("Lõpp");
        // The item order must match SeriesStop, because SelectedIndex is cast to it: 0 stops by
        // hand, 1 by count, 2 by time.
        SeriesStopBox.ItemsSource = new[] { Strings.L("lõpetan ise"), Strings.L("piltide arvu järgi"), Strings.L("aja järgi") };
        SeriesStopBox.ToolTip = Strings.L("Millal sari lõpeb");
        Wrapped(KeepAwakeBox, Strings.L("Hoia arvuti ja ekraan sarja ajal ärkvel"));
        ShotButton.Content = Strings.L("Pildista");
        StartSeriesButton.Content = Strings.L("Alusta sarja");
        CountdownCancel.Content = Strings.L("Tühista");
        StopSeriesButton.Content = Strings.L("Lõpeta sari");
        SeriesOpenButton.Content = Strings.L("Ava kaust");
        PictureOpenFolder.Content = Strings.L("Ava kaust");
        SeriesTitle.Text = Strings.L("Pildisari");
        MarkupLabel.Text = Strings.L("Märkmed");
        Wrapped(MarkupBox, Strings.L("Lisa pärast pildistamist nooled, kastid, tekst"));
        MarkupBox.ToolTip = Strings.L("Pärast pildistamist avaneb aken: lisa nooled, kastid ja tekst. Valmis salvestab sama faili üle.");
        // Screen readers get the same explanation as the tooltip.
        AutomationProperties.SetHelpText(MarkupBox, Strings.L("Pärast pildistamist avaneb aken: lisa nooled, kastid ja tekst. Valmis salvestab sama faili üle."));
    }

    private void RestorePictureSettings()
    {
        // Setting the pills below raises OnDelayPill, and this flag keeps it from saving them
        // back.
        restoringPictureSettings = true;
        int delay = PictureDelay.Sanitize(settings.PictureDelay);
        // Only 0, 3, 5 and 10 have their own pill; any other value, such as 7, checks DelayCustom.
        Wpf.RadioButton pill = delay switch { 0 => Delay0, 3 => Delay3, 5 => Delay5, 10 => Delay10, _ => DelayCustom };
        pill.IsChecked = true;
        // A value that is not one of the pills is on: give it its own and show it.
        CustomDelayBox.Text = (PictureDelay.IsCustom(delay) && delay > 0 ? delay : settings.PictureCustomDelay).ToString(CultureInfo.InvariantCulture);
        SeriesIntervalBox.Text = settings.SeriesInterval.ToString(CultureInfo.InvariantCulture);
        SeriesStopBox.SelectedIndex = settings.SeriesStop;
        KeepAwakeBox.IsChecked = settings.SeriesKeepAwake;
        MarkupBox.IsChecked = settings.PictureMarkup;
        // The series stays unchecked when the Pro check refuses it, even if the setting is on.
        SeriesBox.IsChecked = settings.SeriesOn && ProAccess.Allows(ProFeature.PictureSeries);
        restoringPictureSettings = false;
        ShowPictureOptions();
    }

    // Show only the series settings that match the limit, and say what the series
    // will really do in one sentence.
    private void ShowPictureOptions()
    {
        bool other = DelayCustom.IsChecked == true;
        CustomDelayRow.Visibility = other ? Visibility.Visible : Visibility.Collapsed;
        int delay = settings.PictureDelay;
        // With delay 0 the picture is immediate; with any delay, window mode adds a note that a
        // menu needs full screen or area.
        DelayHint.Text = delay == 0 ? Strings.L("Pilt tehakse kohe")
            : WindowMode ? Strings.L("Jõuad avada menüü") + " · " + Strings.L("Menüü jaoks vali Kogu ekraan või Ala")
            : Strings.L("Jõuad avada menüü");
        bool series = SeriesBox.IsChecked == true;
        SeriesOptions.Visibility = series ? Visibility.Visible : Visibility.Collapsed;
        ShotButton.Visibility = series ? Visibility.Collapsed : Visibility.Visible;
        StartSeriesButton.Visibility = series ? Visibility.Visible : Visibility.Collapsed;
        // The markup window is offered after a single picture, not after every one
        // of a series, which would put a window over each of them in turn.
        PictureMarkupRow.Visibility = series ? Visibility.Collapsed : Visibility.Visible;

        // SelectedIndex is -1 when nothing is selected; Math.Max turns that into 0, which hides
        // the limit box.
        int stop = Math.Max(0, SeriesStopBox.SelectedIndex);
        SeriesLimitBox.Visibility = SeriesLimitUnit.Visibility = stop == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The by-time entry shows the stored minutes; any other entry shows the stored picture
        // count.
        SeriesLimitBox.Text = (stop == (int)SeriesStop.Minutes ? settings.SeriesMinutes : settings.SeriesCount).ToString(CultureInfo.InvariantCulture);
        // Index 2 is the by-time entry, the same one checked as SeriesStop.Minutes above.
        SeriesLimitUnit.Text = stop == (int)SeriesStop.Minutes ? "min" : Strings.L("pilti").Trim();
        SeriesSentence.Text = SeriesSentenceText();
    }

    /// <summary>
    /// The interval comes from the settings, not from the text in SeriesIntervalBox.
    /// </summary>
    private SeriesPlan CurrentPlan() => new(settings.SeriesInterval, (SeriesStop)Math.Max(0, SeriesStopBox.SelectedIndex),
        settings.SeriesCount, settings.SeriesMinutes);

    private string SeriesSentenceText()
    {
        SeriesPlan plan = CurrentPlan();
        int delay = settings.PictureDelay;
        // With delay 5 this reads first picture after 5 s, then every Duration(interval); the
        // object casts pass the values as format arguments.
        string first = delay > 0 ? Strings.Lf("Esimene pilt %@ s pärast, siis iga %@ järel.", (object)delay, (object)SeriesPlan.Duration(plan.Interval))
            : Strings.Lf("Esimene pilt kohe, siis iga %@ järel.", (object)SeriesPlan.Duration(plan.Interval));
        // Index 0, and any value that is neither Count nor Minutes, ends by hand.
        string end = plan.Stop switch
        {
            SeriesStop.Count => Strings.Lf("Lõpp pärast %@ salvestatud pilti.", (object)plan.Count),
            SeriesStop.Minutes => Strings.Lf("Lõpp %@ min pärast.", (object)plan.Minutes),
            _ => Strings.L("Lõpetad ise.")
        };
        return first + " " + end;
    }

    private void OnDelayPill(object sender, RoutedEventArgs e)
    {
        // The pill that is losing its check also raises the event; only the newly checked one
        // continues.
        if (sender is not Wpf.RadioButton r || r.IsChecked != true) return;
        if (!restoringPictureSettings)
        {
            // Tag "custom" takes the stored custom delay; any other tag is parsed as whole
            // seconds, so "5" gives 5, and a non-numeric tag would throw.
            settings.PictureDelay = r.Tag as string == "custom" ? settings.PictureCustomDelay : int.Parse((string)r.Tag!, CultureInfo.InvariantCulture);
            SaveSettings();
        }
        // Guards the case where the handler runs before the window's controls have been set up.
        if (IsInitialized && CustomDelayRow != null) ShowPictureOptions();
    }

    private void CommitCustomDelay()
    {
        // Text that does not parse leaves the settings as they are.
        if (PictureDelay.ParseCustom(CustomDelayBox.Text) is { } seconds)
        {
            settings.PictureCustomDelay = seconds;
            // The live delay changes only while the custom pill is chosen; otherwise just the
            // remembered custom value is updated.
            if (DelayCustom.IsChecked == true) settings.PictureDelay = seconds;
            SaveSettings();
        }
        // The box is always rewritten to the stored value, so rejected text is replaced by the
        // last accepted number.
        CustomDelayBox.Text = settings.PictureCustomDelay.ToString(CultureInfo.InvariantCulture);
        ShowPictureOptions();
    }
}
