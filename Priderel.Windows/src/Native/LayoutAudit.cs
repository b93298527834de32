using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Priderel.Windows.Rescue;

namespace Priderel.Windows.Native;

/// <summary>Notes in the log each text of a window that its layout cuts off, such as a translation longer
/// than the Estonian it replaced. Once per place, named by the nearest automation id: the text itself may
/// be the user's own (a window title, a file name).</summary>
public static class LayoutAudit
{
    /// <summary>The suffix tells the windows apart in the log ("layout-drawbar").</summary>
    public static void Attach(Window window, string suffix)
    {
        var noted = new HashSet<string>();
        var queued = false;
        // Layout passes come in bursts; one look when the window is idle covers them all.
        window.LayoutUpdated += (_, _) =>
        {
            if (queued) return;
            queued = true;
            window.Dispatcher.InvokeAsync(() => { queued = false; Look(window); }, DispatcherPriority.ApplicationIdle);
        };

        void Look(DependencyObject d)
        {
            if (d is TextBlock { IsVisible: true } text && LayoutInformation.GetLayoutClip(text) is not null && noted.Add(Place(text)))
                AppLog.Write($"layout{suffix}: text cut off in {Place(text)}");
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++) Look(VisualTreeHelper.GetChild(d, i));
        }
    }

    static string Place(DependencyObject d)
    {
        for (var e = d; e is not null; e = VisualTreeHelper.GetParent(e))
            if (AutomationProperties.GetAutomationId(e) is { Length: > 0 } id) return id;
        return d.GetType().Name;
    }
}
