/*
 * Drives the start panel's view model through search, pin toggling, drag drops, folder extraction
 * and folder shortcuts, then reads the tiles' slots and pixel positions. Each test rewrites the
 * grid size and pins.json through Panel before it builds a new view model, so the panels do not
 * share pins. Slots run row by row on a 6-column grid: slot n sits at column n % 6 and row n / 6,
 * and X and Y are those values times 96, so slot 7 is at (96, 96).
 */
using SimpleStart.Models;
using SimpleStart.Services;
using SimpleStart.ViewModels;

namespace SimpleStart.Tests;

/// <summary>
/// The panel's rules through StartPanelViewModel as the panel drives it, over pins saved with
/// PinStore. The installed-app scan is empty here, so the apps are the system commands the view
/// model adds itself, and Save() stays off (CatalogReady is false).
/// </summary>
[Collection("Serial")]
public class StartPanelViewModelTests
{
    /// <summary>
    /// Control panel file names used as app ids; the searches for ethernet, uninstall and wifi find
    /// these entries by keyword.
    /// </summary>
    private const string Net = "ncpa.cpl", Programs = "appwiz.cpl", Sound = "mmsys.cpl", SysProps = "sysdm.cpl";

    /// <summary>A panel over these saved pins on a 6 × 4 grid (96-DIP cells).</summary>
    private static StartPanelViewModel Panel(params PinNode[] pins)
    {
        // The grid size must be set on the shared settings before the view model is constructed.
        var s = SettingsService.Instance.Current;
        s.GridColumns = 6;
        s.GridRows = 4;
        PinStore.Save(pins.ToList());
        return new StartPanelViewModel();
    }

    private static PinNode Pin(string appId, int slot) => new() { Kind = "app", AppId = appId, Slot = slot };

    private static AppEntry Pinned(StartPanelViewModel vm, string appId) =>
        vm.Pinned.OfType<AppEntry>().Single(a => a.AppId == appId);

    /// <summary>Types a query and returns the result with this id, as the panel shows it.</summary>
    private static AppEntry Result(StartPanelViewModel vm, string query, string appId)
    {
        vm.SearchText = query;
        return vm.VisibleTiles.OfType<AppEntry>().Single(a => a.AppId == appId);
    }

    [Fact]
    public void Pin_takes_the_first_free_slot_and_unpin_leaves_the_rest_in_place()
    {
        // Trace: Sound holds slot 1. Pinning Net takes 0, the lowest free slot, and Programs then
        // takes 2. Unpinning Net leaves 0 empty and moves no other tile.
        var vm = Panel(Pin(Sound, 1));
        // The file as written by Panel, compared again at the end.
        string saved = File.ReadAllText(Path.Combine(Profiles.DataDir, "pins.json"));
        Assert.False(vm.CatalogReady);

        var net = Result(vm, "ethernet", Net);
        vm.TogglePin(net);
        var programs = Result(vm, "uninstall", Programs);
        vm.TogglePin(programs);
        vm.SearchText = "";

        Assert.True(net.IsPinned);
        Assert.Equal((0, 2), (net.Slot, programs.Slot));
        Assert.Equal(3, vm.VisibleTiles.Count);

        vm.TogglePin(net);

        Assert.False(net.IsPinned);
        Assert.DoesNotContain(net, vm.VisibleTiles);
        Assert.Equal((1, 2), (Pinned(vm, Sound).Slot, programs.Slot));
        // An empty scan never writes over the saved pins.
        Assert.Equal(saved, File.ReadAllText(Path.Combine(Profiles.DataDir, "pins.json")));
    }

    [Fact]
    public void Edge_drop_swaps_and_an_empty_slot_takes_the_tile()
    {
        var vm = Panel(Pin(Net, 0), Pin(Sound, 1));
        var net = Pinned(vm, Net);
        var sound = Pinned(vm, Sound);

        // An edge drop onto an occupied slot swaps the two tiles, so Net moves to 96 and Sound to
        // 0.
        vm.HandleDrop(net, 1, isCenter: false);

        Assert.Equal((1, 0), (net.Slot, sound.Slot));
        Assert.Equal((96d, 0d), (net.X, sound.X));

        // Slot 7 is empty, so the tile simply moves there: column 1, row 1.
        vm.HandleDrop(sound, 7, isCenter: false);

        Assert.Equal(7, sound.Slot);
        Assert.Equal((96d, 96d), (sound.X, sound.Y));
    }

    [Fact]
    public void Centre_drop_makes_a_folder_at_the_occupants_slot_and_fills_it()
    {
        var vm = Panel(Pin(Net, 0), Pin(Sound, 3), Pin(Programs, 5));
        var net = Pinned(vm, Net);
        var sound = Pinned(vm, Sound);
        var programs = Pinned(vm, Programs);

        // The folder takes the target slot 3 and lists the occupant before the dropped tile. The
        // dragged tile's old slot 0 becomes empty, and the folder gets the localized default name.
        vm.HandleDrop(net, 3, isCenter: true);

        var folder = Assert.Single(vm.Pinned.OfType<FolderEntry>());
        Assert.Equal(3, folder.Slot);
        Assert.Equal(new[] { sound, net }, folder.Items);
        Assert.Null(vm.TileAtSlot(0));
        Assert.Equal(Loc.Instance["Folder.Default"], folder.Name);

        // A centre drop onto an existing folder appends the tile to it.
        vm.HandleDrop(programs, 3, isCenter: true);

        Assert.Equal(new[] { sound, net, programs }, folder.Items);
        Assert.Equal(new TileItem[] { folder }, vm.VisibleTiles);
    }

    [Fact]
    public void Taking_the_last_but_one_app_out_dissolves_the_folder()
    {
        // Trace: SysProps holds 0 and the folder holds 2. Net asks for 0, which is taken, so it
        // gets 1. Once Sound leaves, one app remains; the folder dissolves and Programs takes the
        // folder's slot 2.
        var vm = Panel(Pin(SysProps, 0),
            new PinNode { Kind = "folder", Slot = 2, Name = "Tools", AppIds = new() { Net, Sound, Programs } });
        var folder = Assert.Single(vm.Pinned.OfType<FolderEntry>());
        var net = folder.Items[0];
        var sound = folder.Items[1];
        var programs = folder.Items[2];

        // A taken slot falls back to the lowest free one.
        vm.ExtractFromFolder(folder, net, 0);

        Assert.Equal(1, net.Slot);
        Assert.Contains(folder, vm.Pinned);

        vm.ExtractFromFolder(folder, sound, 9);

        Assert.Equal(9, sound.Slot);
        Assert.DoesNotContain(folder, vm.Pinned);
        Assert.Equal(2, programs.Slot);
        Assert.Contains(programs, vm.VisibleTiles);
    }

    [Fact]
    public void Pin_past_the_grids_capacity_reflows_into_it()
    {
        // 6 × 4 holds slots 0..23.
        var vm = Panel(Pin(Net, 0), Pin(Sound, 30), Pin(Programs, 25));

        // Only slots 0 to 23 fit. Out-of-range pins are packed into free slots in order of their
        // old slot: Net 0, then 25 becomes 1 and 30 becomes 2. The canvas is 4 rows of 96.
        Assert.Equal((0, 1, 2), (Pinned(vm, Net).Slot, Pinned(vm, Programs).Slot, Pinned(vm, Sound).Slot));
        Assert.Equal(4 * 96d, vm.CanvasHeight);
    }

    [Fact]
    public void Search_finds_an_app_by_a_keyword_and_leaves_the_slots_alone()
    {
        // Net is pinned at slot 4, so its X of 0 during search shows that results are laid out
        // from the first cell.
        var vm = Panel(Pin(Net, 4), Pin(Sound, 0));
        var net = Pinned(vm, Net);

        vm.SearchText = "wifi";

        Assert.Equal(new TileItem[] { net }, vm.VisibleTiles);
        Assert.Equal((0d, 0d), (net.X, net.Y));
        Assert.Equal(Loc.Instance["Results.Header"], vm.Header);
        Assert.False(vm.CanReorder);
        // Ignored because CanReorder is false during search; Net's slot remains 4.
        vm.HandleDrop(net, 2, isCenter: false);     // results do not reorder

        // A typed target that the catalog lists shows as its entry.
        vm.SearchText = "shell:startup";
        Assert.False(Assert.Single(vm.VisibleTiles.OfType<AppEntry>()).IsSearchOnly);

        vm.SearchText = "";

        // Clearing the search restores the slot layout: slot 4 is at 4 × 96 = 384.
        Assert.Equal(4, net.Slot);
        Assert.Equal(4 * 96d, net.X);
        Assert.Equal(2, vm.VisibleTiles.Count);
    }

    [Fact]
    public void Folder_shortcut_is_added_at_the_first_free_slot_and_removed()
    {
        var dir = Directory.CreateTempSubdirectory("Projects").FullName;
        var vm = Panel(Pin(Net, 0));

        // A trailing separator must not empty the name; the shortcut takes slot 1, the first free
        // one. Blank text gives null.
        var fs = vm.AddFolderShortcut(dir + "/");

        Assert.NotNull(fs);
        Assert.Equal((1, Path.GetFileName(dir)), (fs.Slot, fs.Name));
        Assert.Contains(fs, vm.VisibleTiles);
        Assert.Null(vm.AddFolderShortcut("  "));

        vm.RemoveShortcut(fs);

        Assert.DoesNotContain(fs, vm.Pinned);
        Assert.DoesNotContain(fs, vm.VisibleTiles);
        // The temporary folder is deleted only if every assert passes.
        Directory.Delete(dir);
    }
}
