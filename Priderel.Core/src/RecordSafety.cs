/*
 * Checks whether recording system audio from only a chosen set of apps will miss sound, and picks
 * the message string for each case; the strings serve as keys and carry %@ or %1$@/%2$@
 * placeholders. Before recording, Issue reports a chosen app that is not running or a framed area
 * showing a different app. VisibleApps works out which apps fill enough of an area, and
 * UnrecordedPlaying names sound sources outside the chosen set. DoneKey picks the after-recording
 * message. App names are compared only through Key.
 */
namespace Priderel.Core;

public sealed record AppSoundIssue(AppSoundIssueKind Kind, IReadOnlyList<string> Chosen, string? Recorded = null)
{
    /// <summary>
    /// Kind, then the chosen apps' keys sorted ordinally, then the recorded app's key. For example,
    /// ["Spotify.exe","chrome"] and ["Chrome","spotify"] both give "NotRunning|chrome,spotify|", so
    /// such issues count as equal.
    /// </summary>
    string Signature => $"{Kind}|{string.Join(",", Chosen.Select(c => AppSoundCheck.Key(c)).OrderBy(c => c, StringComparer.Ordinal))}|{AppSoundCheck.Key(Recorded ?? "")}";
    /// <summary>
    /// Replaces record member-wise equality with the signature, so a null Recorded equals an empty
    /// one. GetHashCode hashes the same signature to stay consistent.
    /// </summary>
    public bool Equals(AppSoundIssue? other) => other is not null && Signature == other.Signature;
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Signature);
}

public static class AppSoundCheck
{
    public const double VisibleShare = 0.15;
    public const double PlayingLookSeconds = 3.0;
    public const string NotRunningOne =
        "Arvuti heli salvestatakse ainult rakendusest %@, aga see pole avatud – arvuti heli asemel jääb faili vaikne helirada.";
    public const string NotRunningMany =
        "Arvuti heli salvestatakse ainult rakendustest %@, aga ükski neist pole avatud – arvuti heli asemel jääb faili vaikne helirada.";
    public const string OtherRecordedOne =
        "Arvuti heli salvestatakse ainult rakendusest %1$@, aga kaadris on %2$@ – selle rakenduse heli faili ei jää.";
    public const string OtherRecordedMany =
        "Arvuti heli salvestatakse ainult rakendustest %1$@, aga kaadris on %2$@ – selle rakenduse heli faili ei jää.";
    public const string AllAppsButton = "Salvesta kõigi rakenduste heli";
    public const string KeepButton = "Jäta nii";
    public const string OtherPlayingOne =
        "Arvuti heli salvestatakse ainult rakendusest %1$@, kuid praegu kostab heli hoopis mujalt (%2$@) – seda faili ei jää.";
    public const string OtherPlayingMany =
        "Arvuti heli salvestatakse ainult rakendustest %1$@, kuid praegu kostab heli hoopis mujalt (%2$@) – seda faili ei jää.";
    public const string NotRunningDoneOne =
        "Arvuti heli salvestamiseks oli valitud ainult rakendus %@, aga see polnud avatud – arvuti heli asemel on failis vaikne helirada.";
    public const string NotRunningDoneMany =
        "Arvuti heli salvestamiseks olid valitud ainult rakendused %@, aga ükski neist polnud avatud – arvuti heli asemel on failis vaikne helirada.";
    public const string NotRunningFile =
        "Fail %1$@: %2$@ ei töötanud salvestuse alguses – arvuti heli asemel on failis vaikne helirada.";
    public const string SilentDoneMany =
        "Arvuti heli salvestamiseks olid valitud ainult rakendused %@, aga neist ei tulnud salvestuse ajal heli – arvuti heli asemel on failis vaikne helirada.";
    public const string SilentFile =
        "Fail %1$@: salvestuse ajal ei tulnud heli (%2$@) – failis on vaikne helirada.";
    public const string OtherPlayedDone =
        "Samal ajal tuli heli mujalt (%@), aga seda ei salvestatud.";
    /// <summary>
    /// " Zoom.EXE " becomes "zoom": trimmed, lower-cased invariantly, then one trailing ".exe"
    /// removed. Lower-casing first lets the ordinal suffix test catch any casing.
    /// </summary>
    public static string Key(string app)
    {
        var k = app.Trim().ToLowerInvariant();
        return k.EndsWith(".exe", StringComparison.Ordinal) ? k[..^4] : k;
    }

    public static bool Matches(string app, IEnumerable<string> chosen)
    {
        var k = Key(app);
        // An app whose key is empty never matches, even when chosen holds a blank entry.
        return k.Length > 0 && chosen.Any(c => Key(c) == k);
    }

    public static AppSoundIssue? Issue(bool systemAudio, IReadOnlyList<string> chosen,
        bool? anyRunning, RecordMode mode, IReadOnlyList<string> shown)
    {
        // The order of checks matters: a NotRunning issue is reported in every mode, but the
        // visible-app check runs only for Area and Window. A null anyRunning means unknown and
        // raises no NotRunning issue.
        if (!systemAudio || chosen.Count == 0) return null;
        if (anyRunning == false) return new AppSoundIssue(AppSoundIssueKind.NotRunning, chosen);
        if (mode is not (RecordMode.Area or RecordMode.Window)) return null;
        // Nothing is reported when no app is known to be visible or when any visible app is a
        // chosen one. Otherwise the first visible app becomes Recorded.
        if (shown.Count == 0 || shown.Any(s => Matches(s, chosen))) return null;
        return new AppSoundIssue(AppSoundIssueKind.OtherAppRecorded, chosen, shown[0]);
    }

    public static string IssueKey(AppSoundIssue i) =>
        i.Kind == AppSoundIssueKind.NotRunning
            ? (i.Chosen.Count == 1 ? NotRunningOne : NotRunningMany)
            : (i.Chosen.Count == 1 ? OtherRecordedOne : OtherRecordedMany);

    /// <summary>
    /// Each inner list holds names for one playing source. A source is skipped if any name matches
    /// a chosen app or is "wholetake". Otherwise it is reported by the first of its names found in
    /// known, in known's spelling, once per key. Sources with no known name are dropped.
    /// </summary>
    public static List<string> UnrecordedPlaying(IReadOnlyList<string> chosen,
        IEnumerable<IReadOnlyList<string>> playing, IReadOnlyList<string> known)
    {
        var result = new List<string>();
        foreach (var list in playing)
        {
            if (list.Count == 0) continue;
            if (list.Any(e => Matches(e, chosen))) continue;
            if (list.Any(e => Key(e) == Key("wholetake.exe"))) continue;
            var app = list.Select(e => known.FirstOrDefault(k => Key(k) == Key(e))).FirstOrDefault(k => k is not null);
            if (app is not null && !result.Any(o => Key(o) == Key(app))) result.Add(app);
        }
        return result;
    }

    public static string OtherPlayingKey(int chosenCount) => chosenCount == 1 ? OtherPlayingOne : OtherPlayingMany;

    public static List<string> VisibleApps(
        IReadOnlyList<(string App, int Left, int Top, int Right, int Bottom)> windows,
        (int L, int T, int R, int B) area, int grid = 24)
    {
        var w = area.R - area.L;
        var h = area.B - area.T;
        if (w <= 0 || h <= 0 || grid <= 0) return new List<string>();
        // Each grid cell is claimed by the first window in list order whose clipped rectangle
        // holds the cell's centre. Earlier windows therefore hide later ones.
        var owner = new bool[grid * grid];
        // The case-insensitive dictionary merges "Chrome" and "chrome" into one count. order keeps
        // the spelling seen first.
        var share = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        foreach (var (app, wl, wt, wr, wb) in windows)
        {
            if (string.IsNullOrEmpty(app)) continue;
            var l = Math.Max(wl, area.L);
            var t = Math.Max(wt, area.T);
            var r = Math.Min(wr, area.R);
            var b = Math.Min(wb, area.B);
            if (r <= l || b <= t) continue;
            for (int yi = 0; yi < grid; yi++)
            {
                // Cell centres are computed in double. The half-open tests [t, b) and [l, r) keep
                // a centre on a shared edge from counting for both windows.
                var cy = area.T + (yi + 0.5) * h / grid;
                if (cy < t || cy >= b) continue;
                for (int xi = 0; xi < grid; xi++)
                {
                    if (owner[yi * grid + xi]) continue;
                    var cx = area.L + (xi + 0.5) * w / grid;
                    if (cx < l || cx >= r) continue;
                    owner[yi * grid + xi] = true;
                    if (!share.ContainsKey(app)) { order.Add(app); share[app] = 0; }
                    share[app]++;
                }
            }
        }
        // With grid 24 this is ceil(0.15 × 576) = ceil(86.4) = 87 cells. Qualifying apps are
        // sorted by cell count, with ties kept in first-seen order.
        var minCells = (int)Math.Ceiling(VisibleShare * grid * grid);
        return order.Select((a, i) => (App: a, Order: i))
            .Where(x => share[x.App] >= minCells)
            .OrderByDescending(x => share[x.App])
            .ThenBy(x => x.Order)
            .Select(x => x.App)
            .ToList();
    }

    public static string DoneKey(bool notRunning, int? file, int chosenCount)
    {
        // When a file number is given, the per-file variant is chosen regardless of how many apps
        // were chosen.
        if (notRunning) return file is not null ? NotRunningFile : chosenCount == 1 ? NotRunningDoneOne : NotRunningDoneMany;
        return file is not null ? SilentFile
            : chosenCount == 1 ? "Arvuti heli salvestamiseks oli valitud ainult rakendus %@, aga sellest ei tulnud salvestuse ajal heli – arvuti heli asemel on failis vaikne helirada."
            : SilentDoneMany;
    }

    /// <summary>
    /// Lists the string constants above, the singular silent message that DoneKey returns as a
    /// literal, and one more literal.
    /// </summary>
    public static readonly string[] AllKeys =
    {
        NotRunningOne, NotRunningMany, OtherRecordedOne, OtherRecordedMany, AllAppsButton, KeepButton,
        OtherPlayingOne, OtherPlayingMany, NotRunningDoneOne, NotRunningDoneMany, NotRunningFile,
        SilentDoneMany, SilentFile, OtherPlayedDone,
        "Arvuti heli salvestamiseks oli valitud ainult rakendus %@, aga sellest ei tulnud salvestuse ajal heli – arvuti heli asemel on failis vaikne helirada.",
        "Salvesta edaspidi kõigi rakenduste heli",
    };
}

/// <summary>
/// Issue produces both kinds, and IssueKey maps each kind to its singular or plural message.
/// </summary>
public enum AppSoundIssueKind { NotRunning, OtherAppRecorded }
