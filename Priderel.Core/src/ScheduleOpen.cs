using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Priderel.Core;

public enum ScheduleKind { App, File, Zoom, Teams, Meet, YouTube, Web }

/// <summary>A note from the meeting watcher for the log: a key the app words in its own language.</summary>
public sealed record ScheduleNote(string Key, params object[] Args);

public static class ScheduleOpen
{
    /// <summary>
    /// With WindowWait, a lead of 0 waits 30 seconds and 60 waits 90. Both 120 and 300 reach the
    /// 120-second cap.
    /// </summary>
    public static readonly double[] Leads = { 0, 30, 60, 120, 300 };
    public const double DefaultLead = 60;

    // A window whose size changed more recently than this is still drawing itself.
    public const double StableSeconds = 3;

    // A different window may still have drawn first, so wait a little before taking it.
    public const double PreferNewerSeconds = 8;

    // The most apps see a window this long before it is visible: Zoom creates the window invisible and
    // shows it later. Disappearing this long restarts the wait for the new meeting.
    public const double SettleSeconds = 10;
    public const int SettleMisses = 2;

    public const double LateLimit = 120; // seconds a launched link may take before it gives up

    // Process names other than the target's own that can show a meeting of theirs: the client the
    // Teams link hands over to, or Zoom when the link fails.
    public static readonly string[] TeamsApps = { "ms-teams.exe", "teams.exe" };
    public const string ZoomApp = "zoom.exe";

    // "Your meeting is loading." says it has not arrived. Two of these in a row count the same, so the
    // follower does not hand over between the two messages while the app is still loading.
    private static readonly string[] LoadingWords =
    {
        "loading", "laadin", "laadimine", "laeb", "starting", "launching", "please wait", "palun oota",
        "käivitan", "käivitub", "connecting", "ühendan", "initializing", "initialising", "splash",
        "cargando", "chargement", "wird geladen", "caricamento", "carregando", "ładowanie", "lataa", "загрузка",
    };

    /// <summary>Longest to wait from a window appearing.</summary>
    public static double WindowWait(double lead) => Math.Min(LateLimit, Math.Max(0, lead) + 30);

    public static readonly string[] MeetingWords =
    {
        "meeting", "webinar", "koosolek", "réunion", "reunión", "reunião", "riunione", "besprechung", "vergadering",
        "spotkanie", "möte", "kokous", "konferenc", "конференц", "会议", "會議", "ミーティング", "회의",
    };

    // An app's own screens: Zoom's health check window opens while the client is starting and closes a
    // few seconds later, with no meeting behind it.
    private static readonly string[] StartupWords = { "healthcheck", "health check" };

    private const int MinWidth = 320, MinHeight = 200;

    /// <summary>When a window was first seen, since when it has kept its size, that size, and when it
    /// appeared or changed its title after the watch started.</summary>
    public sealed record Seen(DateTime First, DateTime Since, int Width, int Height, DateTime? Changed = null);

    /// <summary>Notes when each window was first seen. A window whose size changed by more than a few
    /// pixels restarts its `Since`: it is still drawing itself. `before` carries the titles windows
    /// already had when the watch started: a window that is new or changed its title afterwards gets
    /// `Changed`, since it may be the meeting with its name.</summary>
    public static Dictionary<long, Seen> Track(IReadOnlyDictionary<long, Seen> old,
        IEnumerable<ScheduleWindow> list, DateTime now, IReadOnlyDictionary<long, string>? before = null)
    {
        // A window missing from `list` is dropped. If it comes back, it starts over with a new
        // First.
        var seen = new Dictionary<long, Seen>();
        foreach (var w in list)
        {
            if (!old.TryGetValue(w.Id, out var s))
            {
                s = new Seen(now, now, w.Width, w.Height);
            }
            else if (Math.Abs(s.Width - w.Width) > 8 || Math.Abs(s.Height - w.Height) > 8)
            {
                // The recorded size moves only on a jump of more than 8 pixels. Smaller drifts add
                // up against the old size until they pass 8. First and Changed are kept.
                s = s with { Since = now, Width = w.Width, Height = w.Height };
            }
            // Changed is set once and never cleared. Without `before`, a window gets Changed only
            // if its old entry already had one.
            if (before != null && s.Changed is null && (!before.TryGetValue(w.Id, out var was) || was != w.Title))
            {
                s = s with { Changed = now };
            }
            seen[w.Id] = s;
        }
        return seen;
    }

    /// <summary>
    /// A window with no record is never stable.
    /// </summary>
    public static bool IsStable(Seen? s, DateTime now) => s != null && (now - s.Since).TotalSeconds >= StableSeconds;

    /// <summary>The window to open: the best scoring one, once it has kept its size for a moment. If it is
    /// still drawing itself a while after it was first seen, or the deadline has passed, the best stable
    /// window takes it instead, so a window that keeps changing cannot hold the wait back.</summary>
    public static ScheduleWindow? Choose(IReadOnlyDictionary<long, string> before, IReadOnlyList<ScheduleWindow> list,
        IReadOnlyDictionary<long, Seen> seen, IReadOnlySet<long> rejected, IReadOnlyList<string> apps,
        ScheduleTarget target, DateTime now, bool deadlinePassed)
    {
        // Rejected windows are left out of both the first pick and the stable fallback.
        var candidates = list.Where(w => !rejected.Contains(w.Id)).ToList();
        var changedAt = seen.Where(kv => kv.Value.Changed is not null).ToDictionary(kv => kv.Key, kv => kv.Value.Changed!.Value);
        var picked = PickWindow(before, candidates, apps, target, changedAt);
        if (picked is null)
        {
            return null;
        }
        if (IsStable(seen.GetValueOrDefault(picked.Id), now))
        {
            return picked;
        }
        // Eight seconds after the best window was first seen, or once the deadline has passed,
        // only stable windows compete. The result can be a different window, or null.
        if ((seen.TryGetValue(picked.Id, out var mine) && (now - mine.First).TotalSeconds >= PreferNewerSeconds) || deadlinePassed)
        {
            return PickWindow(before, candidates.Where(w => IsStable(seen.GetValueOrDefault(w.Id), now)).ToList(), apps, target, changedAt);
        }
        return null; // a newer stable window may still draw itself first
    }

    /// <summary>What a client shows while it does not have the meeting yet: a short title with a word
    /// for waiting in it ("Laadin" and the rest of that group), or one ending in an ellipsis.</summary>
    public static bool IsLoadingTitle(string title)
    {
        var t = title.Trim().ToLowerInvariant();
        if (t.Length == 0)
        {
            // An untitled window is not counted as loading. PickWindow scores it down instead.
            return false;
        }
        var bare = t.Trim('.', '…', '·', '•', ' ');
        // Several words at once is a sentence about the meeting rather than the app waiting, even when
        // one of the words itself means waiting, like RingCentral's "Connecting ...".
        if (bare.Split(new[] { ' ', '-', '–', '|' }, StringSplitOptions.RemoveEmptyEntries).Length > 3)
        {
            return false;
        }
        if (LoadingWords.Any(bare.Contains))
        {
            return true;
        }
        // Checked on `t`, because the dots were stripped from `bare`.
        return t.EndsWith('…') || t.EndsWith("...", StringComparison.Ordinal);
    }

    /// <summary>
    /// An untitled window is shown by its process name.
    /// </summary>
    public static string Label(ScheduleWindow w) => !string.IsNullOrWhiteSpace(w.Title) ? w.Title : w.App;

    /// <summary>A meeting link or a program's file path, as the user typed it. Null when the text is
    /// something neither one is.</summary>
    public static Uri? Parse(string? text, Func<string, bool> fileExists)
    {
        var t = (text ?? "").Trim().Trim('"');
        if (t.Length == 0)
        {
            return null;
        }
        // A program's file path is the same kind of thing as a web address, and needs no scheme.
        if (Regex.IsMatch(t, @"^[A-Za-z]:[\\/]") || t.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // This becomes a file URI, and only for a path that exists.
            return fileExists(t) ? new Uri(t) : null;
        }
        // Text with a space in it is not one address.
        if (t.Contains(' ') && !t.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        if (!(t.Contains("://", StringComparison.Ordinal)
            || Regex.IsMatch(t, @"^(zoommtg|zoomus|msteams|file|javascript|data|mailto|vbscript):", RegexOptions.IgnoreCase)))
        {
            // Without a scheme the text must still look like an address: a host with a dot in it, and
            // nothing after the address text but a path. `https://` alone fills in where it stops.
            var firstPart = t.Split('/')[0];
            // "zoom.us/j/123" passes on "zoom.us". "localhost:8080" has no dot and is rejected.
            if (!firstPart.Contains('.') || firstPart.StartsWith('.') || !Regex.IsMatch(firstPart, @"^[A-Za-z0-9.-]+(:[0-9]+)?$"))
            {
                return null;
            }
            return Uri.TryCreate("https://" + t, UriKind.Absolute, out var firstUri) ? firstUri : null;
        }
        if (!Uri.TryCreate(t, UriKind.Absolute, out var uri))
        {
            return null;
        }
        return uri.Scheme.ToLowerInvariant() switch
        {
            "http" or "https" => uri.Host.Contains('.') ? uri : null,
            "zoommtg" or "zoomus" or "msteams" => uri,
            "file" when fileExists(uri.LocalPath) => uri,
            _ => null,
        };
    }

    /// <summary>The target the user typed: a program's `.exe` path or a link. A file that does not
    /// exist is rejected now rather than reported as a failed meeting later.</summary>
    public static ScheduleTarget? TargetFrom(string? text, Func<string, bool> fileExists)
    {
        var t = (text ?? "").Trim().Trim('"');
        // Only a drive-letter .exe is an app. A UNC .exe falls to Parse and becomes a file link.
        if (t.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(t, @"^[A-Za-z]:[\\/]"))
        {
            return fileExists(t) ? ScheduleTarget.ForApp(t) : null;
        }
        var u = Parse(t, fileExists);
        return u == null ? null : ScheduleTarget.ForLink(u);
    }

    public static ScheduleKind Kind(ScheduleTarget t)
    {
        if (t.AppPath != null)
        {
            return ScheduleKind.App;
        }
        // This relies on every target having either AppPath or Link.
        var u = t.Link!;
        var scheme = u.Scheme.ToLowerInvariant();
        if (u.IsFile)
        {
            return ScheduleKind.File;
        }
        // A Zoom link goes to the client: the web client reconnects and sits on "joining meeting" or
        // the ended page far too often to be the meeting itself. The app's own pasted link works.
        if (scheme is "zoommtg" or "zoomus")
        {
            return ScheduleKind.Zoom;
        }
        if (scheme == "msteams")
        {
            return ScheduleKind.Teams;
        }
        var host = u.Host.ToLowerInvariant();
        // The leading dot keeps "notzoom.us" from matching "zoom.us".
        bool On(string d) => host == d || host.EndsWith("." + d, StringComparison.Ordinal);
        if (On("zoom.us") || On("zoom.com") || On("zoomgov.com"))
        {
            return ScheduleKind.Zoom;
        }
        if (On("teams.microsoft.com") || On("teams.live.com"))
        {
            return ScheduleKind.Teams;
        }
        if (On("meet.google.com"))
        {
            return ScheduleKind.Meet;
        }
        if (On("youtube.com") || On("youtu.be"))
        {
            return ScheduleKind.YouTube;
        }
        return ScheduleKind.Web;
    }

    /// <summary>The Zoom client's own take on a meeting link: zoom.us/j/<number>?pwd=... becomes
    /// zoommtg://host/join?confno=<number>&pwd=..., which joins inside the app. Null when the address
    /// is not shaped like a meeting link.</summary>
    public static Uri? ZoomAppUrl(Uri u)
    {
        // Links that are already zoommtg or zoomus return null here.
        if (Kind(ScheduleTarget.ForLink(u)) != ScheduleKind.Zoom || u.Scheme is not ("http" or "https"))
        {
            return null;
        }
        var parts = u.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || parts[0] is not ("j" or "w" or "s"))
        {
            return null;
        }
        // Separators are dropped: "123-456-7890" becomes "1234567890".
        var number = new string(parts[1].Where(char.IsAsciiDigit).ToArray());
        if (number.Length < 9)
        {
            // j/<id> is a scheduled meeting and w/<id> a webinar; a bare /j/<token> or /w/<name>
            // is an invitation token the client resolves in its own window, so it stays in the browser.
            return null;
        }
        var query = new StringBuilder("action=join&confno=" + number);
        foreach (var part in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var name = part.Split('=')[0];
            // Only these three query parts are carried over, as escaped in the original.
            if (name is "pwd" or "tk" or "uname")
            {
                query.Append('&').Append(part);
            }
        }
        return new Uri($"zoommtg://{u.Host}/join?{query}");
    }

    /// <summary>The Teams client's own take on a meeting link: teams.microsoft.com/l/meetup-join/<id>
    /// becomes msteams:/l/meetup-join/<id>, which joins inside the app. Other paths stay in the
    /// browser.</summary>
    public static Uri? TeamsAppUrl(Uri u)
    {
        // This is an exact host match, unlike Kind. Subdomains and teams.live.com stay in the
        // browser.
        if (!u.Host.Equals("teams.microsoft.com", StringComparison.OrdinalIgnoreCase)
            || !u.AbsolutePath.StartsWith("/l/", StringComparison.Ordinal))
        {
            return null;
        }
        // The path keeps its own slashes; only the host changes places.
        var original = u.OriginalString;
        int at = original.IndexOf("teams.microsoft.com", StringComparison.OrdinalIgnoreCase);
        return Uri.TryCreate("msteams:" + original[(at + 19)..], UriKind.Absolute, out var deep) ? deep : null;
    }

    /// <summary>Which processes can show a launched target's window: the meeting clients its kind hands
    /// over to, and the handler that opened it.</summary>
    public static List<string> ExpectedApps(ScheduleTarget t, string handler)
    {
        var apps = new List<string>();
        switch (Kind(t))
        {
            case ScheduleKind.Zoom: apps.Add(ZoomApp); break;
            case ScheduleKind.Teams: apps.AddRange(TeamsApps); break;
        }
        if (handler is { Length: > 0 })
        {
            apps.Add(handler.ToLowerInvariant());
        }
        // Distinct because the handler may itself be one of the meeting clients.
        return apps.Distinct().ToList();
    }

    /// <summary>The highest scoring visible window of the right apps, or null.</summary>
    public static ScheduleWindow? PickWindow(IReadOnlyDictionary<long, string> before, IReadOnlyList<ScheduleWindow> now,
        IReadOnlyList<string> apps, ScheduleTarget target, IReadOnlyDictionary<long, DateTime>? changedAt = null)
    {
        var kind = Kind(target);
        var hints = TitleHints(target);
        (int, DateTime, long, ScheduleWindow)? best = null;
        foreach (var w in now)
        {
            if (!apps.Contains(w.App) || w.Width < MinWidth || w.Height < MinHeight || !w.OnDisplay)
            {
                continue; // apps create tracking and child windows; only a real window counts
            }
            bool isNew = !before.ContainsKey(w.Id);
            // Indexing is safe here because the window is not new.
            bool changed = !isNew && before[w.Id] != w.Title;
            // A window that was already there and kept its title is not the launch's, unless the target
            // is a program, whose window may have been open from the start.
            if (!isNew && !changed && kind != ScheduleKind.App)
            {
                continue;
            }
            // New scores 4, retitled 2, unchanged 0. Unchanged windows only get this far for a
            // program target. An untitled new window ends at 1, below a titled retitled one at 2.
            int score = isNew ? 4 : changed ? 2 : 0;
            var low = w.Title.ToLowerInvariant();
            // Startup and loading screens are skipped outright rather than scored down, so they
            // never win on their own.
            if (StartupWords.Any(low.Contains) || IsLoadingTitle(w.Title))
            {
                continue; // the app's own startup screens: a health check window, "joining", "please wait"
            }
            if (string.IsNullOrWhiteSpace(w.Title))
            {
                score -= 3; // an untitled window is less likely the meeting than a named one
            }
            if (kind == ScheduleKind.Zoom)
            {
                // Of a Zoom link's windows, only one whose title names a meeting is the meeting.
                if (!MeetingWords.Any(low.Contains))
                {
                    // Zoom windows must name a meeting. zoom.exe then gains 6 in all and any other
                    // app 3.
                    continue;
                }
                if (w.App == ZoomApp)
                {
                    score += 3; // preferred, not required, and ahead of web tabs and unknown apps
                }
                score += 3;
            }
            if (kind == ScheduleKind.Teams && TeamsApps.Contains(w.App))
            {
                score += 3; // the desktop client, the likelier of the two Teams processes
            }
            if (hints.Any(low.Contains))
            {
                score += 3;
            }
            // At equal score the window that changed first wins, then the larger one.
            long area = (long)w.Width * w.Height;
            var at = changedAt != null && changedAt.TryGetValue(w.Id, out var c) ? c : DateTime.MaxValue;
            // At equal score, a window with a recorded change time beats one without, because a
            // missing time counts as DateTime.MaxValue. Area decides only when the times are also
            // equal.
            if (best == null || score > best.Value.Item1 || (score == best.Value.Item1 
                && (at < best.Value.Item2 || (at == best.Value.Item2 && area > best.Value.Item3))))
            {
                best = (score, at, area, w);
            }
        }
        return best?.Item4;
    }

    /// <summary>Words from the address that name who the link points at: "zoom" for zoom.us. A window
    /// whose title carries them scores higher, and no translation is needed because brands keep their
    /// own spelling across languages.</summary>
    public static IReadOnlyList<string> TitleHints(ScheduleTarget t)
    {
        // A program has no address to take words from.
        if (t.Link is not Uri u)
        {
            return [];
        }
        if (u.IsFile)
        {
            var name = u.LocalPath.Split('\\', '/').Last();
            int dot = name.LastIndexOf('.');
            var stem = (dot > 0 ? name[..dot] : name).ToLowerInvariant();
            // A file stem shorter than 3 characters gives no hint, like host labels below.
            return stem.Length >= 3 ? [stem] : [];
        }
        var host = u.IsAbsoluteUri ? u.Host : "";
        var low = host.ToLowerInvariant();
        if (low is "youtu.be" || low.EndsWith(".youtu.be", StringComparison.Ordinal))
        {
            // What the site itself puts in window titles. "youtu" isn't: titles read "... - YouTube".
            return ["youtube"];
        }
        var parts = low.Split('.', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (parts.Count >= 2)
        {
            parts.RemoveAt(parts.Count - 1); // the top level domain
        }
        string[] generic = { "www", "com", "org", "net", "web", "app", "co" };
        return parts.Where(l => l.Length >= 3 && !generic.Contains(l)).ToList();
    }

    /// <summary>A target's own name, for the log: the address is the user's own information.</summary>
    public static string Describe(ScheduleTarget t) => t.AppPath != null
        ? "app " + Path.GetFileName(t.AppPath)
        : t.Link!.IsFile ? "file " + Path.GetFileName(t.Link.LocalPath) : t.Link.Scheme + "://" + t.Link.Host;
}
