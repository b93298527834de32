using System.Text;

namespace Priderel.Core;

/// <summary>Reads and writes the manifest of a session folder.</summary>
public static class ManifestStore
{
  public const string FileName = "manifest.json";
  public const string TempFileName = "manifest.json.tmp";

  public static Manifest? Load(string dir)
  {
    try
    {
      // A missing file raises an IOException and so reads as null.
      return ManifestJson.Parse(File.ReadAllText(Path.Combine(dir, FileName), Encoding.UTF8));
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      return null;
    }
  }

  /// <summary>Writes the manifest to a temp file, flushes it to disk and moves
  /// it over manifest.json, replacing an existing one. False when the save
  /// failed; the temp is then removed.</summary>
  public static bool Save(string dir, Manifest m)
  {
    var temp = Path.Combine(dir, TempFileName);
    var final = Path.Combine(dir, FileName);
    try
    {
      var json = ManifestJson.Serialize(m);
      var bytes = Encoding.UTF8.GetBytes(json);
      // Create truncates a leftover temp. No other opener may share it while it is written.
      using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
      {
        file.Write(bytes);
        // The bytes reach the disk before the rename makes them the manifest. A crash during the
        // move leaves the old manifest or the complete new one, not a half-written file.
        file.Flush(flushToDisk: true);
      }

      File.Move(temp, final, overwrite: true);

      return true;
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      try
      {
        // Delete does not throw when the temp was never created.
        File.Delete(temp);
      }
      catch (Exception e2) when (e2 is IOException or UnauthorizedAccessException)
      {
        // better a leftover temp than a thrown save
      }
      return false;
    }
  }

  /// <summary>Reads the manifest, changes it and saves; false when the folder
  /// has no readable manifest.</summary>
  public static bool Update(string dir, Action<Manifest> change)
  {
    var m = Load(dir);
    if (m == null)
    {
      // No readable manifest: never invent one.
      return false;
    }

    // The change applies to the loaded copy only. Nothing is written when Save fails.
    change(m);
    return Save(dir, m);
  }

  public static bool AddNote(string dir, string note) => Update(dir, m => m.Notes.Add(note));

  public static bool MarkUnfinished(string dir, string note) =>
    Update(dir, m =>
    {
      // The same state Rebuild gives a reconstructed manifest.
      m.State = "recording";
      m.Notes.Add(note);
    });

  public static bool MarkRecovered(string dir, string note) =>
    Update(dir, m =>
    {
      m.State = "recovered";
      m.Notes.Add(note);
    });
}
