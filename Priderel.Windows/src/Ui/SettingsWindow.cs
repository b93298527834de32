using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Priderel.Core;
using Priderel.Windows.Capture;
using Priderel.Windows.Input;
using Priderel.Windows.Localization;

namespace Priderel.Windows.Ui;

/// <summary>What the settings window changed, for the main window to save, log and show.</summary>
public enum SettingsChange { Video, Countdown, PrefixTyped, PrefixDone, Panel, TrayDuration, Tracks, CameraOff, Taskbar, ActivityLog, CameraLatency }

/// <summary>
/// The settings, one tab each for the panel, the video, the files, the shortcuts and the camera. Every change goes
/// through the main window, which saves it and refreshes this window.
/// </summary>
public sealed class SettingsWindow : Window
{
    readonly MainWindow host;
    readonly TabControl tabs = new();
    /// <summary>How each control shows its current value; Refresh runs them all.</summary>
    readonly List<Action> shows = [];
    readonly CameraLatencyRunner latency = new();
    /// <summary>Set while Refresh fills the controls, so that filling them is not read as a change.</summary>
    bool refreshing;
    /// <summary>The shortcut waiting for its new keys, and why the last keys pressed were refused.</summary>
    HotkeyKind? waiting;
    string? hotkeyProblem, deletedLogs;
    /// <summary>The camera picked on the camera tab; null until one is picked.</summary>
    string? cameraId;

    AppSettings Settings => host.Settings;

    public SettingsWindow(MainWindow owner, SettingsTab tab)
    {
        host = owner;
        Title = Strings.L("Seaded");
        Width = 560;
        Height = 620;
        ShowInTaskbar = false;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        foreach (var t in Enum.GetValues<SettingsTab>())
        {
            var page = new StackPanel { Margin = new Thickness(16) };
            string header = t switch
            {
                SettingsTab.Video => Video(page),
                SettingsTab.Files => Files(page),
                SettingsTab.Hotkeys => Hotkeys(page),
                SettingsTab.Camera => Camera(page),
                _ => General(page),
            };
            tabs.Items.Add(new TabItem { Header = header, Content = new ScrollViewer { Content = page } });
        }
        Content = tabs;
        Show(tab);
        latency.Changed += Refresh;
        // The id comes with the result, since another camera may have been picked while it ran.
        latency.Measured += (id, ms, method) =>
        {
            Settings.CameraLatency[id] = new(CameraLatency.ClampStored(ms), method);
            host.SettingsChangedInWindow(SettingsChange.CameraLatency);
        };
        PreviewKeyDown += OnKey;
        // A shortcut still waiting gets the saved keys back.
        Closed += (_, _) => { latency.Cancel(); if (waiting != null) host.ApplyHotkeys(); };
        host.RefreshBackupInfo();
        Refresh();
    }

    public SettingsTab Tab => (SettingsTab)Math.Max(0, tabs.SelectedIndex);

    public void Show(SettingsTab tab) => tabs.SelectedIndex = (int)tab;

    /// <summary>Shows the settings and the main window's state as they are now.</summary>
    public void Refresh()
    {
        refreshing = true;
        foreach (var show in shows) show();
        refreshing = false;
    }

    /// <summary>Puts this window to the right of the other one, or to its left where the screens end.</summary>
    public void PlaceBeside(Window other)
    {
        double right = other.Left + other.ActualWidth + 8;
        Left = right + Width <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
            ? right : Math.Max(SystemParameters.VirtualScreenLeft, other.Left - Width - 8);
        Top = other.Top;
    }

    /// <summary>A text of Core's in the chosen language. Its values are looked up too: a word passed as a value is
    /// translated, while names and numbers have no row and stay as they are.</summary>
    public static string Text(UiText text) => Strings.Lf(text.Key, text.Args.Select(Strings.L).ToArray<object>());

    string General(StackPanel p)
    {
        Choices(p, Strings.L("Keel"), UiLanguage.Choices, c => c.Name, c => c.Code == Strings.LanguageCode,
            c => { if (!host.SwitchLanguage(c.Code)) Refresh(); });
        Line(p, () => host.LanguageSwitchAllowed ? null : Strings.L("Keelt saab vahetada, kui midagi ei salvestata, pildisari ei käi ja ajakava pole seatud."));
        Choices(p, Strings.L("Välimus"), Enum.GetValues<PanelTheme>(),
            t => t switch { PanelTheme.Light => Strings.L("Hele"), PanelTheme.Dark => Strings.L("Tume"), _ => Strings.L("Nagu Windowsis") },
            t => PanelThemes.Parse(Settings.Theme) == t, host.ChooseTheme);
        Choices(p, Strings.L("Loendur enne algust"), RecordCountdown.Choices, s => s == 0 ? Strings.L("Väljas") : Strings.Lf("%@ s", s),
            s => RecordCountdown.Sanitize(Settings.RecordCountdown) == s,
            s => { Settings.RecordCountdown = s; host.SettingsChangedInWindow(SettingsChange.Countdown); });
        Head(p, Strings.L("Paneel"));
        Check(p, Strings.L("Näita paneeli salvestamise ajal"), () => Settings.ShowControlBar, v => Settings.ShowControlBar = v, SettingsChange.Panel);
        Check(p, Strings.L("Nupp tegumiribal"), () => Settings.ShowInTaskbar, v => Settings.ShowInTaskbar = v, SettingsChange.Taskbar);
        Check(p, Strings.L("Salvestuse kestus teavitusala ikooni vihjes"), () => Settings.DurationInTray, v => Settings.DurationInTray = v, SettingsChange.TrayDuration);
        Check(p, Strings.L("Käivita Windowsi sisselogimisel"), () => LoginStart.Enabled, v => LoginStart.Enabled = v, null);
        return Strings.L("Üldine");
    }

    string Video(StackPanel p)
    {
        VideoQuality Quality() => VideoQualities.Parse(Settings.Quality);
        Choices(p, Strings.L("Kvaliteet"), VideoQualities.All, q => Strings.L(VideoQualities.LabelKey(q)), q => q == Quality(),
            q => { Settings.Quality = VideoQualities.Key(q); host.SettingsChangedInWindow(SettingsChange.Video); }, host.SizeText);
        var preset = Press(p, Strings.L("Pikk salvestus: väikseim fail (15 kaadrit)"), host.ApplyLongRecordingPreset);
        shows.Add(() => preset.IsEnabled = !host.IsLongRecordingPreset);
        Choices(p, Strings.L("Eraldusvõime"), VideoResolutions.All, MainWindow.ResolutionLabel, r => r == VideoResolutions.Parse(Settings.Resolution),
            host.ChooseResolution, r => host.SizeText(Quality(), r));
        Choices(p, Strings.L("Kaadrisagedus"), FrameRate.Choices, f => f.ToString(CultureInfo.InvariantCulture), f => f == FrameRate.Sanitize(Settings.Fps),
            f => { Settings.Fps = f; host.SettingsChangedInWindow(SettingsChange.Video); });
        Line(p, () => Strings.Lf("Salvestatakse %@ kaadrit sekundis.", host.EffectiveFrameRate));
        Check(p, Strings.L("Näita kursorit"), () => Settings.ShowCursor, v => Settings.ShowCursor = v, SettingsChange.Video);
        Head(p, Strings.L("Koodek"));
        Line(p, MainWindow.HevcNote);
        // Ten minutes at every quality and resolution, on the chosen screen.
        Head(p, Strings.L("Kümne minuti faili suurus"));
        var table = new Grid();
        var (qs, rs) = (VideoQualities.All, VideoResolutions.All);
        for (int c = 0; c <= rs.Length; c++) table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (int r = 0; r <= qs.Length; r++)
        {
            table.RowDefinitions.Add(new RowDefinition());
            for (int c = r == 0 ? 1 : 0; c <= rs.Length; c++)
            {
                var (row, col, cell) = (r, c, new TextBlock { Margin = new Thickness(0, 2, 14, 2) });
                shows.Add(() => cell.Text = row == 0 ? MainWindow.ResolutionLabel(rs[col - 1])
                    : col == 0 ? Strings.L(VideoQualities.LabelKey(qs[row - 1]))
                    : SizeEstimate.Text(host.TableBytes(qs[row - 1], rs[col - 1]), Strings.LanguageCode));
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                table.Children.Add(cell);
            }
        }
        p.Children.Add(table);
        return Strings.L("Video");
    }

    string Files(StackPanel p)
    {
        Head(p, Strings.L("Salvestuste kaust"));
        Line(p, () => host.Folders.SaveRoot);
        Press(p, Strings.L("Vali kaust…"), () =>
        {
            var pick = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = host.Folders.SaveRoot };
            if (pick.ShowDialog(this) == true) { host.ChooseSaveFolder(pick.FolderName); Refresh(); }
        });
        // Each key press renames the samples; leaving the box saves.
        Head(p, Strings.L("Failinime algus"));
        var prefix = new TextBox { Margin = new Thickness(0, 2, 0, 2) };
        shows.Add(() => { if (!prefix.IsKeyboardFocused) prefix.Text = Settings.FilePrefix ?? ""; });
        prefix.TextChanged += (_, _) =>
        {
            if (refreshing) return;
            Settings.FilePrefix = prefix.Text;
            host.SettingsChangedInWindow(SettingsChange.PrefixTyped);
        };
        prefix.LostKeyboardFocus += (_, _) => host.SettingsChangedInWindow(SettingsChange.PrefixDone);
        p.Children.Add(prefix);
        Head(p, Strings.L("Salvestamine"));
        Check(p, Strings.L("Tee lisaks koopia, kus iga heli on oma rajal (Pro)"), () => Settings.KeepSeparateTracks, v => Settings.KeepSeparateTracks = v, SettingsChange.Tracks);
        Check(p, Strings.L("Pane kirja klõpsud ja klahvid, et suumikohti leida (tegevuste logi)"), () => Settings.ActivityLog, v => Settings.ActivityLog = v, SettingsChange.ActivityLog);
        Press(p, Strings.L("Kustuta kõik tegevuste logid"), () =>
        {
            deletedLogs = Strings.Lf("Kustutatud tegevuste logisid: %@", host.DeleteAllActivityLogs());
            Refresh();
        });
        Line(p, () => deletedLogs);
        Head(p, Strings.L("Varukoopia"));
        Line(p, () => host.LastBackup is { } b
            ? Strings.Lf("Viimane varukoopia: %1$@, %2$@ salvestuse märkmed.", b.Date.ToString("g", CultureInfo.CurrentCulture), b.Manifests)
            : Strings.L("Varukoopiat veel pole."));
        Line(p, () => host.BackupMessage);
        Press(p, Strings.L("Tee varukoopia kohe"), () => _ = host.BackupNowAsync());
        var restore = Press(p, Strings.L("Taasta viimasest varukoopiast"), () => { if (host.LastBackup is { } b) host.RestoreBackup(b.Path); });
        shows.Add(() => restore.IsEnabled = host.LastBackup != null);
        return Strings.L("Failid");
    }

    string Hotkeys(StackPanel p)
    {
        Line(p, () => Strings.L(HotkeyTexts.Intro));
        foreach (var (kind, name) in new[] { (HotkeyKind.Record, HotkeyTexts.Record), (HotkeyKind.Pause, HotkeyTexts.Pause), (HotkeyKind.Draw, HotkeyTexts.Draw) })
        {
            Head(p, Strings.L(name));
            // The registered keys are let go while new ones are pressed, so that they can be picked again.
            var key = Press(p, "", () => { waiting = kind; hotkeyProblem = null; host.SuspendHotkeys(); Refresh(); });
            shows.Add(() => key.Content = waiting == kind ? Strings.L(HotkeyTexts.Waiting) : MainWindow.HotkeyLabel(host.HotkeyFor(kind)));
        }
        Line(p, () => hotkeyProblem);
        Line(p, () => string.Join("\n", host.HotkeyErrors.Select(Text)));
        Press(p, Strings.L(HotkeyTexts.Restore), () => { waiting = null; hotkeyProblem = null; host.RestoreDefaultHotkeys(); });
        return Strings.L(HotkeyTexts.Tab);
    }

    /// <summary>While a shortcut waits, the keys pressed become it: Esc puts the saved keys back, Backspace removes
    /// the shortcut, and keys that Conflict refuses keep it waiting with the reason shown.</summary>
    void OnKey(object sender, KeyEventArgs e)
    {
        if (waiting is not { } kind) return;
        e.Handled = true;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        uint vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        if (HotkeyCombo.IsModifierKey(vk)) return;
        // WPF's modifier bits are Win32's MOD_ bits.
        HotkeyCombo? combo = key == Key.Back ? null : new HotkeyCombo(vk, (HotkeyMods)(uint)Keyboard.Modifiers);
        if (key != Key.Escape && combo is { } h && HotkeyCombo.Conflict(h, host.OtherHotkeys(kind)) is { } why)
        {
            hotkeyProblem = Text(why);
            Refresh();
            return;
        }
        waiting = null;
        hotkeyProblem = null;
        if (key == Key.Escape) host.ApplyHotkeys(); else host.SetHotkey(kind, combo);
    }

    /// <summary>The camera picked here, else the one chosen on the panel, else the first.</summary>
    CameraDevice? Picked => host.CameraList.FirstOrDefault(c => c.Id == cameraId)
        ?? host.CameraList.FirstOrDefault(c => c.Id == Settings.CameraId) ?? host.CameraList.FirstOrDefault();

    string Camera(StackPanel p)
    {
        Check(p, Strings.L("Lülita kaamera salvestuse lõpus välja"), () => Settings.CameraOffAtStop, v => Settings.CameraOffAtStop = v, SettingsChange.CameraOff);
        Head(p, Strings.L("Kaamera viivitus"));
        Line(p, () => Strings.L("Kaamera pilt jõuab arvutisse helist hiljem. Mikrofon nihutatakse salvestuses mõõdetud viivituse võrra hilisemaks."));
        var list = new ComboBox { DisplayMemberPath = nameof(CameraDevice.Name), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 260 };
        shows.Add(() => { list.ItemsSource = host.CameraList; list.SelectedItem = Picked; });
        list.SelectionChanged += (_, _) => { if (!refreshing && list.SelectedItem is CameraDevice c) { cameraId = c.Id; Refresh(); } };
        p.Children.Add(list);
        Line(p, () => Picked is not { } c ? Strings.L("Kaamerat ei ole valitud")
            : Settings.CameraLatency.TryGetValue(c.Id, out var d)
                ? Strings.Lf("Viivitus: %1$@ ms (%2$@)", Math.Round(d.Ms), d.Method switch
                {
                    "flash" => Strings.L("mõõdetud ekraani vilkumisega"),
                    "clap" => Strings.L("mõõdetud plaksutades"),
                    _ => Strings.L("seatud käsitsi"),
                })
                : Strings.L("Viivitust pole veel mõõdetud."));
        var row = new WrapPanel();
        Press(row, Strings.L("Mõõda ekraani vilkumisega"), () => { if (Picked is { } c) _ = latency.RunFlashAsync(c.Id, host.RunningCamera); });
        Press(row, Strings.L("Mõõda plaksutades"), () => { if (Picked is { } c) _ = latency.RunClapAsync(c.Id, host.RunningCamera, host.MeasureMicId); });
        // By hand, a step at a time.
        foreach (var step in new[] { -1, 1 })
            Press(row, step < 0 ? "−" : "+", () =>
            {
                if (Picked is not { } c) return;
                Settings.CameraLatency[c.Id] = new(CameraLatency.StepManual(Settings.CameraLatency.GetValueOrDefault(c.Id)?.Ms, step), "manual");
                host.SettingsChangedInWindow(SettingsChange.CameraLatency);
            });
        p.Children.Add(row);
        Line(p, () => latency.Text);
        return Strings.L("Kaamera");
    }

    static void Head(Panel p, string text) =>
        p.Children.Add(new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 4) });

    /// <summary>A line whose text is read again on every refresh; it hides while the text is empty.</summary>
    void Line(Panel p, Func<string?> text)
    {
        var line = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        shows.Add(() => { line.Text = text() ?? ""; line.Visibility = line.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible; });
        p.Children.Add(line);
    }

    static Button Press(Panel p, string text, Action click)
    {
        var b = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 4, 8, 4) };
        b.Click += (_, _) => click();
        p.Children.Add(b);
        return b;
    }

    /// <summary>A box for one setting that is on or off; a click stores it and tells the main window what changed.</summary>
    void Check(Panel p, string text, Func<bool> get, Action<bool> set, SettingsChange? change)
    {
        var box = new CheckBox { Content = text, Margin = new Thickness(0, 4, 0, 4) };
        shows.Add(() => box.IsChecked = get());
        box.Click += (_, _) => { set(box.IsChecked == true); if (change is { } c) host.SettingsChangedInWindow(c); };
        p.Children.Add(box);
    }

    /// <summary>A row of choices with the current one on; a click chooses another.</summary>
    void Choices<T>(Panel p, string head, IEnumerable<T> values, Func<T, string> text, Func<T, bool> on, Action<T> choose, Func<T, string>? tip = null)
    {
        Head(p, head);
        var row = new WrapPanel();
        foreach (var v in values)
        {
            var b = new RadioButton { Content = text(v), Margin = new Thickness(0, 2, 14, 2) };
            shows.Add(() => { b.IsChecked = on(v); b.ToolTip = tip?.Invoke(v); });
            b.Click += (_, _) => choose(v);
            row.Children.Add(b);
        }
        p.Children.Add(row);
    }
}
