namespace Priderel.Core;

/// <summary>The panel's look: as Windows shows its apps, always light, or always dark.</summary>
public enum PanelTheme { System, Light, Dark }

/// <summary>The theme as the settings keep it, and the day-or-night button's help.</summary>
public static class PanelThemes
{
    /// <summary>A missing or unknown value follows Windows.</summary>
    public static PanelTheme Parse(string? stored) => Enum.TryParse<PanelTheme>(stored, true, out var t) ? t : PanelTheme.System;

    public static string Key(PanelTheme theme) => theme.ToString().ToLowerInvariant();

    /// <summary>The button turns the look shown now to the other one.</summary>
    public static PanelTheme Toggled(bool dark) => dark ? PanelTheme.Light : PanelTheme.Dark;

    /// <summary>The help says what a click does.</summary>
    public static string ButtonHelpKey(bool dark) => dark
        ? "Paneel on tume. Klõpsa, et teha see heledaks."
        : "Paneel on hele. Klõpsa, et teha see tumedaks.";
}
