using Priderel.Core;

namespace Priderel.Core.Tests;

public class StopDeliveryTests
{
    private static string Fixture(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    /// <summary>Every stem "encodes" to the mono fixture.</summary>
    private sealed class FixtureEncoder : IStemEncoder
    {
        /// <summary>
        /// This encoder ignores the PCM and its format, and puts a copy of the mono fixture in
        /// place of each stem.
        /// </summary>
        public bool Encode(string pcmPath, string m4aPath, int sampleRate, int channels)
        {
            File.Copy(Fixture("frag-1ch.mp4"), m4aPath);
            return true;
        }
    }

    /// <summary>Reads parts as the recovery does, but no delivered file opens.</summary>
    private sealed class NothingOpens : IPartProbe
    {
        public PartContent Probe(string sessionDir, ManifestPart part) => new Mp4PartProbe().Probe(sessionDir, part);
        public double? DurationSeconds(string path) => null;
    }

    /// <summary>A session as the recorder leaves it at the stop: its parts, each a copy of the stereo fixture or the bytes given.</summary>
    private static string Stopped(string root, params byte[]?[] parts)
    {
        // The folder name is used as the delivered file's name when no name is given.
        var dir = Directory.CreateDirectory(Path.Combine(root, "2024-05-01 10.00.00")).FullName;
        for (var i = 0; i < parts.Length; i++)
            if (parts[i] is { } bytes) File.WriteAllBytes(Path.Combine(dir, PartNames.Make(i + 1)), bytes);
            else File.Copy(Fixture("frag-2ch.mp4"), Path.Combine(dir, PartNames.Make(i + 1)));
        ManifestStore.Save(dir, new Manifest
        {
            State = "finished", RecordingID = "REC",
            Parts = parts.Select((_, i) => new ManifestPart { File = PartNames.Make(i + 1), StartSeconds = i * 1.5 }).ToList(),
        });
        return dir;
    }

    [Fact]
    public void TheStopDeliversOneFileLinkedToItsSessionWithTheSeparateTracksCopyAndRemovesTheMedia()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var save = Path.Combine(root, "save");
        var dir = Stopped(root, null, null);
        File.WriteAllBytes(Path.Combine(dir, "stem-01-mic.pcm"), new byte[64]);
        File.WriteAllBytes(Path.Combine(dir, "stem-02-system.pcm"), new byte[64]);
        var length = Mp4Reader.Read(Fixture("frag-2ch.mp4")).LengthSeconds!.Value;
        try
        {
            var r = new StopDelivery(new Mp4PartProbe(), new Mp4SessionAssembler())
                .Deliver(dir, save, "Clip", encoder: new FixtureEncoder(), tracksSuffix: "(tracks)");

            Assert.Equal((Path.Combine(save, "Clip.mp4"), null), (r.DeliveredPath, r.Error));
            // Length = the last part's start (1.5 s) + that part's own length.
            Assert.Equal(1.5 + length, r.Seconds, 3);
            // The zoom finds the session from the delivered file alone.
            Assert.Equal(dir, ZoomSessions.Find(r.DeliveredPath!, root));
            // The copy: the same picture and each stem's sound as a track of its own.
            var tracks = Mp4Reader.Read(r.TracksPath!);
            Assert.Equal(Path.Combine(save, "Clip (tracks).mp4"), r.TracksPath);
            // The tracks copy has the same number of video samples as the delivered file, and one
            // audio track for each of the two stems.
            Assert.Equal((Mp4Reader.Read(r.DeliveredPath!).Video!.Samples.Count, 2), (tracks.Video!.Samples.Count, tracks.Audio.Count()));
            // After delivery only the link and the manifest are left; the parts and the stems are
            // removed.
            Assert.Equal(["delivered.json", ManifestStore.FileName], Directory.GetFiles(dir).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void PartsAreKeptWhenOneIsUnreadableAndNothingIsDeliveredWhenTheFileDoesNotOpenOrAssemble()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var save = Path.Combine(root, "save");
        try
        {
            // The second part is unreadable. A file is still delivered from the readable part, but
            // both parts stay on disk.
            var dir = Stopped(root, null, new byte[100]);
            var kept = new StopDelivery(new Mp4PartProbe(), new Mp4SessionAssembler()).Deliver(dir, save, null);
            Assert.Equal(Path.Combine(save, "2024-05-01 10.00.00.mp4"), kept.DeliveredPath);
            Assert.Equal(2, PartNames.OnDisk(dir).Count);
            Assert.True(DeliveredLink.Exists(dir));
            Directory.Delete(dir, true);

            dir = Stopped(root, (byte[]?)null);
            // The file is put together but reports no duration. It is not delivered and not
            // linked, and its part stays.
            var closed = new StopDelivery(new NothingOpens(), new Mp4SessionAssembler()).Deliver(dir, save, "Clip");
            Assert.Equal(((string?)null, 0.0, "the delivered file does not open"), (closed.DeliveredPath, closed.Seconds, closed.Error));
            Assert.False(File.Exists(Path.Combine(save, "Clip.mp4")) || DeliveredLink.Exists(dir));
            Assert.Single(PartNames.OnDisk(dir));
            // The session is still one the recovery lists.
            Assert.Equal(RecoveryAction.Assemble, RecoveryScanner.Decide(dir).Action);
            Directory.Delete(dir, true);

            // When the only part is unreadable, there is nothing to put together.
            dir = Stopped(root, new byte[100]);
            Assert.Equal("the parts could not be put together",
                new StopDelivery(new Mp4PartProbe(), new Mp4SessionAssembler()).Deliver(dir, save, "Clip").Error);
        }
        finally { Directory.Delete(root, true); }
    }
}
