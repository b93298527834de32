using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Priderel.Core;
using Priderel.Windows.Capture;
using Priderel.Windows.Input;
using Priderel.Windows.Localization;
using Priderel.Windows.Native;
using Priderel.Windows.Rescue;
using RECT = Priderel.Windows.Native.Win32.RECT;
using Wpf = System.Windows.Controls;

namespace Priderel.Windows.Ui;

public partial class MainWindow
{
    // ---------- panel: always on top ----------
    // The small control panel can stay above every other window so the controls are
    // reachable while you record.
    // Dragging it to another display is remembered with the arrangement it showed
    // there, and that place is put back whenever that arrangement returns.
    private void InitPanelOptions()
    {
        RoutedEventHandler pinned = (_, _) =>
        {
            // This runs also while the button's state is being copied in.
            if (applyingPin || PinButton.IsChecked.GetValueOrDefault() == settings.PanelPinned) return;
            settings.PanelPinned = PinButton.IsChecked == true;
            SaveSettings();
            AppLog.Write("panel pin " + (settings.PanelPinned ? "on" : "off"));
            ApplyPin();
        };
        PinButton.Checked += pinned;
        PinButton.Unchecked += pinned;
        // Applies the saved pin at start. The guard keeps this from counting as a user change.
        ApplyPin();

        // Where the window and its messages can be reached only once it has a handle.
        SourceInitialized += (_, _) =>
            HwndSource.FromHwnd(PanelHwnd)?.AddHook(PlacementHook);

        // After a rebuild for a language change, the window keeps the place it already has instead
        // of jumping to a remembered one. The flag is cleared so only that one rebuild skips the
        // restore.
        restoreOnLoad = !rebuiltForLanguage;
        rebuiltForLanguage = false;
        // Bring a remembered place back once the panel is ready.
        Loaded += (_, _) => { if (restoreOnLoad) { restoreOnLoad = false; RestorePlacement(); } };
        // Only once it is drawn, so the size the window settles on is the real one.
        ContentRendered += (_, _) => KeepReachable("first draw");
    }

    /// <summary>
    /// This is zero until the window's handle exists, which is before SourceInitialized.
    /// </summary>
    private IntPtr PanelHwnd => new WindowInteropHelper(this).Handle;

    private void ApplyPin()
    {
        bool pinned = settings.PanelPinned;
        // Topmost follows the setting, not the button, so the two cannot disagree after ApplyPin.
        Topmost = pinned;
        applyingPin = true;
        PinButton.IsChecked = pinned;
        applyingPin = false;
        PinButton.Content = pinned ? "\uE840" : "\uE718";
        PinButton.ToolTip = Strings.L(PanelPin.Help(pinned));
        // A screen reader gets the action as the name and the state as the item status.
        AutomationProperties.SetName(PinButton, Strings.L("Hoia paneel peal"));
        AutomationProperties.SetHelpText(PinButton, Strings.L(PanelPin.Help(pinned)));
        AutomationProperties.SetItemStatus(PinButton, Strings.L(PanelPin.State(pinned)));
    }

    // Windows reports every step of a move while the button is held, so the place
    // is remembered only when the move is finished.
    private nint PlacementHook(nint h, int msg, nint wParam, nint lParam, ref bool handled)
    {
        switch (msg)
        {
            case WM_ENTERSIZEMOVE:
                userMoving = true;
                break;
            case WM_EXITSIZEMOVE:
                // An exit without a matching enter is ignored, so only a move or size the hook saw
                // begin is remembered.
                if (userMoving) { userMoving = false; RememberPlace(); }
                break;
            case WM_DISPLAYCHANGE:
                displayChangeTimer ??= NewDisplayTimer();
                // Stop then Start restarts the 700 ms wait. A burst of display messages ends in
                // one ScreensChanged, 700 ms after the last message.
                displayChangeTimer.Stop();
                displayChangeTimer.Start();
                break;
        }
        // handled is left false, so WPF still processes every one of these messages.
        return IntPtr.Zero;
    }

    // Windows repeats this several times while it sets a screen up. The panel
    // decides once the change has gone quiet.
    private DispatcherTimer NewDisplayTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        // Stopping inside the tick makes the timer fire once per quiet period.
        t.Tick += (_, _) => { t.Stop(); ScreensChanged(); };
        return t;
    }

    // Where the panel's edges are on screen now, in real pixels.
    private bool PanelRect(out RECT r) => PanelPlace.GetWindowRect(PanelHwnd, out r) && r.Right > r.Left;

    private void RestorePlacement()
    {
        PanelPlacementStore? store = settings.PanelPlacement;
        // With nothing remembered, or no handle or size yet, the panel stays where Windows put it.
        if (store == null || !PanelRect(out RECT rect)) return;
        var screens = PanelPlace.Screens();
        if (PanelPlacement.Restore(store, rect.Right - rect.Left, rect.Bottom - rect.Top, screens) is { } at)
        { PanelPlace.Move(PanelHwnd, at.x, at.y); AppLog.Write($"panel placed where it was dragged: {at.x},{at.y} ({screens.Count} display(s))"); }
        else AppLog.Write($"panel: no remembered place for these {screens.Count} display(s); where Windows put it");
    }

    private void RememberPlace()
    {
        if (!PanelRect(out RECT rect)) return;
        var screens = PanelPlace.Screens();
        // The first finished drag creates the store.
        var store = settings.PanelPlacement ?? new PanelPlacementStore();
        settings.PanelPlacement = PanelPlacement.Remember(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top, screens, store);
        SaveSettings();
        var last = settings.PanelPlacement.Last;
        AppLog.Write($"panel place remembered: {rect.Left},{rect.Top} = {last?.Dx},{last?.Dy} on {last?.ScreenId} ({settings.PanelPlacement.ByArrangement.Count} arrangement(s))");
    }

    private void ScreensChanged()
    {
        if (!PanelRect(out RECT rect)) return;
        var screens = PanelPlace.Screens();
        // A fresh store is passed but not written into the settings, so a display change alone
        // never creates a saved placement.
        if (PanelPlacement.AfterDisplayChange(settings.PanelPlacement ?? new(),
                rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top, screens, PanelPlace.NearestWork(PanelHwnd)) is { } at)
        { PanelPlace.Move(PanelHwnd, at.x, at.y); AppLog.Write($"panel after display change: {rect.Left},{rect.Top} -> {at.x},{at.y} ({screens.Count} display(s))"); }
        else AppLog.Write($"panel after display change: stays at {rect.Left},{rect.Top} ({screens.Count} display(s))");
    }

    private void KeepReachable(string why)
    {
        if (!PanelRect(out RECT rect)) return;
        var screens = PanelPlace.Screens();
        // A panel that is already visible is left where it is.
        if (PanelPlacement.IsOnScreen(rect.Left, rect.Top, rect.Right - rect.Left, screens)) return;
        // An off-screen panel is pulled into the work area of the nearest display.
        var at = PanelPlacement.Clamp(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top, PanelPlace.NearestWork(PanelHwnd));
        PanelPlace.Move(PanelHwnd, at.x, at.y);
        AppLog.Write($"panel brought back on screen ({why}): {rect.Left},{rect.Top} -> {at.x},{at.y}");
    }
}
