namespace Priderel.Core;

/// <summary>Recording everything except what was chosen, live.</summary>
/// <remarks>The program behind a window is found while it is running, by its file name and the
/// file names of the processes above it.</remarks>
public static class RestOfApps
{
    /// <summary>The program's own file name.</summary>
    public const string OwnExe = "wholetake.exe";

    /// <param name="chain">The process first, then its parent, then its parent's parent, each
    /// with its lower-cased file name.</param>
    /// <remarks>Not wanted when any process in the chain is this program, is already captured,
    /// or carries an excluded file name. An empty name decides nothing.</remarks>
    public static bool Wanted(IReadOnlyList<(uint Pid, string Name)> chain,
        IReadOnlySet<string> excluded, IReadOnlySet<uint> captured, uint ownPid)
    {
        // An empty chain or process id 0 never counts as wanted.
        if (chain.Count == 0 || chain[0].Pid == 0)
        {
            return false;
        }

        foreach (var (pid, name) in chain)
        {
            // This is checked for every ancestor, so a child of an already captured process is not
            // captured a second time.
            if (pid == ownPid || captured.Contains(pid))
            {
                return false;
            }

            // An empty name only comes from a process missing in the table, and it can match no
            // exclusion.
            if (name.Length > 0)
            {
                // Chain names are lower-cased, so entries in excluded must be lower-case to match.
                if (excluded.Contains(name) || string.Equals(name, OwnExe, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <returns>The process alone with an empty name when it is not in the table.</returns>
    public static List<(uint Pid, string Name)> Chain(uint pid,
        IReadOnlyDictionary<uint, (uint Parent, string Name)> table, int depth = 16)
    {
        var built = new List<(uint, string)>();
        var seen = new HashSet<uint>();
        var p = pid;
        // seen stops a parent loop such as a → b → a, and depth caps the chain at 16 entries.
        while (built.Count < depth && seen.Add(p))
        {
            if (!table.TryGetValue(p, out var e))
            {
                // A missing parent ends the chain; a missing process itself is kept unnamed.
                if (built.Count == 0)
                {
                    built.Add((p, ""));
                }

                break;
            }

            built.Add((p, e.Name.ToLowerInvariant()));
            // A parent of 0 or the process itself is treated as the top of the chain.
            if (e.Parent == 0 || e.Parent == p)
            {
                break;
            }

            p = e.Parent;
        }

        return built;
    }
}
