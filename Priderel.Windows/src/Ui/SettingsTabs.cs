namespace Priderel.Windows.Ui;

/// <summary>The settings window's tabs, in the order they are shown.</summary>
public enum SettingsTab { General, Video, Files, Hotkeys, Camera }

public static class SettingsTabs
{
    /// <summary>The tab's fixed name for the log, the same in every language.</summary>
    public static string Key(SettingsTab tab) => tab.ToString().ToLowerInvariant();
}
