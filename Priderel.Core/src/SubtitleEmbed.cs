using System.Globalization;

namespace Priderel.Core;

/// <summary>
/// What burning subtitles into a copy reads: the .srt beside the video, its cues laid on the
/// video's length, the cue on screen at a moment, and the name of the copy.
/// </summary>
public static class SubtitleEmbed
{
    /// <summary>The .srt beside the video, or null when there is none.</summary>
    public static string? SubtitleSource(string videoPath)
        => Subtitles.Sidecars(videoPath).Srt is var srt && File.Exists(srt) ? srt : null;

    public static bool CanEmbed(string videoPath) => SubtitleSource(videoPath) is not null;

    /// <summary>
    /// The copy beside the video, "name (suffix).mp4", numbered from 2 while the name or its
    /// partial file is taken.
    /// </summary>
    public static string Destination(string videoPath, string suffix)
    {
        var stem = Path.Combine(Path.GetDirectoryName(videoPath) ?? "", Path.GetFileNameWithoutExtension(videoPath) + " " + suffix);
        var path = stem + ".mp4";
        for (var n = 2; File.Exists(path) || File.Exists(RedactNames.PartialPath(path)); n++) path = $"{stem} {n}.mp4";
        return path;
    }

    /// <summary>
    /// The cues of an .srt, the inverse of <see cref="Subtitles.Srt"/>. A block without a
    /// readable time line is skipped.
    /// </summary>
    public static List<SubtitleCue> ParseSrt(string srtText)
    {
        var cues = new List<SubtitleCue>();
        foreach (var block in srtText.Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var lines = block.Trim('\n').Split('\n');
            var at = Array.FindIndex(lines, l => l.Contains("-->"));
            if (at < 0) continue;
            var ends = lines[at].Split("-->");
            if (Seconds(ends[0]) is { } start && Seconds(ends[1].Trim().Split(' ')[0]) is { } end)
                cues.Add(new SubtitleCue(start, end, string.Join("\n", lines.Skip(at + 1))));
        }
        return cues;
    }

    /// <summary>"hh:mm:ss,mmm" (or with a dot) in seconds; null when it is not one.</summary>
    private static double? Seconds(string s)
    {
        var p = s.Trim().Replace(',', '.').Split(':');
        return p.Length == 3 && int.TryParse(p[0], out var h) && int.TryParse(p[1], out var m)
            && double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var sec)
            ? h * 3600 + m * 60 + sec : null;
    }

    /// <summary>
    /// The cues in start order, held inside the video and each ended by the next, so at most one
    /// is on screen at a time; a cue left with no time is dropped.
    /// </summary>
    public static IReadOnlyList<SubtitleCue> Timeline(List<SubtitleCue> cues, double durationSeconds)
    {
        var sorted = cues.OrderBy(c => c.Start).ToList();
        var laid = new List<SubtitleCue>();
        for (var i = 0; i < sorted.Count; i++)
        {
            var end = Math.Min(sorted[i].End, Math.Min(durationSeconds, i + 1 < sorted.Count ? sorted[i + 1].Start : double.MaxValue));
            var start = Math.Max(0, sorted[i].Start);
            if (end > start) laid.Add(sorted[i] with { Start = start, End = end });
        }
        return laid;
    }

    /// <summary>The index of the cue on screen at t (from its start up to its end), or null.</summary>
    public static int? CueAt(IReadOnlyList<SubtitleCue> timeline, double t)
    {
        for (var i = 0; i < timeline.Count; i++)
            if (timeline[i].Start <= t && t < timeline[i].End) return i;
        return null;
    }
}
