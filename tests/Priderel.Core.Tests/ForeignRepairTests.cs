using Priderel.Core;
using static Priderel.Core.ForeignRepair;

namespace Priderel.Core.Tests;

public class ForeignRepairTests
{
    /// <summary>A temporary folder with the fixture whole (the reference) and cut before its index,
    /// as when the recording app stopped before writing it.</summary>
    private static (string Dir, string Whole, string Broken) Folder()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var whole = Path.Combine(dir, "whole.mp4");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "h264-aac.mp4"), whole);
        var bytes = File.ReadAllBytes(whole);
        var broken = Path.Combine(dir, "broken.mp4");
        File.WriteAllBytes(broken, bytes[..(bytes.AsSpan().LastIndexOf("moov"u8) - 4)]);
        return (dir, whole, broken);
    }

    private static byte[][] Bytes(string path, Mp4MediaTrack track)
    {
        using var file = File.OpenRead(path);
        return track.Samples.Select(s =>
        {
            var b = new byte[s.Size];
            file.Position = s.Offset;
            file.ReadExactly(b);
            return b;
        }).ToArray();
    }

    private static int[] Shown(Mp4MediaTrack t) =>
        Enumerable.Range(0, t.Samples.Count).OrderBy(i => t.Samples[i].DecodeTicks + t.Samples[i].CompositionOffset).ToArray();

    [Fact]
    public void RepairGivesBackEverySampleOfTheCutRecording()
    {
        var (dir, whole, broken) = Folder();
        try
        {
            var outcome = Repair(broken, [whole], StructureOnly);
            var was = Mp4Reader.Read(whole);
            var now = Mp4Reader.Read(outcome.Output);
            Assert.Equal(Bytes(whole, was.Video!), Bytes(outcome.Output, now.Video!));
            Assert.Equal(Bytes(whole, was.Audio.Single()), Bytes(outcome.Output, now.Audio.Single()));
            Assert.Equal(was.Video!.EndSeconds, now.Video!.EndSeconds, 2);
            // The B-frames are shown in the order the original shows them.
            Assert.Equal(Shown(was.Video), Shown(now.Video));
            Assert.Equal((1, 1, whole), (outcome.AudioTracksFound, outcome.AudioTracksDelivered, outcome.Reference));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void RepairRefusesWhatItCannotRepair()
    {
        var (dir, _, broken) = Folder();
        try
        {
            var text = Path.Combine(dir, "notes.mp4");
            File.WriteAllText(text, "not a video at all");
            Assert.Equal(FailureKind.NotMediaFile, Assert.Throws<Failure>(() => Repair(text, [], StructureOnly)).Kind);
            Assert.Equal(FailureKind.NoReference, Assert.Throws<Failure>(() => Repair(broken, [text], StructureOnly)).Kind);
        }
        finally { Directory.Delete(dir, true); }
    }
}
