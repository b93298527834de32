using Priderel.Core;

namespace Priderel.Core.Tests;

public sealed class LibraryTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>A file under the root, written at the given minute past ten (UTC).</summary>
    private string Put(string relative, int minute = 0, string text = "x")
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, new DateTime(2024, 5, 1, 10, minute, 0, DateTimeKind.Utc));
        return path;
    }

    [Fact]
    public void ScanListsWhatTheAppSavesNewestFirstWithATakesFilesTogether()
    {
        Put("Talk.mp4", 0);
        Put("Talk (taastatud) (udustatud) 2.mp4", 5);
        var voice = Put("Voice.m4a", 13);
        Put("Take/Take 2 aken.mp4", 12);
        Put("Take/Take 1 ekraan.mp4", 15);
        Put("Shot.png", 20);
        foreach (var skipped in new[] { "notes.txt", ".Talk (suumiga).partial.mp4", ".sessions/2024-05-01 10.00.00/final.mp4", "Trip/Trip — 001.png" })
            Put(skipped, 30);

        var items = RecordingLibrary.Scan(root);

        Assert.Equal(["Shot", "Take 1 ekraan", "Take 2 aken", "Voice", "Talk (taastatud) (udustatud) 2", "Talk"], items.Select(i => i.Name));
        Assert.Equal([LibraryKind.Image, LibraryKind.Takes, LibraryKind.Takes, LibraryKind.Snippet, LibraryKind.Whole, LibraryKind.Whole],
            items.Select(i => i.Kind));
        Assert.Equal([null, 2, null], items.Take(3).Select(i => RecordingLibrary.TakeHead(items, i)));
        Assert.True(items[4] is { Recovered: true, Blurred: true, Rescued: false });
        // Sharing the latest passes over the picture and the take's files.
        Assert.Equal(voice, ShareChoice.Latest(items, _ => true));
    }

    [Fact]
    public void RenameMovesSubtitlesAlongARenamedTakeMovesItsFolderAndRefusedNamesSayWhy()
    {
        var talk = Put("Talk.mp4");
        Put("Talk.srt");
        Put("Other.mp4");
        var take = Put("Take 1/Take 1 ekraan.mp4");
        Put("Take 1/Take 1 kaamera.mp4");

        Assert.Equal(Path.Combine(root, "Demo.mp4"), RecordingLibrary.Rename(talk, " Demo "));
        Assert.True(File.Exists(Path.Combine(root, "Demo.srt")));
        Assert.Equal(Path.Combine(root, "Meeting", "Meeting ekraan.mp4"), RecordingLibrary.RenameTake(take, "Take 1", "Meeting"));
        Assert.True(File.Exists(Path.Combine(root, "Meeting", "Meeting kaamera.mp4")));

        foreach (var (typed, problem, detail) in new[] { (" ", RenameProblem.Empty, ""), ("a:b", RenameProblem.Characters, "a:b"),
                     ("con", RenameProblem.Reserved, "con"), ("Other", RenameProblem.Exists, "Other.mp4") })
        {
            var refused = Assert.Throws<LibraryException>(() => RecordingLibrary.Rename(Path.Combine(root, "Demo.mp4"), typed));
            Assert.Equal((problem, detail), (refused.Problem, refused.Detail));
        }
    }

    [Fact]
    public void BackupKeepsSettingsAndManifestsPrunesOldSnapshotsAndRestoresOnlyBrokenManifests()
    {
        var sessions = Directory.CreateDirectory(Path.Combine(root, ".sessions")).FullName;
        var broken = Directory.CreateDirectory(Path.Combine(sessions, "2024-05-01 10.00.00")).FullName;
        ManifestStore.Save(broken, new Manifest { Parts = [new() { File = "part-0001.mp4" }] });
        Directory.CreateDirectory(Path.Combine(sessions, "2024-05-01 11.00.00"));
        // A snapshot kept under the old name joins the current folder.
        Put(Path.Combine(LibraryBackup.LegacyFolderName, "2024-04-01 09.00.00", LibraryBackup.SettingsFile));
        var day = new DateTime(2024, 5, 1, 12, 0, 0);
        for (var d = 9; d >= 0; d--) LibraryBackup.Make([(byte)d], sessions, root, day.AddDays(-d));

        var list = LibraryBackup.List(root);

        // Five newest plus the newest of each of the last seven days: days 0 to 6.
        Assert.Equal(Enumerable.Range(0, 7).Select(d => day.AddDays(-d)), list.Select(b => b.Date));
        Assert.False(Directory.Exists(Path.Combine(root, LibraryBackup.LegacyFolderName)));
        Assert.Equal([(byte)0], LibraryBackup.Settings(list[0].Path)!);
        Assert.Equal(1, list[0].Manifests);
        Assert.False(LibraryBackup.IsDue(list[0].Date, day.AddHours(23)));
        File.WriteAllText(Path.Combine(broken, ManifestStore.FileName), "{");
        Assert.Equal([broken], LibraryBackup.RestoreManifests(list[0].Path, sessions));
        Assert.NotNull(ManifestStore.Load(broken));
        Assert.Empty(LibraryBackup.RestoreManifests(list[0].Path, sessions));
    }

    [Fact]
    public void ADeliveredFileLeadsBackToItsSessionByContentAfterARename()
    {
        var sessions = Path.Combine(root, ".sessions");
        var session = Directory.CreateDirectory(Path.Combine(sessions, "2024-05-01 10.00.00")).FullName;
        var file = Put("Talk.mp4", text: "picture");
        var other = Put("Other.mp4", text: "sounds!");

        Assert.True(DeliveredLink.Register(file, session, "id", 1.5));
        Assert.True(DeliveredLink.Exists(session));
        Assert.Equal(session, ZoomSessions.Find(RecordingLibrary.Rename(file, "Demo"), sessions));
        Assert.Null(ZoomSessions.Find(other, sessions));
    }
}
