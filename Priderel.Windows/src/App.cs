using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Priderel.Core;
using Priderel.Windows.SelfTest;

namespace Priderel.Windows;

/// <summary>The program's start.</summary>
public static class App
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (Recording.TakeHelper.Is(args)) return Recording.TakeHelper.Run();
        if (ForeignProbe.Is(args)) return ForeignProbe.Run(args);
        if (ShutterProbe.Is(args)) return ShutterProbe.Run(args);
        if (TailProbe.Is(args)) return TailProbe.Run(args);
        if (BlurProbe.Is(args)) return BlurProbe.Run(args);
        if (P0Probe.Is(args)) return P0Probe.Run(args);
        if (P0Probe.IsTone(args)) return P0Probe.Tone(args);
        if (SelfTestCli.IsSelfTest(args)) return SelfTestHost.Run(args);
        // Otherwise the panel, with its tray icon. The one style the windows look up by name is "Pill", a radio
        // button drawn as a toggle button.
        var app = new Application();
        app.Resources["Pill"] = new Style(typeof(ToggleButton), (Style)app.FindResource(typeof(ToggleButton)))
        {
            Setters = { new Setter(Control.PaddingProperty, new Thickness(10, 3, 10, 3)), new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 4)) }
        };
        return app.Run(new Ui.MainWindow());
    }
}
