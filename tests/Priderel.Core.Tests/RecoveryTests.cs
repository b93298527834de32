using Priderel.Core;

namespace Priderel.Core.Tests;

public class RecoveryTests
{
    private static string Fixture(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    /// <summary>A session folder holding the fixtures as its parts, in the order given.</summary>
    private static string Session(string root, string name, params string[] fixtures)
    {
        var dir = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        for (var i = 0; i < fixtures.Length; i++) File.Copy(Fixture(fixtures[i]), Path.Combine(dir, PartNames.Make(i + 1)));
        return dir;
    }

    /// <summary>What RecoveryService.RecoverAllAsync does with one root; a held lease is waited for briefly.</summary>
    private static async Task<List<RecoveryResult>> RecoverAll(string root, string save)
    {
        var runner = new RecoveryRunner(new Mp4PartProbe(), new Mp4SessionAssembler()) { LeaseWait = TimeSpan.FromMilliseconds(300) };
        var results = new List<RecoveryResult>();
        foreach (var d in RecoveryScanner.Scan(root)) results.Add(await runner.RecoverAsync(d, save, english: true));
        return results;
    }

    private static double Seconds(Mp4MediaTrack t, int sample) => (double)t.Samples[sample].DecodeTicks / t.Timescale;

    [Fact]
    public async Task RecoveryDeliversEverySessionAndLeavesALeasedOneAlone()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var save = Path.Combine(root, "save");
        var part = Mp4Reader.Read(Fixture("frag-2ch.mp4"));
        var (frames, packets, length) = (part.Video!.Samples.Count, part.Audio.Single().Samples.Count, part.LengthSeconds!.Value);
        // With its manifest: the second part started at 1.5 s, half a second after the first ended.
        var kept = Session(root, "2024-05-01 10.00.00", "frag-2ch.mp4", "frag-2ch.mp4");
        ManifestStore.Save(kept, new Manifest { Parts = [new() { File = "part-0001.mp4" }, new() { File = "part-0002.mp4", StartSeconds = 1.5 }] });
        // Without it: a camera file's session with its take file, a kept stem and a sound file.
        var lost = Session(root, "2024-05-01 10.00.00 (camera)", "frag-2ch.mp4", "frag-2ch.mp4");
        new TakeFile("take", "Take", "Camera", null).Write(lost);
        File.WriteAllBytes(Path.Combine(lost, "stem-01-mic.pcm"), new byte[64]);
        File.WriteAllBytes(Path.Combine(lost, SessionPaths.SoundFileName), new byte[64]);
        // A recording that has just started: leased, its first part still empty.
        var live = Session(root, "2024-05-01 10.05.00");
        ManifestStore.Save(live, new Manifest { Parts = [new() { File = "part-0001.mp4" }] });
        File.WriteAllBytes(Path.Combine(live, "part-0001.mp4"), []);
        try
        {
            List<RecoveryResult> results;
            using (SessionLease.Acquire(live)) results = await RecoverAll(root, save);

            Assert.Equal([Path.Combine(save, "2024-05-01 10.00.00 (recovered).mp4"), Path.Combine(save, "Take", "Camera (recovered).mp4"), null],
                results.Select(r => r.DeliveredPath));
            Assert.Equal([false, true, false], results.Select(r => r.ManifestRebuilt));
            Assert.Equal("a recorder still holds this session", results[2].Error);
            Assert.True(File.Exists(Path.Combine(live, "part-0001.mp4")));
            // The rebuilt manifest lays the second part where the first one ends.
            foreach (var (r, second) in results.Take(2).Zip([1.5, length]))
            {
                var file = Mp4Reader.Read(r.DeliveredPath);
                var (video, audio) = (file.Video!, file.Audio.Single());
                Assert.Equal((2, 2 * frames, 2 * packets), (file.Tracks.Count, video.Samples.Count, audio.Samples.Count));
                Assert.Equal(second + length, file.LengthSeconds!.Value, 3);
                // Picture and sound of the second part start together where the timeline put it.
                Assert.Equal(second, Seconds(video, frames), 3);
                Assert.Equal(second, Seconds(audio, packets), 3);
                Assert.Equal(("recovered", false), (ManifestStore.Load(r.Session)!.State, r.PartsKept));
                Assert.Empty(PartNames.OnDisk(r.Session));
            }
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task ACutPartGivesItsWholeFragmentsAndTheMicrophoneItsDelay()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var dir = Session(root, "2024-05-01 11.00.00", "frag-1ch.mp4");
        var path = Path.Combine(dir, "part-0001.mp4");
        var bytes = File.ReadAllBytes(path);
        // Cut inside the last fragment's media data, as a crash leaves it.
        File.WriteAllBytes(path, bytes[..(bytes.AsSpan().LastIndexOf("mdat"u8) + 100)]);
        ManifestStore.Save(dir, new Manifest { Parts = [new() { File = "part-0001.mp4" }], MicDelaySeconds = 0.25 });
        try
        {
            var file = Mp4Reader.Read((await RecoverAll(root, root)).Single().DeliveredPath);
            var (video, audio) = (file.Video!, file.Audio.Single());
            // Two of three fragments are whole: 10 frames, 2/3 s. The one-channel track is the
            // microphone's: it starts 0.25 s later and stops with the picture, after 20 packets of 1024.
            Assert.Equal((10, 20), (video.Samples.Count, audio.Samples.Count));
            Assert.Equal(0.25, (double)audio.StartOffsetTicks / audio.Timescale, 3);
            Assert.Equal(0.25 + 20 * 1024 / 48000.0, file.LengthSeconds!.Value, 3);
        }
        finally { Directory.Delete(root, true); }
    }
}
