/*
 * Keeps the three system-wide shortcuts for record, pause and draw in step with the stored
 * settings. Each property reads its setting again on every use and passes it to
 * HotkeyCombo.FromSetting with that kind's default. CreateHotkeys builds GlobalHotkeys on the
 * panel's window handle, wires its three events and registers the keys. SetHotkey and
 * RestoreDefaultHotkeys change the settings, save and log them, then call ApplyHotkeys.
 * ApplyHotkeys re-registers the keys, rewrites the button tooltips and refreshes an open settings
 * window.
 */
using System.Windows;
using System.Windows.Automation;
using Priderel.Core;
using Priderel.Windows.Input;
using Priderel.Windows.Localization;
using Priderel.Windows.Rescue;
using Wpf = System.Windows.Controls;

namespace Priderel.Windows.Ui;

public partial class MainWindow
{
    // ---------- global shortcuts: keys come to the panel from anywhere ----------
    // These three are registered with the system, not with WPF. Set from Settings.
    internal HotkeyCombo? RecordHotkey => HotkeyCombo.FromSetting(settings.HotkeyRecord, HotkeyCombo.DefaultRecord);
    internal HotkeyCombo? PauseHotkey => HotkeyCombo.FromSetting(settings.HotkeyPause, HotkeyCombo.DefaultPause);
    internal HotkeyCombo? DrawHotkey => HotkeyCombo.FromSetting(settings.HotkeyDraw, HotkeyCombo.DefaultDraw);

    /// <summary>
    /// Any kind other than Record or Pause falls to the draw shortcut.
    /// </summary>
    internal HotkeyCombo? HotkeyFor(HotkeyKind k) => k switch { HotkeyKind.Record => RecordHotkey, HotkeyKind.Pause => PauseHotkey, _ => DrawHotkey };
    /// <summary>
    /// Keeps the fixed order Record, Pause, Draw and drops k, so Pause gives [Record, Draw];
    /// entries can be null.
    /// </summary>
    internal HotkeyCombo?[] OtherHotkeys(HotkeyKind k)
        => new[] { HotkeyKind.Record, HotkeyKind.Pause, HotkeyKind.Draw }.Where(x => x != k).Select(HotkeyFor).ToArray();
    /// <summary>
    /// Empty until CreateHotkeys has built the registrar.
    /// </summary>
    internal IReadOnlyList<UiText> HotkeyErrors => hotkeys?.Errors ?? [];

    private void CreateHotkeys()
    {
        hotkeys = new GlobalHotkeys(PanelHwnd);
        hotkeys.RecordOrStop += OnHotkeyRecordOrStop;
        // Outside recording or paused the pause shortcut does nothing, so it cannot act on an idle
        // panel.
        hotkeys.PauseOrResume += () => { if (panel.State is PanelState.Recording or PanelState.Paused) OnPauseResume(this, new RoutedEventArgs()); };
        hotkeys.Draw += ToggleDrawingFromAnywhere;
        ApplyHotkeys();
    }

    internal void ApplyHotkeys()
    {
        // Before CreateHotkeys nothing is registered, but the tooltips and the settings window are
        // still updated.
        hotkeys?.Apply(RecordHotkey, PauseHotkey, DrawHotkey);
        UpdateHotkeyTips();
        settingsWindow?.Refresh();
    }

    // For the time it takes to set a key, a default left in use would claim the
    // very keys being tried, and they could not be picked. If the window is cancelled
    // ApplyHotkeys puts the saved ones back.
    internal void SuspendHotkeys() => hotkeys?.UnregisterAll();

    internal void SetHotkey(HotkeyKind kind, HotkeyCombo? h)
    {
        switch (kind)
        {
            case HotkeyKind.Record: settings.HotkeyRecord = HotkeyCombo.ToSetting(h); break;
            case HotkeyKind.Pause:  settings.HotkeyPause  = HotkeyCombo.ToSetting(h); break;
            default:                settings.HotkeyDraw   = HotkeyCombo.ToSetting(h); break;
        }
        SaveSettings();
        AppLog.Write("settings: " + kind.ToString().ToLowerInvariant() + " shortcut " + (h?.Text ?? "none"));
        ApplyHotkeys();
    }

    internal void RestoreDefaultHotkeys()
    {
        // Clears all three stored values; the properties then hand null to FromSetting together
        // with each default.
        settings.HotkeyRecord = settings.HotkeyPause = settings.HotkeyDraw = null;
        SaveSettings();
        AppLog.Write("settings: shortcuts back to the defaults");
        ApplyHotkeys();
    }

    /// <summary>
    /// Uses a localized word for the space key, and a localized "none" when no combo is set.
    /// </summary>
    internal static string HotkeyLabel(HotkeyCombo? h) => h?.Label(Strings.L("Tühik")) ?? Strings.L("puudub");

    private void UpdateHotkeyTips()
    {
        RecordButton.ToolTip = RecordHotkey is { } record ? Strings.Lf("Salvesta (%@)", HotkeyLabel(record)) : null;
        // Stop shows the record shortcut, since one RecordOrStop event serves both buttons.
        StopButton.ToolTip = RecordHotkey is { } stop ? Strings.Lf("Lõpeta (%@)", HotkeyLabel(stop)) : null;
        // The pause text follows the panel state at the time of the call: paused shows the resume
        // wording.
        PauseButton.ToolTip = PauseHotkey is { } pause ? Strings.Lf(panel.State == PanelState.Paused ? "Jätka (%@)" : "Paus (%@)", HotkeyLabel(pause)) : null;
    }
}
