namespace Priderel.Windows.Input;

/// <summary>The three system-wide shortcuts: record or stop, pause or resume, draw.</summary>
public enum HotkeyKind { Record, Pause, Draw }
