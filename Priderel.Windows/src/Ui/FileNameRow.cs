/*
 * Builds a file-name field with a label, an overlaid placeholder and clear button, an info button
 * that opens an explanatory popup, and a line previewing the resulting file name. Apply loads a
 * title under the loading flag, so loading raises no TitleChanged. Typing or clearing raises
 * TitleChanged, while Enter, losing focus or clearing raises Committed. The preview comes from the
 * PreviewName callback plus Extension and is refreshed on every edit and each second while the row
 * is visible. Prefix is read whenever the popup text is built.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Priderel.Windows.Ui;

public sealed class FileNameRow : StackPanel
{
    readonly bool picture;
    readonly TextBox box;
    readonly TextBlock placeholder;
    readonly Button clear, info;
    readonly TextBlock label, preview;
    readonly System.Windows.Controls.Primitives.Popup popup;
    readonly StackPanel popupText;
    readonly System.Windows.Threading.DispatcherTimer tick;
    /// <summary>
    /// Set only while Apply writes box.Text, so the resulting TextChanged updates the visuals but
    /// is not reported as a user edit.
    /// </summary>
    bool loading;

    /// <param name="picture">The row names pictures rather than videos: its wording says so.</param>
    public FileNameRow(bool picture)
    {
        this.picture = picture;
        label = new TextBlock { Margin = new Thickness(0, 0, 0, 4) };
        // The right padding of 26 keeps typed text from running under the 22-wide clear button
        // that overlaps the box's right end; the placeholder uses the same right margin.
        box = new TextBox { Padding = new Thickness(4, 3, 26, 3) };
        // Hit testing is off so clicks on the placeholder reach the text box beneath it.
        placeholder = new TextBlock { IsHitTestVisible = false, Opacity = 0.5, Margin = new Thickness(7, 4, 26, 0) };
        clear = new Button { Content = "✕", Width = 22, HorizontalAlignment = HorizontalAlignment.Right, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0) };
        info = new Button { Content = "ⓘ", Width = 26, Margin = new Thickness(4, 0, 0, 0), Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0) };
        preview = new TextBlock { Opacity = 0.7, FontSize = 11, Margin = new Thickness(0, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        popupText = new StackPanel { Margin = new Thickness(12, 12, 12, 4), MaxWidth = 340 };
        // With StaysOpen false, the popup closes when the user clicks elsewhere.
        popup = new System.Windows.Controls.Primitives.Popup
        {
            PlacementTarget = info, StaysOpen = false,
            Child = new Border { Child = popupText, Background = System.Windows.SystemColors.WindowBrush, BorderBrush = System.Windows.SystemColors.ActiveBorderBrush, BorderThickness = new Thickness(1) },
        };
        // The preview holds a time to the second, so it is read again every second while it shows.
        tick = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1) };
        var line = new DockPanel();
        DockPanel.SetDock(info, Dock.Right);
        line.Children.Add(info);
        // The box, placeholder and clear button share one Grid cell and overlap; the info button
        // is docked to their right.
        line.Children.Add(new Grid { Children = { box, placeholder, clear } });
        Children.Add(label);
        Children.Add(line);
        Children.Add(preview);
        Children.Add(popup);
        box.TextChanged += On_Changed;
        box.LostKeyboardFocus += On_Blurred;
        box.KeyDown += On_KeyDown;
        clear.Click += On_Clear;
        info.Click += On_Info;
        tick.Tick += On_Tick;
        IsVisibleChanged += On_Visibility;
    }

    public string? Title => box.Text;
    public System.Func<string>? PreviewName { get; set; }
    public string Extension { get; set; } = "";
    public System.Func<string>? Prefix { get; set; }
    public event System.Action<string>? TitleChanged;
    public event System.Action? Committed;

    /// <summary>
    /// Visibility is set here as well because assigning text the box already holds raises no
    /// TextChanged, so On_Changed would not run.
    /// </summary>
    public void Apply(string title)
    {
        label.Text = Priderel.Windows.Localization.Strings.L("Faili nimi");
        placeholder.Text = picture ? Priderel.Windows.Localization.Strings.L("Mis nime pildile soovid?") : Priderel.Windows.Localization.Strings.L("Mis nime failile soovid?");
        AutomationProperties.SetName(box, Priderel.Windows.Localization.Strings.L("Faili nimi"));
        clear.ToolTip = Priderel.Windows.Localization.Strings.L("Tühjenda: kasutan seadete failinime algust");
        AutomationProperties.SetName(clear, Priderel.Windows.Localization.Strings.L("Tühjenda nimi"));
        info.ToolTip = Priderel.Windows.Localization.Strings.L("Kuidas failinimi tekib");
        AutomationProperties.SetName(info, Priderel.Windows.Localization.Strings.L("Kuidas failinimi tekib"));
        loading = true;
        box.Text = title;
        loading = false;
        placeholder.Visibility = title.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        clear.Visibility = title.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        Refresh();
    }

    public void Refresh()
    {
        // Example: PreviewName returning "Demo" and Extension "mp4" put "Demo.mp4" into the
        // localized pattern at %@.
        if (PreviewName is null) return;
        preview.Text = Priderel.Windows.Localization.Strings.Lf("Fail: %@", PreviewName() + "." + Extension);
    }

    /// <summary>
    /// The text is rebuilt on each click so the last paragraph follows the current Prefix. A prefix
    /// of only whitespace counts as empty and picks the first wording.
    /// </summary>
    void BuildInfo()
    {
        popupText.Children.Clear();
        void Add(string t, bool bold = false) => popupText.Children.Add(new TextBlock
        {
            Text = t,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        });
        Add(Priderel.Windows.Localization.Strings.L("Failinimi"), bold: true);
        if (picture)
        {
            Add(Priderel.Windows.Localization.Strings.Lf("Kirjuta väljale nimi, näiteks „Juhend“. %@ lisab sellele pildistamise kuupäeva ja kellaaja: „Juhend 2026-11-20 15.10.00.png“.", "Wholetake"));
            Add(Priderel.Windows.Localization.Strings.L("Nimi jääb meelde ka järgmistele piltidele, kuni kustutad selle ✕-ga. Video nimi on eraldi."));
        }
        else
        {
            Add(Priderel.Windows.Localization.Strings.Lf("Kirjuta väljale nimi, näiteks „Koolitus“. %@ lisab sellele salvestuse alguse kuupäeva ja kellaaja: „Koolitus 2026-11-20 15.10.00.mp4“.", "Wholetake"));
            Add(Priderel.Windows.Localization.Strings.L("Nimi jääb meelde ka järgmistele salvestustele, kuni kustutad selle ✕-ga. Nii saab näiteks koolituse mitu osa sama nime, aga eri kellaaja."));
        }
        var prefix = (Prefix?.Invoke() ?? "").Trim();
        Add(prefix.Length == 0
            ? Priderel.Windows.Localization.Strings.L("Kui jätad välja tühjaks, saab fail nimeks ainult kuupäeva ja kellaaja. Vaikimisi nime saad panna: Seaded → Failinime algus.")
            : Priderel.Windows.Localization.Strings.Lf("Kui jätad välja tühjaks, kasutatakse vaikimisi nime „%@“. Seda saad muuta: Seaded → Failinime algus.", prefix));
    }

    /// <summary>
    /// Runs for typing, Apply and the clear button alike, and only Apply is kept from raising
    /// TitleChanged. Clearing therefore raises TitleChanged with an empty string before Committed.
    /// </summary>
    void On_Changed(object _, TextChangedEventArgs __)
    {
        placeholder.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        clear.Visibility = box.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (!loading) TitleChanged?.Invoke(box.Text);
        Refresh();
    }
    void On_Blurred(object _, System.Windows.Input.KeyboardFocusChangedEventArgs __) => Committed?.Invoke();
    void On_KeyDown(object _, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            Committed?.Invoke();
            // Marking Enter handled keeps it from reaching key handlers further up the tree.
            e.Handled = true;
        }
    }
    void On_Clear(object _, System.Windows.RoutedEventArgs __)
    {
        box.Text = "";
        Committed?.Invoke();
    }
    void On_Info(object _, System.Windows.RoutedEventArgs __)
    {
        BuildInfo();
        popup.IsOpen = !popup.IsOpen;
    }
    void On_Tick(object _, System.EventArgs __) => Refresh();
    /// <summary>
    /// The timer runs only while the row is visible. On showing, the preview is refreshed at once
    /// rather than up to a second later.
    /// </summary>
    void On_Visibility(object _, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible) { Refresh(); tick.Start(); }
        else tick.Stop();
    }
}
