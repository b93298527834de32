using Priderel.Core;

namespace Priderel.Core.Tests;

public class LegacyNameTests
{
    [Theory]
    [InlineData("\"C:\\Apps\\Priderel.exe\" --tray", "\"C:\\Apps\\New.exe\"")]
    [InlineData("C:\\Apps\\Priderel.exe --tray", "\"C:\\Apps\\New.exe\"")]
    [InlineData("\"C:\\Other\\Priderel.exe\"", null)]
    [InlineData("\"C:\\Apps\\Something.exe\"", null)]
    [InlineData(null, null)]
    public void The_login_command_moves_to_the_new_exe_only_from_the_legacy_one_in_the_same_folder(string? had, string? expected) =>
        Assert.Equal(expected, LegacyName.MigratedLoginCommand(had, "C:\\Apps\\New.exe"));

    [Fact]
    public void The_old_folder_beside_the_save_folder_named_as_the_app_is_moved_to_it_or_kept_when_both_exist()
    {
        var videos = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var root = Path.Combine(videos, UiCatalog.ProductName);
            var old = Path.Combine(videos, LegacyName.Legacy);
            Directory.CreateDirectory(Path.Combine(old, ".sessions", "take"));
            Assert.Equal(old, LegacyName.LegacySibling(root));
            Assert.Equal(LegacyName.Outcome.Moved, LegacyName.MigrateFolder(root, old, DateTime.UtcNow).Outcome);
            Assert.True(Directory.Exists(Path.Combine(root, ".sessions", "take")));

            // An old folder made again beside the new one is left alone; its own sessions are still recovered.
            Directory.CreateDirectory(Path.Combine(old, ".sessions", "later"));
            var both = LegacyName.MigrateFolder(root, old, DateTime.UtcNow);
            Assert.Equal((LegacyName.Outcome.BothExist, root), (both.Outcome, both.Root));
            Assert.Equal([Path.Combine(old, ".sessions")], both.LegacySessionRoots);
        }
        finally { Directory.Delete(videos, true); }
    }
}
