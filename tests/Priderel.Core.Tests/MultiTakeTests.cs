using Priderel.Core;

namespace Priderel.Core.Tests;

public sealed class MultiTakeTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, and Dispose deletes it with everything in it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(root, true);

    static TakeSource Window(string exe, TakeAudio? audio = null) =>
        TakeSource.New(TakeKind.Window) with { AppKey = exe, App = MultiTake.AppLabel(exe), Audio = audio };

    [Fact]
    public void A_takes_files_are_numbered_without_the_camera_and_named_after_its_folder()
    {
        TakeSource[] sources = [TakeSource.New(TakeKind.Screen), TakeSource.New(TakeKind.Camera), Window("chrome.exe")];
        Directory.CreateDirectory(Path.Combine(root, "Talk"));
        // A "Talk" folder already exists, so the take is given the next free name, "Talk 2".
        var folder = MultiTake.FolderName(root, "Talk");
        Assert.Equal("Talk 2", folder);
        // The camera gets no number, so the screen and the window are numbered 1 and 2 even though
        // the camera sits between them.
        Assert.Equal([1, null, 2], MultiTake.FileNumbers(sources));
        var names = MultiTake.FileNames(folder, sources, s => s.App.Length > 0 ? s.App : "Ekraan", "kaamera");
        Assert.Equal(["Talk 2 1 Ekraan", "Talk 2 kaamera", "Talk 2 2 Chrome"], names);
    }

    [Fact]
    public void Each_app_is_heard_in_one_file_and_file_one_hears_the_rest()
    {
        TakeSource[] sources = [TakeSource.New(TakeKind.Screen) with { Mic = true }, Window("chrome.exe"), Window("Chrome.exe"),
            TakeSource.New(TakeKind.Area) with { Area = new(0, 0, 10, 10) }, Window("zoom.exe", TakeAudio.None), Window("vlc.exe", TakeAudio.Only("zoom.exe"))];
        var (routes, notices) = MultiTake.Routes(sources, MultiTake.AppLabel);

        var fileOne = MultiTake.Loopback(routes[0]);
        Assert.True(fileOne is { All: true, Rest: true, Include: [] });
        // "chrome.exe" and "Chrome.exe" end up as one excluded entry, so app keys are matched
        // without regard to case.
        Assert.Equal(["chrome.exe", "zoom.exe"], fileOne.Excluded);
        Assert.True(routes[0].Mic);
        // The second Chrome window is Off because the first one already carries that app's sound.
        // Zoom is Off because it asked for no audio.
        Assert.Equal([TakeSoundLine.AllExcept, TakeSoundLine.Window, TakeSoundLine.Off, TakeSoundLine.Off, TakeSoundLine.Off, TakeSoundLine.Selected],
            sources.Select((s, i) => MultiTake.SoundLine(s, routes[i])));
        Assert.Equal([
            new(TakeNoticeKind.SystemDuplicated, "Chrome", 2, 3),
            new(TakeNoticeKind.EverythingOnFileOne, "", 1, 4),
            new TakeNotice(TakeNoticeKind.AppOverlap, "Zoom", 0, 6)], notices);
        // An Area source with no rectangle set makes the whole set not ready.
        Assert.False(MultiTake.Ready([.. sources, TakeSource.New(TakeKind.Area)]));
        Assert.Equal("", MultiTake.AppLabel("explorer.exe"));
    }
}
