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
}
