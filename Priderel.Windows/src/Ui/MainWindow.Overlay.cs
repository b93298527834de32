using System.Windows;
using Priderel.Core;
using Priderel.Windows.Capture;
using Priderel.Windows.Input;
using Priderel.Windows.Licensing;
using Priderel.Windows.Native;
using Priderel.Windows.Rescue;
using Wpf = System.Windows.Controls;

namespace Priderel.Windows.Ui;

public partial class MainWindow
{
    // The on-screen tools chosen in the options.
    private void OnOverlayTool(object sender, RoutedEventArgs e)
    {
        // While the saved tools are copied back into the boxes, their events fire too; without
        // this guard each box would save a half-copied state over the settings.
        if (restoringOverlay) return;
        settings.ShowClicks = ShowClicksBox.IsChecked == true;
        settings.ShowKeys = ShowKeysBox.IsChecked == true;
        settings.DrawingBar = DrawingBarBox.IsChecked == true;
        OverlayToolsChanged();
    }

    // The chips above the button do the same from the button itself.
    private void OnOverlayChip(object sender, RoutedEventArgs e)
    {
        // Same guard as for the option boxes, since the chips are also set from the saved tools.
        if (restoringOverlay) return;
        settings.ShowClicks = ChipClicks.IsChecked == true;
        settings.ShowKeys = ChipKeys.IsChecked == true;
        settings.DrawingBar = ChipBar.IsChecked == true;
        OverlayToolsChanged();
    }

    // Apply a tool change right away and keep the recording state the panel is in.
    private void OverlayToolsChanged()
    {
        SaveSettings();
        AppLog.Write($"settings: on screen clicks {settings.ShowClicks}, keys {settings.ShowKeys}, drawing bar {settings.DrawingBar}");
        RestoreOverlayTools();
        // Outside a recording the change is only saved. The tools appear when a recording starts.
        if (!RecordingNow || screenOverlay == null) return;
        // A live overlay only takes the new tool set. Otherwise UpdateOverlay decides for the
        // current state whether it should start now.
        if (screenOverlay.Active) screenOverlay.SyncTools();
        else UpdateOverlay(panel.State);
    }

    // Remember what is being recorded so a pause or a stop can be followed.
    private void NoteOverlayTarget(RecordMode mode, CaptureTarget target)
    {
        overlayMode = mode;
        overlayArea = mode == RecordMode.Area ? target.Area : null;
        // If the target's monitor handle matches no known display, this falls back to the selected
        // display and then the first one. It stays null only when no displays are known.
        overlayMonitor = monitors.FirstOrDefault(m => m.Handle == target.Monitor) ?? SelectedMonitor ?? monitors.FirstOrDefault();
    }

    // The tools are on only while the panel is still working on something. A
    // finished recording hands back its file, so nothing is left on screen then.
    private void UpdateOverlay(PanelState s)
    {
        if (screenOverlay == null) return;
        bool running = s == PanelState.Recording || s == PanelState.Paused;
        bool on = running && overlayMode is { } mode && OverlayTools.Supports(mode);
        LiveToolChips.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (on)
        { if (!screenOverlay.Active && overlayMonitor != null) screenOverlay.Start(overlayMonitor, overlayArea, false); }
        else if (screenOverlay.Active) screenOverlay.Stop();
        // Clearing the mode after a stop makes the draw shortcut refuse until NoteOverlayTarget
        // runs for the next recording.
        if (!running) overlayMode = null;
    }

    // The draw shortcut arrives from the global hotkey. Without a display to work
    // on there is nothing to draw, so it is reported instead of looking stuck.
    private void ToggleDrawingFromAnywhere()
    {
        if (screenOverlay == null || !RecordingNow || overlayMode is not { } mode || !OverlayTools.Supports(mode) || overlayMonitor is not { } mon)
        {
            System.Media.SystemSounds.Beep.Play();
            AppLog.Write("screenOverlay: draw shortcut ignored (no display or area recording)");
            return;
        }
        // The shortcut can bring the overlay up itself when the panel has not started it.
        if (!screenOverlay.Active) screenOverlay.Start(mon, overlayArea, true);
        screenOverlay.ToggleDrawing();
    }
}
