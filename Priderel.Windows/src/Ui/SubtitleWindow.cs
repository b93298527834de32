using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Priderel.Core;
using Priderel.Windows.Localization;

namespace Priderel.Windows.Ui;

/// <summary>
/// Subtitles for one recording: the speech model is downloaded once, then the language and the
/// transcript option are chosen and the job started. The job runs in SubtitleCenter; when it ends
/// the window closes and the library shows the outcome in its note and its CC chip.
/// </summary>
public sealed class SubtitleWindow : Window
{
    readonly string path;
    readonly TextBlock modelLine = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
    readonly TextBlock status = new() { Margin = new Thickness(0, 8, 0, 0) };
    readonly ProgressBar bar = new() { Height = 6, Maximum = 1, Margin = new Thickness(0, 0, 0, 6) };
    readonly ComboBox language = new() { Margin = new Thickness(0, 2, 0, 8) };
    readonly CheckBox transcript = new() { Content = Strings.L("Salvesta ka ärakiri (.txt)") };
    readonly Button download = Action(Strings.L("Laadi kõnemudel alla"), "SubtitleDownload");
    readonly Button start = Action(Strings.L("Tee subtiitrid"), "SubtitleStart");
    readonly Button cancel = Action(Strings.L("Katkesta"), "SubtitleCancel");
    bool running;

    public SubtitleWindow(string path)
    {
        this.path = path;
        Title = Strings.L("Subtiitrid") + " – " + Path.GetFileName(path);
        Width = 440;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        SetResourceReference(BackgroundProperty, "PanelBg");
        AutomationProperties.SetAutomationId(this, "SubtitleWindow");

        language.Items.Add(new ComboBoxItem { Content = Strings.L("Automaatne"), Tag = SpeechLanguages.Auto });
        foreach (var (code, name) in SpeechLanguages.All)
            language.Items.Add(new ComboBoxItem { Content = name, Tag = code });
        language.SelectedItem = language.Items.Cast<ComboBoxItem>().First(i => (string)i.Tag == SubtitleCenter.PreferredLanguage);
        AutomationProperties.SetName(language, Strings.L("Kõne keel"));
        transcript.IsChecked = SubtitleCenter.WriteTranscript;

        download.Click += (_, _) => SubtitleCenter.StartDownload();
        start.Click += (_, _) => SubtitleCenter.Start(path, (string)((ComboBoxItem)language.SelectedItem).Tag, transcript.IsChecked == true);
        // One button stops whichever is running: the download or this file's job.
        cancel.Click += (_, _) =>
        {
            if (SubtitleCenter.Download != null) SubtitleCenter.CancelDownload();
            else SubtitleCenter.Cancel(path);
        };

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                modelLine, bar,
                new TextBlock { Text = Strings.L("Kõne keel") }, language, transcript, status,
                new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0), Children = { download, start, cancel } },
            },
        };
        SubtitleCenter.Changed += Refresh;
        // SubtitleCenter is static: the handler goes with the window, or the event would keep it alive.
        Closed += (_, _) => SubtitleCenter.Changed -= Refresh;
        Refresh();
    }

    static Button Action(string text, string id)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(0, 0, 8, 0) };
        AutomationProperties.SetAutomationId(b, id);
        return b;
    }

    void Refresh()
    {
        bool was = running;
        running = SubtitleCenter.Jobs.TryGetValue(path, out double progress);
        // The job ended: its message is already on its way to the library's note.
        if (was && !running)
        {
            Close();
            return;
        }

        double? downloading = SubtitleCenter.Download;
        bool ready = SubtitleCenter.ModelReady;
        modelLine.Text = ready ? ""
            : downloading is { } d ? Strings.Lf("Laadin kõnemudelit… %@ %%", (int)(d * 100))
            : SubtitleCenter.DownloadError ?? Strings.Lf("Subtiitrite tegemiseks on vaja kõnemudelit (%@). See laaditakse alla üks kord.", SubtitleCenter.ModelSizeText);
        modelLine.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
        status.Text = running ? Strings.Lf("Subtiitrid… %@ %%", (int)(progress * 100)) : "";
        bar.Value = running ? progress : downloading ?? 0;
        bar.Visibility = running || downloading != null ? Visibility.Visible : Visibility.Collapsed;
        download.Visibility = ready || downloading != null ? Visibility.Collapsed : Visibility.Visible;
        start.IsEnabled = ready && !running;
        language.IsEnabled = transcript.IsEnabled = !running;
        cancel.Visibility = running || downloading != null ? Visibility.Visible : Visibility.Collapsed;
    }
}
