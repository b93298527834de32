using Microsoft.Win32;
using Priderel.Core;
using Priderel.Windows.Rescue;

namespace Priderel.Windows.Ui;

/// <summary>Starting at login: the app's value under the user's Run key.</summary>
public static class LoginStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// An entry that starts the exe by its old name from this exe's folder is carried over to
    /// this exe, under the app's current name.
    /// </summary>
    public static void MigrateLegacyExe()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey, true);
        if (run is null || Environment.ProcessPath is not { } exe
            || LegacyName.MigratedLoginCommand(run.GetValue(LegacyName.Legacy) as string, exe) is not { } command) return;
        run.SetValue(LegacyName.Product, command);
        run.DeleteValue(LegacyName.Legacy, false);
        AppLog.Write("start at login moved to " + command);
    }

    /// <summary>Whether the app's value is under the Run key; setting it writes or removes that value.</summary>
    public static bool Enabled
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            return run?.GetValue(LegacyName.Product) is string;
        }
        set
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value && Environment.ProcessPath is { } exe) run.SetValue(LegacyName.Product, LoginItem.Command(exe));
            else run.DeleteValue(LegacyName.Product, false);
            AppLog.Write("start at login " + (value ? "on" : "off"));
        }
    }
}
