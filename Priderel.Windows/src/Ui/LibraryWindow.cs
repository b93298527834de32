using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Priderel.Windows.Localization;

namespace Priderel.Windows.Ui;

/// <summary>
/// The recordings window. It only lends a frame to the main window's library content: the rows,
/// buttons and notes stay the main window's, and Release hands them back when it closes.
/// </summary>
public sealed class LibraryWindow : Window
{
    readonly ScrollViewer scroller = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(14, 10, 14, 10) };

    public LibraryWindow(StackPanel content)
    {
        Title = Strings.L("Salvestused");
        Width = 560;
        Height = 640;
        MinWidth = 380;
        MinHeight = 300;
        SetResourceReference(BackgroundProperty, "PanelBg");
        AutomationProperties.SetAutomationId(this, "LibraryWindow");
        scroller.Content = content;
        Content = scroller;
    }

    /// <summary>Right of the panel when it fits on the work area, else left of it, else over its edge.</summary>
    public void PlaceBeside(Window panel)
    {
        var area = SystemParameters.WorkArea;
        var right = panel.Left + panel.ActualWidth + 8;
        Left = right + Width <= area.Right ? right
            : panel.Left - Width - 8 >= area.Left ? panel.Left - Width - 8
            : Math.Max(area.Left, area.Right - Width);
        Top = Math.Max(area.Top, Math.Min(panel.Top, area.Bottom - Height));
    }

    /// <summary>Takes the content out of this window so another parent can adopt it.</summary>
    public object Release()
    {
        var content = scroller.Content;
        scroller.Content = null;
        return content;
    }
}
