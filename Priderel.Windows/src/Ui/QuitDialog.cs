using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Priderel.Windows.Ui;

/// <summary>A question with its own answer buttons, modal over its owner.</summary>
public static class QuitDialog
{
    /// <summary>True for the first answer; the second, Esc or closing the window give false.</summary>
    public static bool Ask(Window owner, string title, string text, string yes, string no) => Choose(owner, title, text, yes, no) == 0;

    /// <summary>The index of the answer pressed, or -1 when the window went away without one. Enter takes
    /// the first answer.</summary>
    internal static int Choose(Window owner, string title, string text, params string[] answers)
    {
        var chosen = -1;
        var w = new Window
        {
            Title = title, Owner = owner, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            WindowStartupLocation = owner.IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        for (var i = 0; i < answers.Length; i++)
        {
            var k = i;
            var b = new Button { Content = answers[i], MinWidth = 90, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0), IsDefault = i == 0 };
            b.Click += (_, _) => { chosen = k; w.Close(); };
            buttons.Children.Add(b);
        }
        w.Content = new StackPanel
        {
            Margin = new Thickness(20), MaxWidth = 440,
            Children = { new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, buttons },
        };
        w.KeyDown += (_, e) => { if (e.Key == Key.Escape) w.Close(); };
        w.ShowDialog();
        return chosen;
    }
}
