using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Priderel.Core;

namespace Priderel.Windows.Ui;

/// <summary>The panel's colours by theme, as the application's brushes PanelBg, Hairline, Muted and Accent.</summary>
public static class PanelLook
{
    public static PanelTheme Choice { get; private set; }

    /// <summary>Whether the dark set shows; the system theme follows Windows' choice for apps.</summary>
    public static bool Dark { get; private set; }

    public static void Apply(PanelTheme theme)
    {
        Choice = theme;
        Dark = theme == PanelTheme.Dark || theme == PanelTheme.System
            && Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme", 1) is 0;
        var p = PanelPalette.Of(Dark);
        foreach (var (key, argb) in new[] { ("PanelBg", p.Bg), ("Hairline", p.Line), ("Muted", p.Why), ("Accent", p.Warn) })
        {
            var brush = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
            brush.Freeze();
            Application.Current.Resources[key] = brush;
        }
    }
}
