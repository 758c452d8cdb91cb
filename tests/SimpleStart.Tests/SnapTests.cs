/*
 * Tests SnapLayout's geometry over a binary tree of SnapNode and SnapStore's per-monitor
 * persistence. A split node divides its rectangle at Ratio between A and B, and the leaves become
 * regions whose Contains is half-open. SnapStore keeps one layout per monitor name in snap.json
 * under the active profile, so its tests switch profiles and restore the default in finally.
 */
using SimpleStart.Services;
using SimpleStart.Snap;
using static SimpleStart.Services.Native;

namespace SimpleStart.Tests;

[Collection("Serial")]
public class SnapLayoutTests
{
    // A 1001 x 1001 work area at (100, 10).
    private static readonly RECT Work = new() { Left = 100, Top = 10, Right = 1101, Bottom = 1011 };

    /// <summary>Left column A; right column B split into a top quarter and the rest.</summary>
    private static SnapNode Tree() => new()
    {
        Split = SplitDir.Vertical, Ratio = 0.5,
        A = new SnapNode(),
        B = new SnapNode { Split = SplitDir.Horizontal, Ratio = 0.25, A = new(), B = new() },
    };

    [Fact]
    public void Regions_tile_the_work_area_with_the_remainder_on_B()
    {
        var root = Tree();

        // Trace: 1001 wide at 0.5 gives A 500 and B 501, the odd pixel going to B. B's 1001 height
        // at 0.25 gives 250 on top and 751 below, starting at y 260.
        var (leaves, splits) = SnapLayout.ComputeAll(root, Work);

        Assert.Equal(
            new[] { (100, 10, 500, 1001), (600, 10, 501, 250), (600, 260, 501, 751) },
            leaves.Select(r => (r.X, r.Y, r.W, r.H)));
        Assert.Equal(new[] { root.A, root.B!.A, root.B.B }, leaves.Select(r => r.Leaf));
        // One entry per split node, with its rectangle's width: the root's 1001 and root.B's 501.
        Assert.Equal(new[] { (root, 1001), (root.B, 501) }, splits.Select(s => (s.Node, s.W)));
        // ComputeRegions must give the same leaves as the first half of ComputeAll.
        Assert.Equal(leaves, SnapLayout.ComputeRegions(root, Work));

        // Shared borders and the work area's corner belong to exactly one region; the far edges to none.
        foreach (var (x, y) in new[] { (600, 100), (700, 260), (100, 10), (1100, 1010) })
            Assert.Single(leaves, r => r.Contains(x, y));
        Assert.DoesNotContain(leaves, r => r.Contains(1101, 500) || r.Contains(300, 1011));
    }

    [Fact]
    public void Minimum_size_adds_along_the_split_and_takes_the_larger_across()
    {
        var root = Tree();
        // Ratio is left at its default here; minimum sizes depend only on the tree's shape.
        root.B!.B = new SnapNode { Split = SplitDir.Vertical, A = new(), B = new() };

        // Along a vertical split widths add, and across a horizontal one the larger is taken. B.B
        // is two leaves side by side, 2 min wide, so B is max(1, 2) = 2 and the root is 1 + 2 = 3.
        // Heights: B is 1 + 1 = 2, and the root is max(1, 2) = 2.
        Assert.Equal(3 * SnapLayout.MinRegionPx, SnapLayout.MinWidth(root));
        Assert.Equal(2 * SnapLayout.MinRegionPx, SnapLayout.MinHeight(root));
        Assert.Equal(SnapLayout.MinRegionPx, SnapLayout.MinWidth(new SnapNode()));
    }

    [Fact]
    public void ReplaceNode_swaps_by_reference_in_the_tree_or_at_the_root()
    {
        var layout = new MonitorLayout { Root = Tree() };
        var oldRoot = layout.Root;
        var leaf = new SnapNode();

        // The match is by reference, so a fresh leaf equal in value to A finds nothing, returns
        // false and changes nothing.
        Assert.False(SnapLayout.ReplaceNode(layout, new SnapNode(), leaf));   // equal to A, not A
        Assert.True(oldRoot.B!.A!.IsLeaf && oldRoot.A!.IsLeaf);

        // Replacing the whole right column with one leaf leaves two regions.
        Assert.True(SnapLayout.ReplaceNode(layout, oldRoot.B, leaf));
        Assert.Same(leaf, layout.Root.B);
        Assert.Equal(2, SnapLayout.ComputeRegions(layout.Root, Work).Count);

        // When the target is the root, the layout's Root itself is replaced.
        Assert.True(SnapLayout.ReplaceNode(layout, oldRoot, leaf));
        Assert.Same(leaf, layout.Root);
    }
}

[Collection("Serial")]
public class SnapStoreTests
{
    /// <summary>
    /// Evaluated on each use, so it follows Profiles.DataDir after a profile switch.
    /// </summary>
    private static string FilePath => Path.Combine(Profiles.DataDir, "snap.json");

    [Fact]
    public void Per_monitor_layouts_are_saved_and_read_back_from_the_active_profile()
    {
        var store = SnapStore.Instance;
        // The store is a singleton, so layouts left by earlier tests are cleared first.
        store.Config.Active.Clear();
        store.GetOrCreateActive(@"\\.\DISPLAY1", 1920, 1040).Root =
            new SnapNode { Split = SplitDir.Vertical, Ratio = 0.6, A = new(), B = new() };
        store.GetOrCreateActive(@"\\.\DISPLAY2", 1280, 984);
        store.Save();
        var other = Profiles.Create("Snap");
        try
        {
            Profiles.SetActive(other.Id);
            store.Load();
            Assert.Empty(store.Config.Active);

            Profiles.SetActive("default");
            store.Load();
            // The 800 x 600 passed here is ignored: an existing layout keeps the size it was
            // created with, 1920 x 1040.
            var one = store.GetOrCreateActive(@"\\.\DISPLAY1", 800, 600);
            Assert.Equal((1920, 1040, SplitDir.Vertical, 0.6), (one.Width, one.Height, one.Root.Split, one.Root.Ratio));
            Assert.True(store.GetOrCreateActive(@"\\.\DISPLAY2", 0, 0).Root.IsLeaf);
            Assert.Equal(2, store.Config.Active.Count);
            // SplitDir is written by name.
            Assert.Contains("\"Vertical\"", File.ReadAllText(FilePath));
        }
        finally
        {
            Profiles.SetActive("default");
            Profiles.Delete(other.Id);
        }
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void Unreadable_file_gives_the_default_layout(string content)
    {
        Directory.CreateDirectory(Profiles.DataDir);
        File.WriteAllText(FilePath, content);

        SnapStore.Instance.Load();

        Assert.Empty(SnapStore.Instance.Config.Active);
        var layout = SnapStore.Instance.GetOrCreateActive("M", 1920, 1040);
        var work = new RECT { Right = 1920, Bottom = 1040 };
        var region = Assert.Single(SnapLayout.ComputeRegions(layout.Root, work));
        Assert.Equal((0, 0, 1920, 1040), (region.X, region.Y, region.W, region.H));
    }
}
