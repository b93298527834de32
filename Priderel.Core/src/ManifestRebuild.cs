using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Priderel.Core;

/// <summary>
/// Rebuilds a session's manifest from its part files when the manifest is
/// missing or unreadable. The parts are laid back to back in recording order.
/// Any values the leftover manifest-like files still hold are read back and
/// reused. The folder must be recognisably one of our sessions, and a readable
/// manifest is never overrun.
/// </summary>
public static partial class ManifestRebuild
{
  /// <summary>
  /// The name an original manifest is set aside as. Later set-asides get
  /// "-2" ... "-999" appended.
  /// </summary>
  public const string KeptPrefix = "manifest.json.unreadable";

  /// <summary>
  /// The counter after the stamp has one to six digits and no leading zero; a camera file's session
  /// ends in " (camera)". The digits of the date and time are not range-checked here, so StampDate
  /// can still reject a name that matches.
  /// </summary>
  [GeneratedRegex("^[0-9]{4}-[0-9]{2}-[0-9]{2} [0-9]{2}\\.[0-9]{2}\\.[0-9]{2}( [1-9][0-9]{0,5})?( \\(camera\\))?$", RegexOptions.CultureInvariant)]
  private static partial Regex FolderName();

  /// <summary>
  /// The closing quote must follow the allowed characters directly. A stamp with a fractional
  /// second or a cut-off value therefore does not match.
  /// </summary>
  [GeneratedRegex("\"created\"\\s*:\\s*\"([0-9T:\\-+Z]+)\"", RegexOptions.CultureInvariant)]
  private static partial Regex CreatedValue();

  /// <summary>
  /// The number must be followed by a comma, newline or brace. A value cut off at the end of a
  /// truncated file is not read half-written.
  /// </summary>
  [GeneratedRegex("\"micDelaySeconds\"\\s*:\\s*([0-9.eE+\\-]+)\\s*[,\\n}]", RegexOptions.CultureInvariant)]
  private static partial Regex MicDelayValue();

  /// <summary>
  /// Only IDs of 1 to 128 characters from this set are taken back.
  /// </summary>
  [GeneratedRegex("\"recordingID\"\\s*:\\s*\"([A-Za-z0-9\\-_.]{1,128})\"", RegexOptions.CultureInvariant)]
  private static partial Regex RecordingIdValue();

  /// <summary>
  /// Matches only a "file" value followed directly by "startSeconds" and a comma. A start cut off
  /// at the end of the text is skipped.
  /// </summary>
  [GeneratedRegex("\"file\"\\s*:\\s*\"(part-[0-9]{4,9}\\.(?:mov|mp4))\"\\s*,\\s*\"startSeconds\"\\s*:\\s*([0-9.eE+\\-]+)\\s*,", RegexOptions.CultureInvariant)]
  private static partial Regex PartStartValue();

  /// <summary>What the files can still tell us when the manifest cannot: the
  /// original manifest, the temp of a save, and earlier set-asides. A complete
  /// document is taken whole; otherwise single values are matched out of the
  /// text, which also works on a document that stopped being valid JSON part
  /// way.</summary>
  sealed class Salvage
  {
    /// <summary>partFile → seconds, from a "file" value followed by a
    /// "startSeconds" value.</summary>
    public Dictionary<string, double> Starts = new(StringComparer.Ordinal);
    /// <summary>
    /// Null in any of these means no file yielded that value.
    /// </summary>
    public DateTimeOffset? Created;
    public double? MicDelay;
    public string? RecordingID;
    public HostTime? HostOrigin;
    public List<PauseRecord>? Pauses;
    public string? Source;
  }

  /// <summary>"part-000123456.mov"/".mp4" to its number, else null. Compare the
  /// numbers, never the strings.</summary>
  public static int? PartNumber(string name)
  {
    // Leading zeros collapse: "part-0001.mov" and "part-00001.mov" both give 1. PartNames holds the
    // one naming rule.
    return PartNames.Number(name);
  }

  /// <summary>A name this app creates or claims inside a session folder. An
  /// unknown name reads as foreign (false).</summary>
  public static bool IsSessionFile(string name)
  {
    if (name.StartsWith('.'))
    {
      // Dotfiles are our own leftovers.
      return true;
    }
    if (PartNumber(name) != null)
    {
      return true;
    }
    // "manifest.json" and its own files (temp and every set-aside variant).
    if (name.StartsWith(ManifestStore.FileName, StringComparison.Ordinal))
    {
      return true;
    }
    if (name is "final.mp4" or "mix.mp4" or "delivered.json" or "activity.jsonl"
        or "zoom-edits.json" or SessionPaths.SoundFileName)
    {
      return true;
    }
    // Kept stems, raw and encoded, are the session's own too.
    return StemWriter.IsStem(name) || name.StartsWith("mix.mp4.sb-", StringComparison.Ordinal)
      || name.StartsWith("final.mp4.sb-", StringComparison.Ordinal);
  }

  /// <summary>Whether the file starts like a part our recorder writes: the
  /// 'ftyp' box with the brand 'qt  ' for .mov and a brand of the MP4 family
  /// otherwise. False when the file is shorter or cannot be read.</summary>
  public static bool HasOurPartHeader(string path)
  {
    try
    {
      // Shared read, write and delete, so a part still being written or renamed does not fail the
      // check.
      using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
        FileShare.ReadWrite | FileShare.Delete);
      Span<byte> head = stackalloc byte[12];
      if (stream.ReadAtLeast(head, 12, throwOnEndOfStream: false) < 12)
      {
        return false;
      }

      // Bytes 0 to 3 are the box size and are not checked. Bytes 4 to 11 must be 'ftyp' plus the
      // four-byte brand. Media Foundation's fragmented sink, which writes the .mp4 parts, documents
      // no brand, so the major brands of the MP4 and ISO base media family all pass.
      if (Path.GetExtension(path) == ".mov")
      {
        return head[4..].SequenceEqual("ftypqt  "u8);
      }
      return head[4..8].SequenceEqual("ftyp"u8) && Encoding.Latin1.GetString(head[8..])
        is "mp42" or "mp41" or "isom" or "iso2" or "iso3" or "iso4" or "iso5" or "iso6" or "dash";
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      return false;
    }
  }

  /// <summary>The part files of a session folder in recording order: by part
  /// number, then by name. Empty when the folder cannot be read.</summary>
  public static IReadOnlyList<string> PartFiles(string dir)
  {
    try
    {
      // The number decides the order, the name only breaks ties. "part-9999.mov" comes before
      // "part-10000.mov", although ordinal string order puts it second.
      return Directory.EnumerateFiles(dir)
        .Select(Path.GetFileName)
        .OfType<string>()
        .Select(n => (name: n, number: PartNumber(n)))
        .Where(p => p.number != null)
        .OrderBy(p => p.number)
        .ThenBy(p => p.name, StringComparer.Ordinal)
        .Select(p => p.name)
        .ToList();
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      return [];
    }
  }

  /// <summary>Total part bytes. Positive means this folder plausibly holds a
  /// recording.</summary>
  static long PartBytes(string dir) => PartFiles(dir).Sum(f => PartNames.Size(dir, f));

  /// <summary>Why this folder is NOT a session this app made, as a reason a
  /// human can read; null when it is one. A manifest must never be written
  /// into a folder the app does not know.
  ///
  /// Our folders carry a session stamp as name, hold only files we create,
  /// no sub-folder, and at least one part with bytes that starts like our
  /// recorder's parts.</summary>
  public static string? WhyNotOurSession(string dir)
  {
    try
    {
      // The name is checked before existence, so a missing folder with a stamp name reads as "not
      // a real folder".
      var info = new DirectoryInfo(dir);
      // Our own folder naming ("yyyy-MM-dd HH.mm.ss" with an optional counter).
      if (!FolderName().IsMatch(info.Name))
      {
        return "the folder name is not a session stamp";
      }
      // A reparse point or symlink must not be written through.
      if (!info.Exists
        || info.LinkTarget != null
        || (info.Attributes & FileAttributes.ReparsePoint) != 0)
      {
        return "not a real folder";
      }

      var sawHeader = false;
      // The first foreign entry ends the scan. A header is looked for only until one part has
      // shown it.
      foreach (var child in info.EnumerateFileSystemInfos())
      {
        // Any sub-folder, and any file that is not one this app creates, makes
        // the folder foreign.
        if (child is DirectoryInfo)
        {
          return $"it holds a sub-folder ({child.Name}); we never create one";
        }
        // Hidden files on Windows are accepted.
        var hidden = OperatingSystem.IsWindows()
          && (child.Attributes & FileAttributes.Hidden) != 0;
        if (!hidden && !IsSessionFile(child.Name))
        {
          return $"it holds a file that is not ours ({child.Name})";
        }
        // An empty part, a linked part or a part with a foreign header never counts. At least one
        // part must pass.
        if (!sawHeader
          && PartNumber(child.Name) != null
          && child is FileInfo { Length: > 0 } file
          && file.LinkTarget == null
          && HasOurPartHeader(file.FullName))
        {
          sawHeader = true;
        }
      }

      return sawHeader
        ? null
        : "no part with bytes starts like a part our recorder writes";
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      return "the folder cannot be read: " + e.Message;
    }
  }

  /// <summary>Whether a folder may be treated as one of our sessions.</summary>
  public static bool LooksLikeOurSession(string dir) => WhyNotOurSession(dir) == null;

  /// <summary>Why this folder will NOT be rebuilt: a readable manifest, a
  /// foreign folder, no part bytes, a delivered session, or a session in use.
  /// Null means a rebuild may happen.</summary>
  public static string? WhyNoRebuild(string dir)
  {
    // A readable manifest wins over everything: Rebuild never overruns one.
    if (ManifestStore.Load(dir) != null)
    {
      return "the manifest is readable";
    }

    // Never write a manifest into somebody else's folder.
    if (WhyNotOurSession(dir) is { } reason)
    {
      return "no readable manifest and not recognisably ours: " + reason;
    }

    if (PartBytes(dir) == 0)
    {
      return "no manifest and no part bytes";
    }

    // A delivered session must not gain a rebuilt manifest.
    if (DeliveredLink.Exists(dir))
    {
      return "no readable manifest, but delivered.json is present";
    }

    if (SessionBusy.Contains(dir))
    {
      return "busy in this process";
    }

    return SessionLease.IsHeld(dir) ? "a recorder holds the lease" : null;
  }

  public static bool NeedsRebuild(string dir) => WhyNoRebuild(dir) == null;

  /// <summary>The order the manifest-like files are read in: the original
  /// first, then the temp of a save, then every set-aside.</summary>
  static int Rank(string name) => name switch
  {
    ManifestStore.FileName => 0,
    ManifestStore.TempFileName => 1,
    _ => 2,
  };

  /// <summary>The one parsing rule for every number read back out of the
  /// files: invariant culture, finite.</summary>
  static bool Number(string s, out double x) =>
    double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out x) && double.IsFinite(x);

  /// <summary>Everything the files can still tell us, harvested from every
  /// manifest-like file present (see Salvage).</summary>
  static Salvage ReadBack(string dir)
  {
    var names = Directory.EnumerateFiles(dir)
      .Select(Path.GetFileName)
      .OfType<string>()
      .Where(n => n.StartsWith(ManifestStore.FileName, StringComparison.Ordinal))
      .OrderBy(Rank)
      .ThenByDescending(n => n, StringComparer.Ordinal)
      .ToList();

    var salvage = new Salvage();
    foreach (var name in names)
    {
      string text;
      try
      {
        text = File.ReadAllText(Path.Combine(dir, name), Encoding.UTF8);
      }
      catch (Exception e) when (e is IOException or UnauthorizedAccessException)
      {
        continue;
      }
      if (text.Length == 0)
      {
        continue;
      }

      // The first complete document is returned alone. Values matched out of earlier, damaged
      // files are dropped.
      var complete = ManifestJson.Parse(text);
      if (complete != null)
      {
        // A COMPLETE document wins and is taken as the whole truth of this
        // file: re-matching individual starts out of it could pair a "file" of
        // one part with a "startSeconds" of another.
        var whole = new Salvage
        {
          Created = complete.Created,
          MicDelay = complete.MicDelaySeconds,
          RecordingID = complete.RecordingID,
          HostOrigin = complete.HostOrigin,
          Pauses = complete.Pauses,
          Source = name,
        };
        foreach (var part in complete.Parts)
        {
          whole.Starts.TryAdd(part.File, part.StartSeconds);
        }
        return whole;
      }

      var gained = false;
      // Each value comes from the first file in Rank order that yields it. Later files only fill
      // gaps.
      if (salvage.Created == null)
      {
        var match = CreatedValue().Match(text);
        if (match.Success
          && DateTimeOffset.TryParse(match.Groups[1].Value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var created))
        {
          salvage.Created = Manifest.TruncateToSeconds(created);
          gained = true;
        }
      }
      if (salvage.MicDelay == null)
      {
        var match = MicDelayValue().Match(text);
        // A delay outside 0 to 1 second is ignored, and a later file may supply one.
        if (match.Success && Number(match.Groups[1].Value, out var delay)
          && delay is >= 0 and <= 1)
        {
          salvage.MicDelay = delay;
          gained = true;
        }
      }
      if (salvage.RecordingID == null)
      {
        var match = RecordingIdValue().Match(text);
        if (match.Success)
        {
          salvage.RecordingID = match.Groups[1].Value;
          gained = true;
        }
      }
      foreach (Match match in PartStartValue().Matches(text))
      {
        // Negative starts are refused. The first start seen for a part wins.
        if (Number(match.Groups[2].Value, out var start) && start >= 0
          && salvage.Starts.TryAdd(match.Groups[1].Value, start))
        {
          gained = true;
        }
      }

      if (gained)
      {
        // Names only the first file that contributed anything.
        salvage.Source ??= name;
      }
    }

    return salvage;
  }

  /// <summary>YYYY-MM-DD HH.mm.ss[ &lt;n&gt;] parsed as LOCAL wall clock,
  /// second precision. Null when the name says nothing.</summary>
  static DateTimeOffset? StampDate(string name)
  {
    // "yyyy-MM-dd HH.mm.ss" is exactly 19 characters, so the counter is ignored. AssumeLocal gives
    // the machine's current offset.
    if (name.Length < 19
      || !DateTime.TryParseExact(name[..19], "yyyy-MM-dd HH.mm.ss",
        CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var stamp))
    {
      return null;
    }
    return Manifest.TruncateToSeconds(new DateTimeOffset(stamp));
  }

  /// <summary>Moves a file aside under the first free set-aside name
  /// ("&lt;name&gt;.unreadable", then "-2" ... "-999"). Returns the new name,
  /// or null when nothing could be claimed.</summary>
  static string? KeepAside(string dir, string name)
  {
    // Both names begin with "manifest.json", so IsSessionFile accepts the set-asides and ReadBack
    // reads them again on a later rebuild.
    var prefix = name == ManifestStore.FileName ? KeptPrefix : name + ".unreadable";
    for (var n = 1; n <= 999; n++)
    {
      var candidate = n == 1 ? prefix : $"{prefix}-{n}";
      var target = Path.Combine(dir, candidate);
      if (File.Exists(target) || Directory.Exists(target))
      {
        continue;
      }
      try
      {
        File.Move(Path.Combine(dir, name), target, overwrite: false);
        return candidate;
      }
      catch (IOException) when (File.Exists(target))
      {
        continue;
      }
      catch (Exception e) when (e is IOException or UnauthorizedAccessException)
      {
        return null;
      }
    }
    // All 999 names are taken.
    return null;
  }

  /// <summary>
  /// Rebuilds the manifest of a session folder whose own one is missing or
  /// unreadable, from what the folder still holds: every value the files
  /// can hand back, the parts back to back in recording order, and the
  /// folder name as the date. Never overruns a readable manifest; returns
  /// null when the folder is not one of our sessions, holds no part bytes,
  /// or the rebuilt manifest cannot be saved.
  /// </summary>
  public static Manifest? Rebuild(
    string dir,
    Func<string, double?> partSeconds,
    DateTimeOffset now)
  {
    var original = Path.Combine(dir, ManifestStore.FileName);
    try
    {
      if (File.Exists(original) && ManifestJson.Parse(File.ReadAllText(original, Encoding.UTF8)) != null)
      {
        return null;
      }
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      return null;
    }

    if (!LooksLikeOurSession(dir) || PartBytes(dir) == 0)
    {
      return null;
    }

    // Read before anything moves, so the original and the temp are still ranked ahead of the
    // set-asides.
    var salvage = ReadBack(dir);

    // The damaged leftovers move aside first, so the fresh manifest does not
    // collide with them. Kept, never deleted.
    var kept = new List<string>();
    // The original moves before the temp. If a later move fails, the earlier one is not undone and
    // no manifest is written.
    foreach (var src in new[] { ManifestStore.FileName, ManifestStore.TempFileName })
    {
      if (File.Exists(Path.Combine(dir, src)))
      {
        var moved = KeepAside(dir, src);
        if (moved == null)
        {
          return null;
        }
        kept.Add($"{src} → {moved}");
      }
    }

    var files = PartFiles(dir);
    var rebuilt = new Manifest
    {
      State = "recording",
      Created = salvage.Created ?? StampDate(Path.GetFileName(Path.TrimEndingDirectorySeparator(dir))) ?? Manifest.TruncateToSeconds(now),
      MicDelaySeconds = salvage.MicDelay,
      RecordingID = salvage.RecordingID,
      HostOrigin = salvage.HostOrigin,
      Pauses = salvage.Pauses,
      Reconstructed = true,
    };

    // Example without recorded starts, lengths 10 s, 5 s and unknown: the parts start at 0, 10 and
    // 15, and two are counted as estimated. With a recorded 12 for the second part, the third
    // starts at 17.
    var placed = 0.0;
    var lastStart = double.NegativeInfinity;
    var unmarked = 0;
    foreach (var file in files)
    {
      var path = Path.Combine(dir, file);

      PartRepair.NeutralizeOrphanFragments(path);

      // A part whose length is unknown adds nothing to the following starts.
      var known = partSeconds(path) is double seconds && double.IsFinite(seconds) && seconds > 0
        ? seconds
        : 0;

      // Recorded starts win as long as they keep the order; otherwise the
      // part is placed after the previous part's full length.
      if (salvage.Starts.TryGetValue(file, out var recorded) && recorded >= lastStart)
      {
        placed = recorded;
      }
      else if (rebuilt.Parts.Count > 0 || placed > 0)
      {
        unmarked++;
      }
      rebuilt.Parts.Add(new ManifestPart
      {
        File = file,
        StartSeconds = placed,
        Status = "interrupted",
      });
      lastStart = placed;
      placed += known;
    }

    var stamp = Manifest.TruncateToSeconds(now).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    rebuilt.Notes.Add($"manifest rebuilt {stamp} from {files.Count} part file(s): the original was missing or unreadable");
    if (kept.Count > 0)
    {
      rebuilt.Notes.Add("kept: " + string.Join(", ", kept));
    }
    if (salvage.Source != null)
    {
      rebuilt.Notes.Add($"values read back from {salvage.Source}");
    }
    if (unmarked > 0)
    {
      rebuilt.Notes.Add($"{unmarked} part start(s) estimated: placed after the previous part's full length (gaps possible, nothing cut)");
    }
    if (salvage.HostOrigin == null)
    {
      rebuilt.Notes.Add("pause ledger not recoverable: the activity log falls back to its own markers");
    }

    // On failure the leftovers stay set aside and the folder has no manifest.
    if (!ManifestStore.Save(dir, rebuilt))
    {
      return null;
    }

    return rebuilt;
  }
}
