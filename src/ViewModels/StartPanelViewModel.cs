using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using SimpleStart.Models;
using SimpleStart.Services;

namespace SimpleStart.ViewModels;

public sealed class StartPanelViewModel : INotifyPropertyChanged
{
    // Layout measurements. The grid content area is GridContentWidth × ViewportHeight; the panel adds
    // its chrome (padding + power row) around it. Cell size scales with the column count.
    public const double GridContentWidth = 576;     // MinCols × 144
    public const int MinCols = 4, MaxCols = 10;
    public const int MinVisibleRows = 3, MaxVisibleRows = 8;

    public int Cols { get; }        // columns currently in use
    public int VisibleRows { get; }
    public double CellW { get; }    // square tiles: CellW == CellH
    public double CellH { get; }
    public double IconSize { get; }
    public double ViewportHeight => VisibleRows * CellH;  // scroll-area height
    private double _canvasHeight;
    private int _refreshGen;
    public double IconInitialFontSize => System.Math.Round(IconSize * 0.4);
    public double FolderBoxSize => IconSize;   // requested folder box = same size as an icon

    // The 2×2 mosaic inside a folder box. Deliberately a little smaller than the icon box, and snapped
    // to an integer page-pixel so the gaps keep their width and the grid lines up at any box size.
    public double FolderMosaicSize => System.Math.Round(FolderBoxSize * 0.82);

    // The mini icons inside a folder's slot: the mosaic's half-cell (Floor, integer → no seam) minus a
    // 3px gap, so the breathing room is the same at every slot size, and they never clip.
    public double MiniIconSize => System.Math.Max(6, System.Math.Floor(FolderMosaicSize / 2) - 3);

    // Name label under a slot: size scales with the slot (9–13px), box holds two lines.
    public double LabelFontSize => System.Math.Clamp(System.Math.Round(CellW * 0.125), 9, 13);
    /// <summary>
    /// 2.7 × the font size fits two text lines plus line spacing, for example 12px font giving a
    /// 32px box.
    /// </summary>
    public double LabelMaxHeight => System.Math.Round(LabelFontSize * 2.7);
    public string UserName { get; }
    public System.Windows.Media.ImageSource? Avatar { get; }
    public string Initials { get; }
    public System.Windows.Media.Brush? ProfileBrush { get; }
    public bool ShowProfile { get; }
    public bool ShowPower { get; }
    public bool UpdatePending { get; private set; }
    public bool AppUpdatePending { get; private set; }
    public bool PowerDotVisible => UpdatePending || AppUpdatePending;
    public string PowerRestartText => Loc.Instance[UpdatePending ? "Power.UpdateRestart" : "Power.Restart"];
    public string PowerShutdownText => Loc.Instance[UpdatePending ? "Power.UpdateShutdown" : "Power.Shutdown"];
    public string AppUpdateText => string.Format(Loc.Instance["Power.UpdateApp"], Loc.Instance["App.Title"]);

    /// Re-reads the pending-update state live (for the yellow dot).
    public void RefreshUpdateStatus()
    {
        bool os = UpdateStatus.RebootPendingForUpdate();
        bool app = Updater.Pending != null;
        // Change events fire only when either flag actually changed. Both texts depend on
        // UpdatePending and are re-announced together.
        if (os == UpdatePending && app == AppUpdatePending) return;
        UpdatePending = os; AppUpdatePending = app;
        Notify(nameof(UpdatePending)); Notify(nameof(AppUpdatePending)); Notify(nameof(PowerDotVisible));
        Notify(nameof(PowerRestartText)); Notify(nameof(PowerShutdownText)); Notify(nameof(AppUpdateText));
    }
    public ICommand LaunchCommand { get; }
    public ICommand PowerCommand { get; }
    public ICommand QuickLinkCommand { get; }
    public ICommand SwitchProfileCommand { get; }
    public event Action? RequestHide;

    public double CanvasWidth => Cols * CellW;
    public double CanvasHeight
    {
        get => _canvasHeight;
        private set { if (_canvasHeight == value) return; _canvasHeight = value; Notify(nameof(CanvasHeight)); }
    }

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        // A null value becomes "", so IsSearching can always call Trim without a null check.
        set { var v = value ?? ""; if (v == _searchText) return; _searchText = v; Notify(nameof(SearchText)); Refresh(); }
    }

    private bool IsSearching => _searchText.Trim().Length > 0;
    public bool CanReorder => !IsSearching;
    public string Header => Loc.Instance[IsSearching ? "Results.Header" : "Pinned.Header"];
    public bool ShowEmptyHint => !IsSearching && Pinned.Count == 0;
    public bool ShowSearch { get; }
    public bool CatalogReady { get; }

    private readonly Dictionary<string, AppEntry> _byId = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<AppEntry> _all = new();          // full catalog (A–Z)
    public ObservableCollection<TileItem> Pinned { get; } = new();
    public ObservableCollection<TileItem> VisibleTiles { get; } = new();
    public ObservableCollection<QuickLinkVm> QuickLinks { get; } = new();
    public List<ProfileVm> ProfileItems { get; } = new();

    public StartPanelViewModel()
    {
        var s = SettingsService.Instance.Current;
        ShowProfile = s.ShowProfile;
        ShowPower = s.ShowPowerButtons;
        ShowSearch = s.ShowSearchBox;
        Cols = System.Math.Clamp(s.GridColumns, MinCols, MaxCols);
        VisibleRows = System.Math.Clamp(s.GridRows, MinVisibleRows, MaxVisibleRows);
        // Width is fixed at 576, so cells shrink as columns grow: 4 cols give 144px cells and 72px
        // icons, while 10 cols give 57.6px cells and 26px icons.
        CellW = GridContentWidth / Cols;       // square tiles: width == height
        CellH = CellW;
        IconSize = System.Math.Round(CellW * 0.46);  // icon box; grows/shrinks with the cell
        _canvasHeight = VisibleRows * CellH;
        var prof = Profiles.Current;
        // Only the "default" profile shows the signed-in user's avatar; other profiles show
        // initials on a coloured circle.
        bool isDefault = prof.Id == "default";
        UserName = prof.Name;
        Avatar = isDefault ? UserInfo.Avatar : null;
        Initials = InitialsOf(prof.Name);
        ProfileBrush = BrushFrom(prof.Color);
        foreach (var p in Profiles.All)
            ProfileItems.Add(new ProfileVm
            {
                Id = p.Id, Name = p.Name, Initials = InitialsOf(p.Name),
                CircleBrush = BrushFrom(p.Color),
                Avatar = p.Id == "default" ? UserInfo.Avatar : null,
                IsActive = p.Id == prof.Id,
                CanDelete = Profiles.CanDelete(p.Id)
            });

        // Catalog: each installed app appears once by AppID (the first display name wins).
        int added = 0;
        foreach (var (name, appId) in AppCatalog.EnumerateCached())
        {
            if (_byId.ContainsKey(appId)) continue;
            var entry = new AppEntry { Name = name, AppId = appId };
            _all.Add(entry);
            _byId[appId] = entry;
            added++;
        }
        // CatalogReady is true only if the installed-app scan yielded at least one entry. System
        // tools and commands added below don't count, so a failed scan still leaves Save()
        // disabled.
        CatalogReady = added > 0;    // false → scan failed; a Save() would wipe the saved pins

        foreach (var (name, appId, kw) in SystemTools.Enumerate())
        {
            if (_byId.ContainsKey(appId)) continue;
            var entry = new AppEntry { Name = name, AppId = appId, Keywords = kw };
            _all.Add(entry);
            _byId[appId] = entry;
        }
        foreach (var (name, appId, kw) in SystemCommands.Enumerate())
        {
            if (_byId.ContainsKey(appId)) continue;
            var entry = new AppEntry { Name = name, AppId = appId, Keywords = kw };
            _all.Add(entry);
            _byId[appId] = entry;
        }

        _all.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

        LoadPins();

        LaunchCommand = new RelayCommand(p => { if (p is AppEntry a) Launch(a); });
        PowerCommand = new RelayCommand(p => { if (p is string k) Power(k); });
        QuickLinkCommand = new RelayCommand(p =>
        {
            if (p is not string key) return;
            if (key == "WidgetCatalog")
            {
                (System.Windows.Application.Current as App)?.OpenWidgetCatalog();
                RequestHide?.Invoke();
            }
            else
            {
                QuickLaunch.Open(key);
                RequestHide?.Invoke();
            }
        });
        SwitchProfileCommand = new RelayCommand(p =>
        {
            if (p is string id) (System.Windows.Application.Current as App)?.SwitchProfile(id);
        });
        BuildQuickLinks(s);
        UpdatePending = UpdateStatus.RebootPendingForUpdate();
        AppUpdatePending = Updater.Pending != null;
        Refresh();
    }

    public void CreateProfileAndSwitch(string name)
    {
        var p = Profiles.Create(name);
        (System.Windows.Application.Current as App)?.SwitchProfile(p.Id);
    }
    public void RenameProfile(string id, string name) => Profiles.Rename(id, name);
    public void DeleteProfile(string id) => Profiles.Delete(id);

    private static string InitialsOf(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "?";
        // Initials take the first letter of the first two space-separated words, so "ada lovelace"
        // gives "AL". An empty or blank name gives "?".
        string s = char.ToUpperInvariant(parts[0][0]).ToString();
        if (parts.Length > 1) s += char.ToUpperInvariant(parts[1][0]);
        return s;
    }

    private static System.Windows.Media.Brush BrushFrom(string hex)
    {
        try
        {
            var b = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }
        catch { return System.Windows.Media.Brushes.Gray; }
    }

    private void LoadPins()
    {
        var nodes = PinStore.Load();
        bool hasSlots = nodes.Any(n => n.Slot > 0);   // saved order present
        int flow = 0;                                  // fallback order when no slots
        foreach (var n in nodes)
        {
            TileItem? tile = null;
            if (n.Kind == "folder")
            {
                var f = new FolderEntry { Name = n.Name ?? Loc.Instance["Folder.Default"] };
                foreach (var id in n.AppIds ?? new List<string>())
                    if (_byId.TryGetValue(id, out var app)) { app.IsPinned = true; f.Items.Add(app); }
                // A folder keeps folder form only with two or more resolvable apps. With one it
                // becomes that plain app, and with none (all ids unknown) it is dropped. Apps
                // missing from the catalog are silently left out.
                if (f.Items.Count >= 2) tile = f;
                else if (f.Items.Count == 1) tile = f.Items[0];   // folder shrank → just the app
            }
            else if (n.Kind == "path" && !string.IsNullOrWhiteSpace(n.Path))
            {
                tile = new FolderShortcut
                {
                    Path = n.Path,
                    Name = string.IsNullOrWhiteSpace(n.Name) ? FolderNameFromPath(n.Path) : n.Name
                };
            }
            else if (n.AppId != null && _byId.TryGetValue(n.AppId, out var app))
            {
                app.IsPinned = true;
                tile = app;
            }
            if (tile == null) continue;
            tile.Slot = hasSlots ? n.Slot : flow;
            // Safety against colliding saved slots: take the next free one.
            while (Pinned.Any(t => t.Slot == tile.Slot)) tile.Slot++;
            Pinned.Add(tile);
            flow++;
        }
        ReflowIntoGrid();
    }

    /// Lightweight "smart grid": the grid shows capacity = Cols × VisibleRows; your slots are the
    /// source of truth, so a smaller grid just hides the overflow (nothing is removed) and a bigger
    /// one brings it back. If apps were dropped on load (the grid is smaller than the order), they get
    /// the first free slot **in the grid** — never an invisible slot below that blocks the rest.
    private void ReflowIntoGrid()
    {
        int capacity = Cols * VisibleRows;
        // Overflow tiles are handled in ascending slot order, so their relative order survives.
        // Each one takes the lowest free in-grid slot. When the grid is full, FirstFreeSlotInGrid
        // returns -1 and the tile keeps its hidden slot rather than being removed.
        var overflow = Pinned.Where(t => t.Slot >= capacity).OrderBy(t => t.Slot).ToList();
        if (overflow.Count == 0) return;
        foreach (var t in overflow)
        {
            int free = FirstFreeSlotInGrid();
            t.Slot = free >= 0 ? free : t.Slot;
        }
        // Persisting here happens during construction, so moved slots are written back at once.
        // Save() still refuses when CatalogReady is false.
        Save();
    }

    private int FirstFreeSlotInGrid()
    {
        int capacity = Cols * VisibleRows;
        for (int s = 0; s < capacity; s++)
            if (Pinned.All(t => t.Slot != s)) return s;
        return -1;
    }

    public void Save()
    {
        // If the scan came up empty, every app pin would fail to resolve in LoadPins, and saving
        // would write an almost empty list over the stored pins.
        if (!CatalogReady) return;   // safety: never overwrite pins with an empty catalog scan
        var nodes = new List<PinNode>();
        foreach (var t in Pinned)
        {
            if (t is FolderEntry f)
                nodes.Add(new PinNode
                {
                    Kind = "folder", Slot = f.Slot, Name = f.Name,
                    AppIds = f.Items.Select(i => i.AppId).ToList()
                });
            else if (t is FolderShortcut fs)
                nodes.Add(new PinNode
                {
                    Kind = "path", Slot = fs.Slot, Name = fs.Name, Path = fs.Path
                });
            else if (t is AppEntry a)
                nodes.Add(new PinNode { Kind = "app", Slot = a.Slot, AppId = a.AppId });
        }
        PinStore.Save(nodes);
    }

    public static string FolderNameFromPath(string path)
    {
        try
        {
            string p = path.TrimEnd('\\', '/');
            string? name = System.IO.Path.GetFileName(p);
            // A root like "C:\" has no file name after trimming, so the trimmed path itself ("C:")
            // is returned.
            return string.IsNullOrWhiteSpace(name) ? p : name;
        }
        catch { return path; }
    }

    /// A drawer shortcut pinned to the first free slot. Null → no path / grid full.
    public FolderShortcut? AddFolderShortcut(string path, string? name = null)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        int free = FirstFreeSlotInGrid();
        if (free < 0) return null;
        var fs = new FolderShortcut
        {
            Path = path.Trim(),
            Name = string.IsNullOrWhiteSpace(name) ? FolderNameFromPath(path) : name.Trim(),
            Slot = free
        };
        Pinned.Add(fs);
        Save(); Refresh();
        return fs;
    }

    public void RenameShortcut(FolderShortcut fs, string newName)
    {
        var n = newName?.Trim();
        if (string.IsNullOrWhiteSpace(n)) return;
        fs.Name = n;          // icon layer observes the shortcut (label under the icon refreshes)
        Save();
    }

    public void ChangeShortcutPath(FolderShortcut fs, string newPath)
    {
        if (string.IsNullOrWhiteSpace(newPath)) return;
        fs.Path = newPath.Trim();
        fs.Icon = null;       // re-resolve the icon for the new target (folder ⇄ exe)
        Save(); Refresh();
    }

    public void RemoveShortcut(FolderShortcut fs)
    {
        if (!Pinned.Remove(fs)) return;
        Save(); Refresh();
    }

    public void OpenShortcut(FolderShortcut fs)
    {
        QuickLaunch.OpenPath(fs.Path);
        RequestHide?.Invoke();
    }

    /// Searching shows a flat, scored result grid (same cell as the start grid); idle → pinned tiles.
    private void Refresh()
    {
        // Each refresh takes a new generation number; the async icon loaders compare it on every
        // step and stop once a newer Refresh has started, so stale loops don't keep fetching icons
        // for tiles that are no longer shown.
        int gen = ++_refreshGen;
        var want = new List<TileItem>();
        if (IsSearching)
        {
            var q = _searchText.Trim();
            // Navigation: file-like paths and known folders appear as a launchable first result.
            // A target the catalog already lists shows as that entry.
            if (ShellTargets.TryResolve(q, out var navTitle, out var navTarget))
            {
                // IsSearchOnly marks this entry as transient. TogglePin won't pin it as an app,
                // and it is never added to _byId or _all.
                want.Add(_byId.TryGetValue(navTarget, out var known) ? known
                    : new AppEntry { Name = navTitle, AppId = navTarget, IsSearchOnly = true });
            }
            // Results come from _all, which is sorted A–Z, and are capped at 60 after the optional
            // navigation entry, so at most 61 tiles are shown.
            foreach (var e in _all.Where(a => Matches(a, q) && !want.Contains(a)).Take(60)) want.Add(e);
        }
        else want.AddRange(Pinned);
        SyncVisibleTiles(want);
        Relayout();
        Notify(nameof(Header));
        Notify(nameof(ShowEmptyHint));
        LoadIconsAsync(CollectApps(VisibleTiles), gen);
        LoadShortcutIconsAsync(VisibleTiles.OfType<FolderShortcut>().ToList(), gen);
    }

    /// Brings VisibleTiles to exactly `want` (same items, same order) by moving existing container
    /// VMs rather than swapping the collection — so the slot's ItemsControl container survives.
    private void SyncVisibleTiles(List<TileItem> want)
    {
        var vis = VisibleTiles;
        // With an empty collection, adding in order is enough. Otherwise, removing stale items
        // first and then moving or inserting keeps vis[0..i) equal to want[0..i) after each step.
        if (vis.Count == 0) { foreach (var t in want) vis.Add(t); return; }
        var keep = new HashSet<TileItem>(want);
        for (int i = vis.Count - 1; i >= 0; i--)
            if (!keep.Contains(vis[i])) vis.RemoveAt(i);
        for (int i = 0; i < want.Count; i++)
        {
            var t = want[i];
            if (i < vis.Count && ReferenceEquals(vis[i], t)) continue;
            int src = -1;
            for (int j = i + 1; j < vis.Count; j++)
                if (ReferenceEquals(vis[j], t)) { src = j; break; }
            // Move is used instead of Remove+Insert, so the UI sees a reorder rather than a new
            // item and keeps the existing container.
            if (src >= 0) vis.Move(src, i);     // keeps the same container VM for the slot
            else vis.Insert(i, t);
        }
    }

    private async Task LoadShortcutIconsAsync(List<FolderShortcut> items, int gen)
    {
        foreach (var fs in items)
        {
            if (gen != _refreshGen) return;
            if (fs.Icon != null) continue;
            var path = fs.Path;
            // The path is copied into a local before the background call, so a later
            // ChangeShortcutPath doesn't change which path this call loads.
            var img = await Task.Run(() => IconLoader.GetPathIcon(path));
            // A path changed meanwhile keeps the icon that its own load brings.
            if (img != null && fs.Path == path) fs.Icon = img;
        }
    }

    private static bool Matches(AppEntry a, string q)
    {
        // Keywords are appended to the name so they are searched as well. A single-word query must
        // appear as one substring. A multi-word query also matches when every word appears
        // anywhere, e.g. "note pad" matches "Notepad" only if both words occur.
        var hay = a.Keywords.Length > 0 ? a.Name + " " + a.Keywords : a.Name;
        if (hay.Contains(q, StringComparison.OrdinalIgnoreCase)) return true;
        var words = q.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 2) return false;
        foreach (var w in words)
            if (!hay.Contains(w, StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    public void Relayout()
    {
        int rows = 1;
        bool any = false;
        if (IsSearching)
        {
            int n = 0;
            foreach (var t in VisibleTiles)
            {
                // Search results ignore Slot and flow row by row. With Cols = 6, the 8th result (n
                // = 7) lands at column 1, row 1.
                t.X = (n % Cols) * CellW; t.Y = (n / Cols) * CellH;
                rows = System.Math.Max(rows, n / Cols + 1); any = true; n++;
            }
        }
        else
        {
            foreach (var t in VisibleTiles)
            {
                t.X = (t.Slot % Cols) * CellW; t.Y = (t.Slot / Cols) * CellH;
                rows = System.Math.Max(rows, t.Slot / Cols + 1); any = true;
            }
        }
        // Never smaller than the visible rows; grows to fit the lowest occupied row.
        CanvasHeight = System.Math.Max(VisibleRows, any ? rows : 1) * CellH;
    }

    /// Folder icons aggregate the first 4 apps.
    private static List<AppEntry> CollectApps(IEnumerable<TileItem> tiles)
    {
        var list = new List<AppEntry>();
        foreach (var t in tiles)
        {
            if (t is AppEntry a) list.Add(a);
            else if (t is FolderEntry f) list.AddRange(f.Items.Take(4));
        }
        return list;
    }

    private async Task LoadIconsAsync(List<AppEntry> items, int gen = -1)
    {
        foreach (var entry in items)
        {
            // A gen of -1 (from EnsureIcons) is never cancelled by a newer refresh.
            if (gen >= 0 && gen != _refreshGen) return;   // a newer refresh owns the icons
            if (entry.Icon != null) continue;
            var id = entry.AppId;
            var img = await Task.Run(() => IconLoader.Get(id));
            if (img != null) entry.Icon = img;
        }
    }

    /// <summary>
    /// Fire-and-forget, with no generation, so the load runs to completion even when the view
    /// refreshes.
    /// </summary>
    public void EnsureIcons(IEnumerable<AppEntry> items) => LoadIconsAsync(items.ToList());

    /// Re-fetches missing icons for whatever is visible — apps whose package was still
    /// registering when we first polled get another chance.
    public void RetryMissingIcons()
    {
        LoadIconsAsync(CollectApps(VisibleTiles), _refreshGen);
        LoadShortcutIconsAsync(VisibleTiles.OfType<FolderShortcut>().ToList(), _refreshGen);
    }

    private void Launch(AppEntry entry)
    {
        try { AppCatalog.Launch(entry.AppId); } catch { /* item vanished */ }
        RequestHide?.Invoke();
    }

    // --- Arrangement API ---

    /// Add/remove from pin. Adding picks the first free slot; removing keeps the rest in place.
    public void TogglePin(AppEntry entry)
    {
        if (entry.IsSearchOnly)
        {
            // Only folders make sense as a search-result "pin" → drawer shortcut.
            if (System.IO.Directory.Exists(entry.AppId)) AddFolderShortcut(entry.AppId, entry.Name);
            return;
        }
        if (entry.IsPinned) Unpin(entry);
        else { entry.IsPinned = true; entry.Slot = FirstFreeSlot(); Pinned.Add(entry); }
        Save(); Refresh();
    }

    private int FirstFreeSlot()
    {
        int s = 0;
        while (Pinned.Any(t => t.Slot == s)) s++;
        return s;
    }

    private void Unpin(AppEntry a)
    {
        a.IsPinned = false;
        // A top-level app is simply removed. Otherwise the app is searched for inside folders, and
        // only the first folder containing it is changed.
        if (Pinned.Remove(a)) return;
        foreach (var f in Pinned.OfType<FolderEntry>().ToList())
            if (f.Items.Remove(a))
            {
                // A folder never stays with one item. The remaining app takes the folder's slot
                // and list position, and an empty folder is removed.
                if (f.Items.Count == 1)     // folder shrank to one app → it takes the folder's slot
                {
                    var only = f.Items[0]; only.Slot = f.Slot;
                    int i = Pinned.IndexOf(f);
                    if (i >= 0) Pinned[i] = only;
                }
                else if (f.Items.Count == 0) Pinned.Remove(f);
                return;
            }
    }

    public TileItem? TileAtSlot(int slot, TileItem? except = null)
        => Pinned.FirstOrDefault(t => !ReferenceEquals(t, except) && t.Slot == slot);

    /// center = lands on the app's middle (merge into folder) · edges = reorder (take the slot).
    public void HandleDrop(TileItem dragged, int slot, bool isCenter)
    {
        if (IsSearching || slot < 0) return;   // results aren't reorderable
        var target = TileAtSlot(slot, dragged);
        bool needsFullRefresh = false;
        if (target == null)
        {
            // Empty slot — everyone moves there, used or not (same item/slot = nothing to do).
            dragged.Slot = slot;
        }
        else if (isCenter && dragged is AppEntry app && target is AppEntry or FolderEntry)
        {
            MergeInto(app, target);
            needsFullRefresh = true;
        }
        else
        {
            // App/folder drag OR an edge/hover drop onto any slot → plain swap. Nothing is lost.
            (dragged.Slot, target.Slot) = (target.Slot, dragged.Slot);
        }
        Save();
        if (needsFullRefresh) Refresh();
        else Relayout();
    }

    /// Single-app move out of a folder (the slot arbitration already resolved where it lands).
    public void ExtractFromFolder(FolderEntry folder, AppEntry app, int slot)
    {
        if (!folder.Items.Remove(app)) return;
        // A requested slot that is taken or negative falls back to the lowest free slot, so the
        // extracted app never overlaps another tile.
        if (slot < 0 || Pinned.Any(t => t.Slot == slot)) slot = FirstFreeSlot();
        app.Slot = slot;
        app.IsPinned = true;
        if (!Pinned.Contains(app)) Pinned.Add(app);
        if (folder.Items.Count == 1)
        {
            var only = folder.Items[0];
            only.Slot = folder.Slot;
            int i = Pinned.IndexOf(folder);
            if (i >= 0) Pinned[i] = only; else Pinned.Add(only);
        }
        else if (folder.Items.Count == 0) Pinned.Remove(folder);
        Save(); Refresh();
    }

    private void MergeInto(AppEntry app, TileItem occupant)
    {
        if (occupant is FolderEntry f)
        {
            // The dragged app leaves Pinned, and its Slot now refers to nothing until it is
            // extracted again.
            if (!f.Items.Contains(app)) f.Items.Add(app);          // duplicate-id guard: one per app
            Pinned.Remove(app);
            return;
        }
        if (occupant is AppEntry o)                                // occupant + dragged → new folder
        {
            // The new folder inherits the occupant's slot and takes over its list position. The
            // dragged app's old slot becomes free.
            var folder = new FolderEntry { Name = Loc.Instance["Folder.Default"], Slot = o.Slot };
            folder.Items.Add(o);
            folder.Items.Add(app);
            int i = Pinned.IndexOf(o);
            if (i >= 0) Pinned[i] = folder;
            Pinned.Remove(app);
        }
    }

    private void BuildQuickLinks(AppSettings s)
    {
        void Add(bool on, string key, int glyph, string tipKey)
        {
            if (!on) return;
            QuickLinks.Add(new QuickLinkVm { Key = key, GlyphCode = glyph, Tooltip = Loc.Instance[tipKey], Command = QuickLinkCommand });
        }
        Add(s.QuickFileExplorer, "FileExplorer", 0xE8B7, "Quick.FileExplorer");
        Add(s.QuickDocuments, "Documents", 0xE8A5, "Quick.Documents");
        Add(s.QuickDownloads, "Downloads", 0xE896, "Quick.Downloads");
        Add(s.QuickPictures, "Pictures", 0xEB9F, "Quick.Pictures");
        Add(s.QuickMusic, "Music", 0xE8D6, "Quick.Music");
        Add(s.QuickVideos, "Videos", 0xE8B2, "Quick.Videos");
        Add(s.QuickWidgetCatalog, "WidgetCatalog", 0xE71D, "Quick.WidgetCatalog");
        Add(s.QuickSettings, "Settings", 0xE713, "Quick.Settings");
    }

    private void Power(string key)
    {
        switch (key)
        {
            case "lock": PowerActions.Lock(); break;
            case "sleep": PowerActions.Sleep(); break;
            case "restart": PowerActions.Restart(); break;
            case "shutdown": PowerActions.Shutdown(); break;
            case "updateapp": (System.Windows.Application.Current as App)?.StartAppUpdate(); break;
        }
        RequestHide?.Invoke();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}
