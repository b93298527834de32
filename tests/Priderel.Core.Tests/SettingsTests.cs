using Priderel.Core;

namespace Priderel.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void A_first_start_gets_the_defaults_and_saved_settings_load_back()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // An empty folder gives the defaults.
        var first = AppSettings.Load(dir);
        Assert.Equal((3, true, FrameRate.Default, null), (first.RecordCountdown, first.ShowInTaskbar, first.Fps, first.Language));
        Assert.Empty(first.CameraLatency);
        first.Language = "es";
        first.Area = [1, 2, 3, 4];
        first.CameraLatency["cam"] = new CameraDelay(120, "clap");
        // Save writes to the folder that Load read from, so a second Load sees these values.
        first.Save();
        var again = AppSettings.Load(dir);
        Assert.Equal("es", again.Language);
        Assert.Equal([1, 2, 3, 4], again.Area);
        Assert.Equal(new CameraDelay(120, "clap"), again.CameraLatency["cam"]);
        // A file that cannot be read starts from the defaults again.
        File.WriteAllText(Path.Combine(dir, LibraryBackup.SettingsFile), "{not json");
        Assert.Null(AppSettings.Load(dir).Language);
        Directory.Delete(dir, true);
    }
}
