/*
 * Tests the pin file store, the parsing of typed text into shell targets, and the check that
 * separates shell commands from app ids, all through static calls. PinStore reads and writes
 * pins.json in the active profile's folder, so its tests and the target tests share the serial
 * collection. AppCatalogTests use no shared state and run outside it.
 */
using SimpleStart.Models;
using SimpleStart.Services;

namespace SimpleStart.Tests;

[Collection("Serial")]
public class PinStoreTests
{
    [Fact]
    public void Pins_round_trip_in_the_profile_folder()
    {
        var nodes = new List<PinNode>
        {
            new() { Kind = "app", Slot = 0, AppId = "Microsoft.WindowsCalculator_8wekyb3d8bbwe!App" },
            new() { Kind = "folder", Slot = 3, Name = "Tools", AppIds = new() { "a", "b" } },
            new() { Kind = "path", Slot = 5, Name = "Projects", Path = @"D:\Projects" },
        };

        // Each kind must keep its own fields: AppId for app, AppIds in order for folder, and Slot,
        // Name and Path for path.
        PinStore.Save(nodes);
        var back = PinStore.Load();

        Assert.True(File.Exists(Path.Combine(Profiles.DataDir, "pins.json")));
        Assert.Equal(new[] { "app", "folder", "path" }, back.Select(n => n.Kind));
        Assert.Equal(nodes[0].AppId, back[0].AppId);
        Assert.Equal(new[] { "a", "b" }, back[1].AppIds);
        Assert.Equal((5, "Projects", @"D:\Projects"), (back[2].Slot, back[2].Name, back[2].Path));
    }

    [Fact]
    public void Corrupt_file_gives_no_pins()
    {
        Directory.CreateDirectory(Profiles.DataDir);
        // A truncated array; Load must return an empty list rather than throw.
        File.WriteAllText(Path.Combine(Profiles.DataDir, "pins.json"), "[ { \"Kind\": ");

        Assert.Empty(PinStore.Load());
    }
}

[Collection("Serial")]
public class ShellTargetsTests
{
    [Fact]
    public void Shell_folder_becomes_a_target()
    {
        // Surrounding spaces are trimmed, and both outputs are the trimmed text.
        Assert.True(ShellTargets.TryResolve("  shell:Downloads ", out var t, out var tg));
        Assert.Equal(("shell:Downloads", "shell:Downloads"), (t, tg));
    }

    /// <summary>
    /// A bare word, shell: with no folder name, and a path on a drive that does not exist must all
    /// fail to resolve.
    /// </summary>
    [Theory]
    [InlineData("notepad")]
    [InlineData("shell:")]
    [InlineData(@"Q:\surely\not\here")]
    public void Plain_words_and_missing_paths_do_not_resolve(string q) =>
        Assert.False(ShellTargets.TryResolve(q, out _, out _));
}

public class AppCatalogTests
{
    [Fact]
    public void Control_panel_commands_go_to_the_shell_and_app_ids_to_the_apps_folder()
    {
        // control.exe command lines and ms-settings: URIs count as shell commands; a packaged app
        // id with ! does not.
        Assert.True(AppCatalog.IsShellCommand("control.exe /name Microsoft.Mouse"));
        Assert.True(AppCatalog.IsShellCommand("ms-settings:display"));
        Assert.False(AppCatalog.IsShellCommand("Microsoft.WindowsCalculator_8wekyb3d8bbwe!App"));
    }
}
