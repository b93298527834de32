/*
 * Builds the multi-file recording panel: a text line for file 1, one card per extra non-camera
 * source, a camera line, routing notices and a size estimate. RefreshTakes is the entry point. It
 * reads the sources, asks MultiTake for audio routes, notices and file numbers, then builds each
 * card with BuildCard. Card controls write changes back through ReplaceCard, or remove the card
 * from extraCards and call RefreshTakes again. The buildingCards flag blocks a second rebuild
 * while one is running.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using Priderel.Core;
using Priderel.Windows.Capture;
using Priderel.Windows.Localization;
using Priderel.Windows.Licensing;
using Priderel.Windows.Native;

namespace Priderel.Windows.Ui;

public partial class MainWindow
{
    /// <summary>
    /// Opens the area picker for the card with this id and, once a rectangle is confirmed, turns
    /// the card into an Area source on the monitor used. An unknown id, or having no monitors at
    /// all, makes this a no-op.
    /// </summary>
    private void PickCardArea(Guid id)
    {
        var card = extraCards.FirstOrDefault(c => c.Id == id);
        if (card is null)
        {
            return;
        }
        // An Area card reuses the monitor whose handle matches its stored handle; any other kind,
        // or an unmatched handle, falls back to the selected monitor and then the first one.
        MonitorInfo? monitor = card.Kind == TakeKind.Area
            ? monitors.FirstOrDefault(x => x.Handle.ToInt64() == card.Handle)
            : null;
        monitor ??= SelectedMonitor ?? monitors.FirstOrDefault();
        if (monitor is null)
        {
            return;
        }
        // The card's existing area, if any, is passed to the picker as a Win32 rectangle; cards
        // without an area pass null.
        var dialog = new AreaPicker(monitor, card.Area is { } a ? new Win32.RECT
        {
            Left = a.Left,
            Top = a.Top,
            Right = a.Right,
            Bottom = a.Bottom
        } : null);
        dialog.ShowDialog();
        if (dialog.Result is { } r)
        {
            // App and AppKey are cleared because an area has no owning window application, and
            // Handle now holds the monitor handle as a long.
            ReplaceCard(id, c => c with
            {
                Kind = TakeKind.Area,
                Handle = monitor.Handle.ToInt64(),
                Area = new TakeRect(r.Left, r.Top, r.Right, r.Bottom),
                App = "",
                AppKey = null
            });
        }
    }

    /// <summary>
    /// Window and any unlisted kind show the source's app name, or the generic window label when
    /// App is empty.
    /// </summary>
    private string KindLabel(TakeSource s) => s.Kind switch
    {
        TakeKind.Screen => Strings.L("Ekraan"),
        TakeKind.Area => Strings.L("Ala"),
        TakeKind.Camera => Strings.L("kaamera"),
        TakeKind.Pick => Strings.L("Vali, mida salvestada"),
        _ => s.App.Length > 0 ? s.App : Strings.L("Aken")
    };

    /// <summary>
    /// Cases are tried in order. For windows, a cached title in cardWindowTitles wins, then the
    /// WindowBox selection when its handle matches. For screens, an unmatched handle falls back to
    /// the selected monitor. Anything unmatched yields an empty string.
    /// </summary>
    private string CardDetail(TakeSource s) => s.Kind switch
    {
        TakeKind.Area when s.Area is { } a => $"{a.Width} × {a.Height}",
        TakeKind.Window when cardWindowTitles.TryGetValue(s.Id, out var title) => title,
        TakeKind.Window when WindowBox.SelectedItem is WindowList.Entry w
                             && w.Handle.ToInt64() == s.Handle => WindowName(w),
        TakeKind.Screen =>
            (monitors.FirstOrDefault(x => x.Handle.ToInt64() == s.Handle) ?? SelectedMonitor)
                is { } m ? Strings.Lf("Ekraan %@", m.Number) + $" · {m.Width} × {m.Height}" : "",
        _ => ""
    };

    private string AppName(string key) => MultiTake.AppLabel(key);

    /// <summary>
    /// Builds the card's sound summary from MultiTake's classification, turning app keys into
    /// labels. For example, Selected with two apps lists both labels comma-separated, and an
    /// enabled mic appends the microphone word.
    /// </summary>
    private string SoundText(TakeSource s, TakeRoute r)
    {
        var line = MultiTake.SoundLine(s, r) switch
        {
            TakeSoundLine.Off => Strings.L("Arvuti heli: väljas"),
            TakeSoundLine.Selected =>
                Strings.Lf("Arvuti heli: %@", string.Join(", ", r.Apps.Select(AppName))),
            TakeSoundLine.AllExcept =>
                Strings.Lf("Arvuti heli: kõik, v.a %@",
                    string.Join(", ", r.ExcludedApps.Select(AppName))),
            TakeSoundLine.Window => Strings.L("Arvuti heli: valitud akna rakendus"),
            _ => Strings.L("Arvuti heli: kõik rakendused")
        };
        return line + (r.Mic ? " + " + Strings.L("mikrofon") : "");
    }

    /// <summary>
    /// Unknown notice kinds map to an empty string, which RefreshTakes filters out before display.
    /// </summary>
    private string NoticeText(TakeNotice n) => n.Kind switch
    {
        TakeNoticeKind.SystemDuplicated =>
            Strings.Lf("Mõlemad on %1$@ — heli läheb faili %2$@ (Windows ei saa sama äpi kahe akna heli eraldada). Fail %3$@ jääb ilma arvuti helita.",
                n.App, n.Other, n.File),
        TakeNoticeKind.AppAlreadyRecorded =>
            Strings.Lf("Rakenduse %1$@ heli on juba failis %2$@, seega failis %3$@ seda ei ole.",
                AppName(n.App), n.Other, n.File),
        TakeNoticeKind.AppMissing =>
            Strings.Lf("Faili %@ akna äppi ei tuvastatud: arvuti heli sinna ei lähe. Vali heli kaardilt.", n.File),
        TakeNoticeKind.EverythingOnFileOne =>
            Strings.Lf("Ülejäänud äppide heli läheb faili %1$@, failis %2$@ arvuti heli ei ole. Vali heli kaardilt.",
                n.Other, n.File),
        TakeNoticeKind.AppOverlap =>
            Strings.Lf("Faili %1$@ läheb kogu rakenduse %2$@ heli: ühe vahelehe heli ei saa eraldi salvestada. Ava teine koolitus teises brauseris või äpis.",
                n.File, n.App),
        _ => ""
    };

    /// <summary>
    /// Rebuilds the whole panel from current state; callers use it after any card or route change.
    /// </summary>
    private void RefreshTakes()
    {
        // Returns when a rebuild is already in progress or the host panel isn't available yet.
        if (buildingCards || TakeCardsHost is not { } host)
        {
            return;
        }
        buildingCards = true;
        try
        {
            // Adding a card needs the MultiSource Pro feature plus CanAddCard and CanRecordNow,
            // while visibility only needs a screen mode with either a free slot or active takes.
            bool pro = ProAccess.Allows(ProFeature.MultiSource);
            AddTakeButton.IsEnabled = pro && CanAddCard && CanRecordNow;
            AddTakeButton.Visibility = (CanAddCard || TakeActive) && RecordModes.IsScreen(Mode)
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Cards are recreated from scratch on every refresh, so no control state survives
            // between refreshes except what is stored in the sources.
            host.Children.Clear();
            // With no active takes, every summary line is hidden, but UpdateRecordEnabled still
            // runs, as it does at the end of the active path.
            if (!TakeActive)
            {
                TakeFileOneLine.Visibility = TakeCameraLine.Visibility =
                    TakeSummary.Visibility = TakeNotices.Visibility = Visibility.Collapsed;
                UpdateRecordEnabled();
                return;
            }

            var sources = TakeSources();
            var (routes, notices) = MultiTake.Routes(sources, AppName);
            var fileNumbers = MultiTake.FileNumbers(sources);
            // File 1 is sources[0] and is shown only as a text line, not a card; its audio is set
            // by the main window's sound options.
            var first = sources[0];
            string firstDetail = CardDetail(first);
            TakeFileOneLine.Text = "1 · " + KindLabel(first)
                + (firstDetail is { Length: > 0 } ? " — " + firstDetail : "")
                + "\n" + SoundText(first, routes[0])
                + "\n" + Strings.L("Faili 1 heli valid ülal: „Arvuti heli“ ja „Ainult valitud akna rakenduse heli“.");
            TakeFileOneLine.Visibility = Visibility.Visible;
            AutomationProperties.SetAutomationId(TakeFileOneLine, "TakeFileOneLine");

            // Starts at index 1 and skips camera sources. The card number comes from fileNumbers,
            // falling back to i + 1 when null, so index 2 with no number becomes card 3.
            for (int i = 1; i < sources.Count; i++)
            {
                if (!sources[i].IsCamera)
                {
                    host.Children.Add(BuildCard(sources[i], fileNumbers[i] ?? i + 1, routes[i]));
                }
            }

            // Only the first camera source is described.
            int cameraIndex = sources.FindIndex(s => s.IsCamera);
            TakeCameraLine.Visibility = cameraIndex >= 0 ? Visibility.Visible : Visibility.Collapsed;
            if (cameraIndex >= 0)
            {
                // A null Mic counts as off.
                bool mic = sources[cameraIndex].Mic.GetValueOrDefault();
                TakeCameraLine.Text = Strings.L("Kaamera") + " — "
                    + Strings.L(CameraFileMic.CardSoundKey(mic))
                    + (mic ? " · " + Strings.L("mikrofon") : "");
            }

            var noticeLines = notices.Select(NoticeText).Where(t => t.Length > 0).ToList();
            TakeNotices.Text = string.Join("\n", noticeLines);
            TakeNotices.Visibility = noticeLines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // The file count includes the camera source; the size is an upper estimate per ten
            // minutes.
            TakeSummary.Text = Strings.Lf("Kokku %@ faili · kuni %@ / 10 min",
                sources.Count, SizeText(TakeBytesPer10Min(sources, routes)));
            TakeSummary.Visibility = Visibility.Visible;
            UpdateRecordEnabled();
        }
        finally
        {
            // Reset in finally so an exception during building cannot leave refreshes blocked for
            // good.
            buildingCards = false;
        }
    }

    /// <summary>
    /// Sums estimated bytes for ten minutes; routes must be index-aligned with src. A camera with a
    /// known format uses 0.1 bit per pixel per frame, fps clamped to 5–60, minimum 1 Mbit/s. For
    /// example, 1280×720 at 30 fps gives 2,764,800 bit/s, which is 207,360,000 bytes over 600
    /// seconds. Other sources use StoredBitrate. Any routed system audio or mic adds
    /// MixedAudioBitrate.
    /// </summary>
    private long TakeBytesPer10Min(IReadOnlyList<TakeSource> src, IReadOnlyList<TakeRoute> routes)
    {
        long total = 0;
        for (int i = 0; i < src.Count; i++)
        {
            double bitrate = src[i].IsCamera && camera is { } cam
                ? Math.Max(1e6, (double)cam.Width * cam.Height * Math.Clamp(cam.Fps, 5, 60) * 0.1)
                : StoredBitrate(CardSize(src[i], i == 0));
            if (routes[i].SystemAudio || routes[i].Mic)
            {
                bitrate += SizeEstimate.MixedAudioBitrate;
            }
            total += (long)(bitrate * 600 / 8);
        }
        return total;
    }

    /// <summary>
    /// Maps the captured size to the output size for EffectiveResolution, then asks for the bitrate
    /// of ChosenQuality at that size and EffectiveFps.
    /// </summary>
    private int StoredBitrate((int Width, int Height) captured)
    {
        var (width, height) = VideoResolutions.OutputSize(captured.Width, captured.Height, EffectiveResolution);
        return VideoQualities.VideoBitrate(ChosenQuality, width, height, EffectiveFps);
    }

    /// <summary>
    /// File 1 follows the main recording's ExpectedOutputSize. Others use a positive area, the live
    /// window size, or the matching monitor. If none applies, the first monitor's size is used, or
    /// 1920×1080 when there are no monitors.
    /// </summary>
    private (int Width, int Height) CardSize(TakeSource s, bool fileOne)
    {
        if (fileOne)
        {
            return ExpectedOutputSize();
        }
        switch (s.Kind)
        {
            case TakeKind.Area when s.Area is { Width: > 0, Height: > 0 } a:
                return (a.Width, a.Height);
            case TakeKind.Window when WindowsShell.WindowSize(new IntPtr(s.Handle)) is { } size:
                return size;
            case TakeKind.Screen when monitors.FirstOrDefault(m => m.Handle == new IntPtr(s.Handle)) is { } screen:
                return (screen.Width, screen.Height);
        }
        return monitors.FirstOrDefault() is { } fallback ? (fallback.Width, fallback.Height) : (1920, 1080);
    }

    private static string SizeText(long bytes) => SizeEstimate.Text(bytes, Strings.LanguageCode);

    /// <summary>
    /// n is the displayed file number and is embedded in every automation id, so FindById and
    /// OpenPictureList can locate this card's controls. Pick cards get choice tiles and no sound or
    /// mic controls; the picture row is always added.
    /// </summary>
    private FrameworkElement BuildCard(TakeSource s, int n, TakeRoute route)
    {
        var body = new StackPanel();
        var card = new Border
        {
            Child = body,
            CornerRadius = new System.Windows.CornerRadius(9),
            Padding = new System.Windows.Thickness(10, 7, 10, 7),
            Margin = new System.Windows.Thickness(0, 0, 0, 6),
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(34, 128, 128, 128))
        };
        AutomationProperties.SetAutomationId(card, $"TakeCard{n}");

        string detail = CardDetail(s);
        var title = new TextBlock
        {
            Text = $"{n} · {KindLabel(s)}" + (detail is { Length: > 0 } ? " — " + detail : ""),
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        AutomationProperties.SetAutomationId(title, $"TakeTitle{n}");
        body.Children.Add(title);

        if (s.Kind == TakeKind.Pick)
        {
            body.Children.Add(new TextBlock
            {
                Text = Strings.L("Vali kõigepealt pilt: ala, aken või kogu ekraan"),
                FontSize = 12,
                Foreground = (Brush)FindResource("Muted"),
                TextWrapping = TextWrapping.Wrap
            });
            var tiles = new WrapPanel { Margin = new System.Windows.Thickness(0, 4, 0, 2) };
            tiles.Children.Add(Tile(Strings.L("Ala"), $"TakePickArea{n}", () => PickCardArea(s.Id)));
            tiles.Children.Add(Tile(Strings.L("Aken"), $"TakePickWindow{n}", () => OpenPictureList(n)));
            tiles.Children.Add(Tile(Strings.L("Kogu ekraan"), $"TakePickScreen{n}", () =>
            {
                // With a single monitor, the whole-screen tile picks it directly; otherwise it
                // opens the picture list so a display can be chosen.
                if (monitors.Count == 1)
                {
                    ChooseCardDisplay(s.Id, monitors[0]);
                    return;
                }
                OpenPictureList(n);
            }));
            body.Children.Add(tiles);
        }

        body.Children.Add(Row(Strings.L("Pilt…"), PictureBox(s, n)));

        if (s.Kind != TakeKind.Pick)
        {
            body.Children.Add(Row(Strings.L("Heli…"), SoundBox(s, n)));
            var soundLine = new TextBlock
            {
                Text = SoundText(s, route),
                FontSize = 12,
                Foreground = (Brush)FindResource("Muted"),
                TextWrapping = TextWrapping.Wrap
            };
            AutomationProperties.SetAutomationId(soundLine, $"TakeSoundLine{n}");
            body.Children.Add(soundLine);

            // Screen and Area sources have no owning app, so automatic sound gets a hint to choose
            // apps explicitly.
            if ((s.Kind is TakeKind.Screen or TakeKind.Area) && s.Sound.Mode == TakeAudioMode.Automatic)
            {
                body.Children.Add(new TextBlock
                {
                    Text = Strings.Lf("Alal ja ekraanil pole oma äppi. Vali „Heli…“ alt, milliste äppide heli läheb faili %@ (nt Chrome): selles failis on ainult nende äppide heli.", n),
                    FontSize = 12,
                    Foreground = (Brush)FindResource("Muted"),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            var mic = new CheckBox
            {
                Content = Strings.L("Ka mikrofon siia"),
                IsChecked = s.Mic.GetValueOrDefault(),
                Margin = new System.Windows.Thickness(0, 4, 0, 0)
            };
            AutomationProperties.SetAutomationId(mic, $"TakeMic{n}");
            // Each toggle replaces the card record with a copy whose Mic flag changed.
            mic.Checked += (_, _) => ReplaceCard(s.Id, c => c with { Mic = true });
            mic.Unchecked += (_, _) => ReplaceCard(s.Id, c => c with { Mic = false });
            body.Children.Add(mic);
        }

        var remove = new Button
        {
            Content = Strings.L("Eemalda"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new System.Windows.Thickness(8, 1, 8, 1),
            Margin = new System.Windows.Thickness(0, 4, 0, 0)
        };
        AutomationProperties.SetAutomationId(remove, $"TakeRemove{n}");
        // Also drops the cached window title for this id, so a later card with the same id never
        // shows a stale title.
        remove.Click += (_, _) =>
        {
            extraCards.RemoveAll(c => c.Id == s.Id);
            cardWindowTitles.Remove(s.Id);
            RefreshTakes();
        };
        body.Children.Add(remove);
        return card;
    }

    /// <summary>
    /// Builds a fixed-height choice button with an automation id that runs the given action on
    /// click.
    /// </summary>
    private static Button Tile(string text, string id, Action click)
    {
        var b = new Button
        {
            Content = text, MinWidth = 90, Height = 30,
            Margin = new System.Windows.Thickness(0, 0, 6, 0),
            Padding = new System.Windows.Thickness(10, 0, 10, 0)
        };
        AutomationProperties.SetAutomationId(b, id);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Lays out a 60-pixel label column beside a control that fills the rest; the control's column
    /// is set before it is added.
    /// </summary>
    private static Grid Row(string label, FrameworkElement control)
    {
        var grid = new Grid { Margin = new System.Windows.Thickness(0, 4, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 };
        grid.Children.Add(text);
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    /// <summary>
    /// Looks in every card border for a ComboBox with the automation id TakePicture{n}, then
    /// focuses it and opens its drop-down. A non-ComboBox match is ignored.
    /// </summary>
    private void OpenPictureList(int n)
    {
        foreach (var border in TakeCardsHost.Children.OfType<Border>())
        {
            if (FindById(border, $"TakePicture{n}") is System.Windows.Controls.ComboBox box)
            {
                box.Focus();
                box.IsDropDownOpen = true;
            }
        }
    }

    /// <summary>
    /// Depth-first search of the logical tree that checks the root before its children and returns
    /// the first match, or null. Only logical children are visited, so template-generated parts are
    /// not found.
    /// </summary>
    private static DependencyObject? FindById(DependencyObject root, string id)
    {
        if (AutomationProperties.GetAutomationId(root) == id)
        {
            return root;
        }
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (FindById(child, id) is { } found)
            {
                return found;
            }
        }
        return null;
    }
}
