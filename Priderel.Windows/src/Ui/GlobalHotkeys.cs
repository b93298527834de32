/*
 * Binds up to three system-wide hotkeys to a window and turns their WM_HOTKEY messages into the
 * RecordOrStop, PauseOrResume and Draw events through a hook on the window's HwndSource. Apply
 * first drops every earlier binding, then registers each combo it is given. held keeps the ids
 * that succeeded, so UnregisterAll and Dispose release exactly those.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Priderel.Core;
using Priderel.Windows.Rescue;

namespace Priderel.Windows.Ui;

public sealed class GlobalHotkeys : IDisposable
{
    const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// These ids are passed to RegisterHotKey and come back in wParam; they only need to differ
    /// from each other for this window.
    /// </summary>
    const int IdRecord = 0x5701, IdPause = 0x5702, IdDraw = 0x5703;
    /// <summary>
    /// Added to every combo so that holding the keys down fires once instead of repeatedly.
    /// </summary>
    const uint MOD_NOREPEAT = 0x4000;
    readonly HwndSource source;
    readonly nint hwnd;
    readonly HashSet<int> held = new();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    public event Action? RecordOrStop, PauseOrResume, Draw;

    // What is actually bound.
    public string Registered { get; private set; } = "";
    public IReadOnlyList<UiText> Errors { get; private set; } = Array.Empty<UiText>();

    /// <summary>
    /// hwnd must belong to a WPF window, since the hook is added through its HwndSource.
    /// </summary>
    public GlobalHotkeys(IntPtr hwnd)
    {
        this.hwnd = hwnd;
        source = HwndSource.FromHwnd(hwnd);
        source.AddHook(Hook);
    }

    /// Registers the saved combos. One that is null is skipped; one that another app
    /// already owns is left unbound and reported; the rest keep working.
    public IReadOnlyList<UiText> Apply(HotkeyCombo? record, HotkeyCombo? pause, HotkeyCombo? draw = null)
    {
        UnregisterAll();
        var ok = new List<string>();
        var errors = new List<UiText>();
        void One(int id, HotkeyCombo? h)
        {
            if (h is not { } combo) return;
            if (RegisterHotKey(hwnd, id, (uint)combo.Mods | MOD_NOREPEAT, combo.Vk))
            {
                held.Add(id);
                ok.Add(combo.Text);
            }
            else
            {
                // This is valid because the import sets SetLastError; the code goes into the
                // reported error and the log.
                var error = Marshal.GetLastWin32Error();
                errors.Add(HotkeyCombo.RegisterError(combo, error));
                AppLog.Write($"hotkey {combo.Text} not registered (error {error})");
            }
        }
        One(IdRecord, record);
        One(IdPause, pause);
        One(IdDraw, draw);
        Registered = string.Join(", ", ok);
        Errors = errors;
        AppLog.Write($"hotkeys: record {HotkeyCombo.ToSetting(record)}, pause {HotkeyCombo.ToSetting(pause)}, draw {HotkeyCombo.ToSetting(draw)}; registered [{Registered}]");
        return errors;
    }

    public void UnregisterAll()
    {
        foreach (var id in held) UnregisterHotKey(hwnd, id);
        held.Clear();
        Registered = "";
    }

    nint Hook(nint h, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Other messages pass through unhandled; handled is set only for this class's own ids.
        if (msg != WM_HOTKEY) return 0;
        if (wParam == IdRecord) { RecordOrStop?.Invoke(); handled = true; }
        else if (wParam == IdPause) { PauseOrResume?.Invoke(); handled = true; }
        else if (wParam == IdDraw) { Draw?.Invoke(); handled = true; }
        return 0;
    }

    public void Dispose()
    {
        UnregisterAll();
        source.RemoveHook(Hook);
    }
}
