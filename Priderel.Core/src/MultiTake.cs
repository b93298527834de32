namespace Priderel.Core;

/// <summary>What a take's source shows: not chosen yet, a whole screen, a window, an area of a screen, or the camera.</summary>
public enum TakeKind { Pick, Screen, Window, Area, Camera }

/// <summary>An area on its screen, in pixels from the screen's top left corner.</summary>
public sealed record TakeRect(int Left, int Top, int Right, int Bottom)
{
    public int Width => Right - Left;
    public int Height => Bottom - Top;
}

public enum TakeAudioMode { Automatic, Only, None }

/// <summary>
/// A file's computer sound: automatic (a window's own app, otherwise the apps no other file
/// records), only the named apps, or none.
/// </summary>
public sealed record TakeAudio(TakeAudioMode Mode, IReadOnlyList<string> Apps)
{
    public static readonly TakeAudio Automatic = new(TakeAudioMode.Automatic, []);
    public static readonly TakeAudio None = new(TakeAudioMode.None, []);
    public static TakeAudio Only(params string[] apps) => new(TakeAudioMode.Only, apps);
}

/// <summary>
/// One file of a take. Handle is the window's or the screen's (0 for the main screen); App is the
/// window's app as shown and AppKey its exe.
/// </summary>
public sealed record TakeSource(Guid Id, TakeKind Kind, long Handle, TakeRect? Area, string App, string? AppKey, TakeAudio? Audio, bool? Mic)
{
    public static TakeSource New(TakeKind kind) => new(Guid.NewGuid(), kind, 0, null, "", null, null, null);

    public bool IsCamera => Kind == TakeKind.Camera;

    /// <summary>Automatic until a sound is chosen.</summary>
    public TakeAudio Sound => Audio ?? TakeAudio.Automatic;
}

/// <summary>
/// The sound one file gets: computer sound or not, the microphone, the apps it records (null for
/// all), and the apps left out of "all" because other files record them.
/// </summary>
public sealed record TakeRoute(bool SystemAudio, bool Mic, IReadOnlyList<string>? Apps, IReadOnlyList<string>? ExcludedApps);

/// <summary>The recorder's side of a route: all apps, the apps to include, or all but the excluded ones.</summary>
public sealed record LoopbackPlan(bool All, IReadOnlyList<string> Include, bool Rest, IReadOnlyList<string> Excluded);

public enum TakeNoticeKind { SystemDuplicated, AppAlreadyRecorded, AppMissing, EverythingOnFileOne, AppOverlap }

/// <summary>Why a file hears less than it seems to: the app, the other file that hears it, and this file.</summary>
public sealed record TakeNotice(TakeNoticeKind Kind, string App, int Other, int File);

/// <summary>What a file's sound line says.</summary>
public enum TakeSoundLine { Off, Selected, AllExcept, Window, All }

/// <summary>
/// A take of several files at once: their numbers and names, which file hears which app's sound,
/// and when the take can start.
/// </summary>
public static class MultiTake
{
    /// <summary>Windows' own hosts: the sound of what they show plays from other processes.</summary>
    private static readonly string[] Shell = ["explorer", "applicationframehost", "shellexperiencehost", "textinputhost"];

    /// <summary>
    /// An app's name as the panel shows it: "chrome.exe" gives "Chrome". Empty for no exe and for
    /// Windows' own hosts, whose sound cannot be recorded by app.
    /// </summary>
    public static string AppLabel(string exe)
    {
        var name = exe.Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        return name.Length == 0 || Shell.Contains(name, StringComparer.OrdinalIgnoreCase) ? "" : char.ToUpperInvariant(name[0]) + name[1..];
    }

    /// <summary>Every file shows something: no source still to pick, no area without its rectangle.</summary>
    public static bool Ready(IReadOnlyList<TakeSource> sources) =>
        sources.All(s => s.Kind != TakeKind.Pick && (s.Kind != TakeKind.Area || s.Area is not null));

    /// <summary>The camera's file has no number; the others count from 1 in order.</summary>
    public static IReadOnlyList<int?> FileNumbers(IReadOnlyList<TakeSource> sources)
    {
        var n = 0;
        return sources.Select(s => s.IsCamera ? null : (int?)++n).ToList();
    }

    /// <summary>
    /// The take's folder under the save folder: its name, or with " 2", " 3"… when that is
    /// taken.
    /// </summary>
    public static string FolderName(string root, string take)
    {
        var name = take;
        for (var n = 2; Directory.Exists(Path.Combine(root, name)) || File.Exists(Path.Combine(root, name)); n++) name = $"{take} {n}";
        return name;
    }

    /// <summary>
    /// Every file's name starts with the take's, so the library keeps them together and renames
    /// them with it: "take 1 Ekraan", "take 2 Chrome", "take kaamera".
    /// </summary>
    public static IReadOnlyList<string> FileNames(string take, IReadOnlyList<TakeSource> sources, Func<TakeSource, string> label, string cameraWord)
    {
        var numbers = FileNumbers(sources);
        return sources.Select((s, i) => numbers[i] is { } n ? $"{take} {n} {label(s)}" : $"{take} {cameraWord}").ToList();
    }

    /// <summary>
    /// Which file hears which app. An app is heard in one file only, the first that wants it: a
    /// window card on automatic wants its own app, a file on "only" its apps. File one on
    /// automatic, or else the first screen or area card on automatic, hears all the apps no
    /// other file records; the other files hear no computer sound.
    /// </summary>
    public static (IReadOnlyList<TakeRoute> Routes, IReadOnlyList<TakeNotice> Notices) Routes(IReadOnlyList<TakeSource> sources, Func<string, string> appName)
    {
        var numbers = FileNumbers(sources);
        var routes = sources.Select(s => new TakeRoute(false, s.Mic == true, null, null)).ToArray();
        var wanted = new IReadOnlyList<string>[sources.Count];
        var notices = new List<TakeNotice>();
        var taken = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var rest = new List<int>();
        for (var i = 0; i < sources.Count; i++)
        {
            var s = sources[i];
            var own = i > 0 && s.Kind == TakeKind.Window && s.Sound.Mode == TakeAudioMode.Automatic;
            wanted[i] = own && s.AppKey is { } key ? [key] : s.Sound.Mode == TakeAudioMode.Only ? s.Sound.Apps : [];
            if (numbers[i] is not { } n) continue;
            if (s.Sound.Mode == TakeAudioMode.Automatic && !own && (i == 0 || s.Kind is TakeKind.Screen or TakeKind.Area)) rest.Add(i);
            if (own && s.AppKey is null) notices.Add(new(TakeNoticeKind.AppMissing, "", 0, n));
            var kept = new List<string>();
            foreach (var app in wanted[i])
            {
                if (taken.TryAdd(app, n)) kept.Add(app);
                else notices.Add(own ? new(TakeNoticeKind.SystemDuplicated, appName(app), taken[app], n) : new(TakeNoticeKind.AppAlreadyRecorded, app, taken[app], n));
            }
            if (kept.Count > 0) routes[i] = routes[i] with { SystemAudio = true, Apps = kept };
        }
        foreach (var i in rest)
        {
            if (i == rest[0]) routes[i] = routes[i] with { SystemAudio = true, ExcludedApps = taken.Count > 0 ? taken.Keys.ToList() : null };
            else notices.Add(new(TakeNoticeKind.EverythingOnFileOne, "", numbers[rest[0]]!.Value, numbers[i]!.Value));
        }
        // A window whose app another file hears gives that file the window's sound too.
        for (var i = 0; i < sources.Count; i++)
            if (sources[i] is { Kind: TakeKind.Window, AppKey: { } key } && !wanted[i].Contains(key, StringComparer.OrdinalIgnoreCase)
                && taken.TryGetValue(key, out var other) && other != numbers[i])
                notices.Add(new(TakeNoticeKind.AppOverlap, appName(key), 0, other));
        return (routes, notices.Distinct().ToList());
    }

    public static LoopbackPlan Loopback(TakeRoute r) =>
        new(r.SystemAudio && r.Apps is null, r.Apps ?? [], r.ExcludedApps is { Count: > 0 }, r.ExcludedApps ?? []);

    public static TakeSoundLine SoundLine(TakeSource s, TakeRoute r) =>
        !r.SystemAudio ? TakeSoundLine.Off
        : r.ExcludedApps is { Count: > 0 } ? TakeSoundLine.AllExcept
        : r.Apps is null ? TakeSoundLine.All
        : s.Kind == TakeKind.Window && s.Sound.Mode == TakeAudioMode.Automatic ? TakeSoundLine.Window
        : TakeSoundLine.Selected;
}
