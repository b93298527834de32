namespace Priderel.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// The three self-test command lines: --selftest records, --selftest-crash
/// records and is killed, --selftest-recover finishes a killed folder. Each
/// takes an output folder, nothing else; parsing is checked against exactly
/// those strings. Dependency-free.
/// </summary>
public static class SelfTestCli
{
    public sealed record Request(SelfTestMode Mode, string OutDir);

    /// <summary>
    /// The command line of a mode, as the harness passes it.
    /// </summary>
    public static string Name(SelfTestMode mode)
    {
        // Every value other than Record and Crash falls to the recover name.
        return mode switch
        {
            SelfTestMode.Record => "selftest",
            SelfTestMode.Crash => "selftest-crash",
            _ => "selftest-recover",
        };
    }

    /// <summary>True when the first argument selects the self-test.</summary>
    public static bool IsSelfTest(IReadOnlyList<string> args)
    {
        // This is a case-insensitive prefix match, so "--selftestx" also counts as a self-test.
        // Parse then rejects it as an unknown mode instead of letting it start a normal run.
        return args.Count > 0 && args[0].StartsWith("--selftest", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The request for these arguments; on a malformed command line the parse
    /// fails with a message (a mis-flagged self-test must not silently record
    /// somewhere or nowhere) and null is returned.
    /// </summary>
    public static Request? Parse(IReadOnlyList<string> args, out string? error)
    {
        error = null;
        if (!IsSelfTest(args))
        {
            error = "not a self-test command line";
            return null;
        }
        // The text is lowered to match the case-insensitive test in IsSelfTest, so "--SelfTest"
        // selects Record.
        var mode = args[0].ToLowerInvariant() switch
        {
            "--selftest" => SelfTestMode.Record,
            "--selftest-crash" => SelfTestMode.Crash,
            "--selftest-recover" => SelfTestMode.Recover,
            _ => (SelfTestMode?)null,
        };
        // The mode is checked before the folder, so a wrong flag is reported even when a folder
        // follows it.
        if (mode is null)
        {
            error = "unknown mode " + args[0] + " (use --selftest, --selftest-crash or --selftest-recover)";
            return null;
        }
        if (args.Count < 2 || string.IsNullOrWhiteSpace(args[1]))
        {
            error = args[0] + " needs an output folder";
            return null;
        }
        // An unquoted path with spaces arrives as several arguments. It is rejected, not joined.
        if (args.Count > 2)
        {
            error = args[0] + " takes one argument, the output folder (quote a path with spaces)";
            return null;
        }
        return new Request(mode.Value, args[1]);
    }
}

public enum SelfTestMode { Record, Crash, Recover }
