namespace Priderel.Core;

/// <summary>The command a start-at-login entry runs: the exe path in quotes.</summary>
public static class LoginItem
{
    public static string Command(string exePath) => $"\"{exePath}\"";

    /// <summary>The exe path of a command, its quotes and arguments left off; null for none.</summary>
    public static string? ExePath(string? runCommand)
    {
        var c = (runCommand ?? "").Trim();
        if (c.StartsWith('"'))
        {
            var end = c.IndexOf('"', 1);
            c = end < 0 ? c[1..] : c[1..end];
        }
        else
        {
            var exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            var cut = exe >= 0 ? exe + 4 : c.IndexOf(' ');
            if (cut > 0) c = c[..cut];
        }
        return c.Length == 0 ? null : c;
    }
}
