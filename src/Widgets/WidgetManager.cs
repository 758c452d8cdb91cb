using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using SimpleStart.Models;
using SimpleStart.Services;
using SimpleStart.Snap;

namespace SimpleStart.Widgets;

/// <summary>
/// Owns the live widget windows. An "instance" is one live window for a widget
/// type: the type id for the first one, "id#hex" for any extra copies of a
/// multi-instance widget. Instances persist under settings.Widgets keyed by
/// InstanceId.
/// </summary>
public sealed class WidgetManager
{
    /// <summary>
    /// Keys compare case-insensitively, so "Clock" and "clock" name the same instance here and in
    /// settings lookups.
    /// </summary>
    private readonly Dictionary<string, WidgetHost> _hosts = new(System.StringComparer.OrdinalIgnoreCase); // instance -> window
    private Window? _owner;    // the launcher: unpinned widgets are owned by it
    private bool _batchingSave; // while the launcher hides, geometry updates are deferred
    private bool _batchDirty;  // ... and written out in a single Save() when it hides

    private AppSettings S => SettingsService.Instance.Current;

    /// <summary>Base widget type behind an instance id.</summary>
    private static string TypeOf(string instanceId)
    {
        // Everything before the first '#' is the type id, so "clock#a1b2" maps to "clock" and a
        // plain "clock" maps to itself.
        int i = instanceId.IndexOf('#');
        return i < 0 ? instanceId : instanceId[..i];
    }

    /// <summary>
    /// Single-instance widgets always reuse their type id, so adding one twice lands on the same
    /// settings entry and host.
    /// </summary>
    private static string NewInstanceId(IWidget w) =>
        w.AllowMultiple ? w.Id + "#" + System.Guid.NewGuid().ToString("N") : w.Id;

    /// <summary>Create hosts for every enabled instance. Only pinned ones show yet.</summary>
    public void Initialize()
    {
        // Touching the property forces the catalog to load before any ById lookup below.
        _ = WidgetCatalog.All; // resolve catalog (built-ins + packs)
        // snapshot: EnsureHost/ShowOne write to settings, which would throw
        // "Collection was modified" under a live enumerator
        foreach (var (id, st) in new List<KeyValuePair<string, WidgetState>>(S.Widgets))
        {
            // Disabled entries keep their saved state but get no window.
            if (!st.Enabled)
                continue;
            var w = WidgetCatalog.ById(TypeOf(id));
            if (w == null)
                continue;
            // Unpinned hosts are created but stay hidden until the launcher shows them.
            EnsureHost(w, id); // the settings key is the instance id
            if (st.Pinned)
            {
                // Pin must be set before ShowOne, which picks the window owner from IsPinned.
                _hosts[id].SetPinned(true);
                ShowOne(id);
            }
        }
    }

    /// <summary>Launcher window. A different launcher window drops the unpinned widgets owned by the old one.</summary>
    public void SetOwner(Window owner)
    {
        // Re-setting the same owner leaves existing hosts alone.
        if (!ReferenceEquals(_owner, owner))
        {
            // Iterates a copy because entries are removed from _hosts inside the loop.
            foreach (var (id, h) in new List<KeyValuePair<string, WidgetHost>>(_hosts))
            {
                if (h.IsPinned)
                    continue;
                h.Widget.SaveData();
                h.Widget.OnClosed();
                // Close may throw if the window is already closing; the entry is still removed.
                try { h.Close(); } catch { }
                _hosts.Remove(id);
            }
        }
        _owner = owner;
    }

    // ------------------------------------------------------------ instances

    public bool IsEnabled(string widgetId) =>
        S.Widgets.Any(kv => kv.Value.Enabled && TypeOf(kv.Key).Equals(widgetId, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>Ids of all instances of a widget type, in creation order.</summary>
    public IReadOnlyList<string> InstanceIds(string widgetId) =>
        S.Widgets.Keys.Where(k => TypeOf(k).Equals(widgetId, System.StringComparison.OrdinalIgnoreCase)).ToList();

    public bool InstanceEnabled(string instanceId) =>
        S.Widgets.TryGetValue(instanceId, out var st) && st.Enabled;

    /// <summary>User label for an instance, empty when unset.</summary>
    public string InstanceName(string instanceId) =>
        S.Widgets.TryGetValue(instanceId, out var st) ? st.Name ?? "" : "";

    public void RenameInstance(string instanceId, string name)
    {
        // Whitespace-only names are stored as empty, which InstanceName reports as unset.
        GetState(instanceId).Name = string.IsNullOrWhiteSpace(name) ? "" : name.Trim();
        SettingsService.Instance.Save();
    }

    public void SetEnabled(string widgetId, bool enabled)
    {
        var ids = InstanceIds(widgetId);
        if (enabled)
        {
            // With no saved instances, enabling creates the first one from the catalog; an unknown
            // type id does nothing.
            if (ids.Count == 0)
            {
                var w = WidgetCatalog.ById(widgetId);
                if (w != null)
                    AddInstance(w);
            }
            else
            {
                foreach (var id in ids)
                    EnableInstance(id);
            }
        }
        else
        {
            foreach (var id in ids)
                DisableInstance(id);
        }
    }

    public string AddInstance(IWidget w)
    {
        string id = NewInstanceId(w);
        // GetState creates the settings entry, so the new id exists before the host and its data
        // callbacks do.
        GetState(id).Enabled = true;
        SettingsService.Instance.Save();
        EnsureHost(w, id);
        // Only shown right away if the launcher is up; otherwise it waits for ShowAll.
        if (_owner?.IsVisible == true)
            ShowOne(id);
        return id;
    }

    public void DisableInstance(string instanceId)
    {
        GetState(instanceId).Enabled = false;
        if (_hosts.TryGetValue(instanceId, out var h))
        {
            // Geometry is saved before closing so a later enable restores the same place.
            SaveGeometry(instanceId, h);
            h.Widget.SaveData();
            h.Widget.OnHidden();
            h.Widget.OnClosed();
            try { h.Close(); } catch { }
            _hosts.Remove(instanceId);
        }
        SettingsService.Instance.Save();
    }

    public void EnableInstance(string instanceId)
    {
        var w = WidgetCatalog.ById(TypeOf(instanceId));
        // The entry stays disabled in this case, since nothing is written before this return.
        if (w == null)
            return; // pack not compiled/available right now; keep the saved state
        var st = GetState(instanceId);
        st.Enabled = true;
        SettingsService.Instance.Save();
        EnsureHost(w, instanceId);
        if (st.Pinned)
            _hosts[instanceId].SetPinned(true);
        // Pinned instances show even when the launcher is hidden.
        if (st.Pinned || _owner?.IsVisible == true)
            ShowOne(instanceId);
    }

    /// <summary>Remove an instance and all of its saved state (used for added copies).</summary>
    public void DeleteInstance(string instanceId)
    {
        if (_hosts.TryGetValue(instanceId, out var h))
        {
            h.Widget.OnHidden();
            h.Widget.OnClosed();
            h.Widget.OnDeleted();
            try { h.Close(); } catch { }
            _hosts.Remove(instanceId);
        }
        else
        {
            // Without a live host, a temporary view is built only so the widget can clean up its
            // own stored data.
            try
            {
                var w = WidgetCatalog.ById(TypeOf(instanceId));
                if (w != null)
                {
                    var tmp = w.CreateView();
                    tmp.WidgetId = w.Id;
                    tmp.InstanceId = instanceId;
                    tmp.OnDeleted();
                }
            }
            catch { }
        }
        // Removal happens after OnDeleted so the view can still read its state through the
        // callbacks.
        S.Widgets.Remove(instanceId);
        SettingsService.Instance.Save();
    }

    // ------------------------------------------------------------ show / hide

    /// <summary>Show every enabled instance.</summary>
    public void ShowAll()
    {
        // Checked first because EnsureHost creates windows and wires events even for widgets that
        // end up unused.
        if (!S.Widgets.Any(kv => kv.Value.Enabled))
            return; // nothing to show: don't create/register widgets unnecessarily
        // Copy because EnsureHost and ShowOne can add settings entries during the loop.
        foreach (var (id, st) in new List<KeyValuePair<string, WidgetState>>(S.Widgets))
        {
            if (!st.Enabled)
                continue;
            var w = WidgetCatalog.ById(TypeOf(id));
            if (w == null)
                continue;
            EnsureHost(w, id);
            ShowOne(id);
        }
    }

    /// <summary>
    /// Launcher is about to appear: tell widgets that are not shown yet. Unlike OnShown
    /// this doesn't show the window.
    /// </summary>
    public void PrepareShow()
    {
        if (_hosts.Count == 0)
            return;
        foreach (var h in _hosts.Values)
        {
            if (h.IsVisible)
                continue;
            try { h.Widget.OnPreShow(); } catch { }
        }
    }

    /// <summary>Launcher window hidden: hide widgets that are shown but not pinned.</summary>
    public void HideAll()
    {
        if (_hosts.Count == 0)
            return; // nothing created yet
        // Geometry and data changes from every widget in the loop only set _batchDirty instead of
        // each calling Save.
        _batchingSave = true;
        _batchDirty = false;
        try
        {
        foreach (var (id, h) in _hosts)
        {
            // Pinned widgets stay on screen when the launcher hides.
            if (!h.IsVisible || h.IsPinned || h.IsClosing)
                continue; // a widget animating its own open/close hide is already leaving

            // Maximized bounds are not recorded, so restoring later uses the last normal size.
            if (!h.IsMaximized)
                _batchDirty |= UpdateGeometry(id, h);
            h.Widget.SaveData();
            h.Widget.OnHidden();
            h.PlayClose(() => h.Hide());
        }
        }
        finally
        {
            // Reset in finally so an exception in one widget cannot leave saving deferred.
            _batchingSave = false;
            if (_batchDirty)
                SettingsService.Instance.Save(); // single write for the whole group
            _batchDirty = false;
        }
    }

    public void RefreshTheme()
    {
        foreach (var h in _hosts.Values)
            h.RefreshTheme();
    }

    /// <summary>True if the window is one of the widget windows.</summary>
    public bool IsWidgetWindow(Window? w) => w is WidgetHost h && _hosts.ContainsValue(h);

    /// <summary>True if the HWND belongs to a widget window (used for click-outside hit tests).</summary>
    public bool IsWidgetHwnd(nint hwnd)
    {
        // A zero handle would otherwise match any host whose window is not yet created.
        if (hwnd == System.IntPtr.Zero)
            return false;
        foreach (var h in _hosts.Values)
            if (new WindowInteropHelper(h).Handle == hwnd)
                return true;
        return false;
    }

    /// <summary>True while at least one widget window exists.</summary>
    public bool AnyActive => _hosts.Count > 0;

    /// <summary>A launcher dialog is open.</summary>
    public bool ModalOpen { get; set; }

    /// <summary>Fired when a widget window loses focus.</summary>
    public event System.Action? WidgetDeactivated;

    private void EnsureHost(IWidget w, string instanceId)
    {
        if (_hosts.ContainsKey(instanceId))
            return;
        var view = w.CreateView();
        view.WidgetId = w.Id;
        view.InstanceId = instanceId;
        view.AllowsMultiple = w.AllowMultiple;
        // per-instance state: the same widget type gets its own data blob and size
        view.LoadInstanceData = () => GetState(instanceId).Data;
        view.StoreInstanceData = data =>
        {
            var st = GetState(instanceId);
            // Unchanged data skips the write entirely.
            if (string.Equals(st.Data, data, System.StringComparison.Ordinal))
                return;
            st.Data = data;
            // During HideAll the write is folded into that method's single Save.
            if (_batchingSave)
                _batchDirty = true;
            else
                SettingsService.Instance.Save();
        };
        view.TurnOffRequested += () => DisableInstance(instanceId);
        view.AddInstanceRequested += () => AddInstance(w);
        view.LoadState();

        // Min sizes come from the widget type and bound any restored size below.
        var host = new WidgetHost(view) { MinWidth = w.MinSize.Width, MinHeight = w.MinSize.Height };
        var saved = GetState(instanceId);
        // NaN in settings means no stored size, so the type's default size is used.
        host.Width = double.IsNaN(saved.Width) ? w.DefaultSize.Width : saved.Width;
        host.Height = double.IsNaN(saved.Height) ? w.DefaultSize.Height : saved.Height;
        host.GeometryChanged += () => SaveGeometry(instanceId, host);
        host.WidgetDeactivated += () => WidgetDeactivated?.Invoke();
        host.PinRequested += () => TogglePin(instanceId);
        _hosts[instanceId] = host;
    }

    private void TogglePin(string instanceId)
    {
        if (!_hosts.TryGetValue(instanceId, out var h))
            return;
        var st = GetState(instanceId);
        // The new state comes from the window, not settings, so the two cannot drift apart on
        // repeated toggles.
        st.Pinned = !h.IsPinned;
        h.SetPinned(st.Pinned);
        // The owner follows the pin, as in ShowOne: closing the launcher closes the windows it owns.
        try { h.Owner = st.Pinned ? null : _owner; } catch { }
        SettingsService.Instance.Save();
        // unpinned while the launcher is hidden: hide it along with the launcher
        if (!st.Pinned && (_owner == null || !_owner.IsVisible))
            h.Hide();
    }

    private void ShowOne(string instanceId)
    {
        if (!_hosts.TryGetValue(instanceId, out var host))
            return;

        // An unpinned widget is owned by the launcher; a pinned one has no owner.
        System.Windows.Window? anchor = host.IsPinned ? null : _owner;
        if (!ReferenceEquals(host.Owner, anchor))
        {
            // Assigning Owner can throw, for example when the owner window is closed; the widget
            // then keeps its previous owner.
            try { host.Owner = anchor; } catch { }
        }

        // Positioned before Show so the window does not flash at its old spot. A maximized widget
        // keeps its bounds, as in ReapplyMonitors.
        if (!host.IsMaximized) PositionHost(instanceId, host);
        // A host still playing its close animation is shown again; PlayOpen cancels the pending hide.
        if (!host.IsVisible || host.IsClosing)
        {
            host.Show();
            host.PlayOpen();
            host.Widget.OnShown();
        }
        // Set on every call so a reshown widget comes back above other windows.
        host.Topmost = true;
    }

    private void PositionHost(string instanceId, WidgetHost host)
    {
        var st = GetState(instanceId);
        var monitors = SnapNative.GetMonitors();

        // Migrate the legacy flat X/Y/Screen fields into Screens, using the saved
        // top-left point to decide which monitor an old position belongs to.
        if (st.Screens == null || st.Screens.Count == 0)
        {
            st.Screens = new Dictionary<string, WidgetPos>();
            if (!double.IsNaN(st.X) && !double.IsNaN(st.Y))
            {
                // Casting to int truncates fractional DIPs, which only affects which monitor the
                // point falls on.
                var m = SnapNative.FromPoint((int)st.X, (int)st.Y);
                // A point off every monitor is filed under the primary.
                var key = m?.Key ?? PrimaryKey(monitors);
                st.Screens[key] = new WidgetPos { X = st.X, Y = st.Y, Width = host.Width, Height = host.Height };
                st.Screen = key;
            }
        }

        WidgetPos? pos = null;
        string? posKey = null;
        // Screens is never null here since the block above fills it when empty.
        if (st.Screen is { } cur && MonitorExists(cur, monitors)
            && st.Screens!.TryGetValue(cur, out var curPos))
        {
            // open where the widget last was
            pos = curPos;
            posKey = cur;
        }
        // no memory on the current monitor; fall back to any monitor offering a remembered
        // position, still clamped to the monitor it's being placed on
        if (pos == null)
        {
            // Dictionary order decides which remembered monitor wins when several are connected.
            foreach (var kv in st.Screens!)
            {
                if (!MonitorExists(kv.Key, monitors))
                    continue; // monitor's been unplugged
                pos = kv.Value;
                posKey = kv.Key;
                break;
            }
        }

        if (pos != null)
        {
            if (pos.Width > 0) host.Width = pos.Width;
            if (pos.Height > 0) host.Height = pos.Height;
            host.Left = pos.X;
            host.Top = pos.Y;
            // If it moved off onto a different monitor (e.g. that monitor went away) make sure
            // it still shows up where it'll actually be seen.
            ClampInto(host, WorkAreaDipOf(posKey!, monitors));
            return;
        }

        // never placed on this monitor before: restore the last size if we have one at least
        if (st.Screen != null && st.Screens!.TryGetValue(st.Screen, out var itsLast))
        {
            if (itsLast.Width > 0) host.Width = itsLast.Width;
            if (itsLast.Height > 0) host.Height = itsLast.Height;
        }

        // fall through to the default placement
        var wa = SystemParameters.WorkArea;
        // Each host gets an offset of 0 to 140 DIPs in 28-DIP steps by its index in _hosts, so
        // default-placed widgets don't stack exactly; the 7th wraps back to 0.
        int cascade = new System.Collections.Generic.List<string>(_hosts.Keys).IndexOf(instanceId) % 6 * 28;
        host.Left = wa.Left + (wa.Width - host.Width) / 2 + cascade;
        host.Top = wa.Top + (wa.Height - host.Height) / 2 + cascade;
        var prim = PrimaryKey(monitors);
        // The default spot is recorded under the primary so the next show finds a remembered
        // position.
        st.Screens![prim] = new WidgetPos { X = host.Left, Y = host.Top, Width = host.Width, Height = host.Height };
        // An existing current-monitor key is kept; only a missing one becomes the primary.
        st.Screen ??= prim;
        st.X = host.Left;
        st.Y = host.Top;
        SettingsService.Instance.Save();
    }

    /// <summary>
    /// Re-place widgets when a monitor is plugged or unplugged. Each widget keeps its own
    /// remembered position for the monitor it's on; this pushes that to windows that are
    /// open right now.
    /// </summary>
    public void ReapplyMonitors()
    {
        foreach (var (id, h) in _hosts)
        {
            // Hidden and maximized widgets are skipped; hidden ones are positioned when next
            // shown.
            if (!h.IsVisible || h.IsMaximized)
                continue;
            PositionHost(id, h);
        }
    }

    /// <summary>True while a monitor with this key is connected right now.</summary>
    private static bool MonitorExists(string key, List<SnapNative.MonitorInfo> monitors) =>
        monitors.Any(m => string.Equals(m.Key, key, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>Key of the monitor whose top-left corner is (0,0), else the first one.</summary>
    private static string PrimaryKey(List<SnapNative.MonitorInfo> monitors) =>
        monitors.FirstOrDefault(m => m.Full.Left == 0 && m.Full.Top == 0)?.Key
        ?? monitors.FirstOrDefault()?.Key ?? "";

    /// <summary>A monitor's usable rectangle in WPF DIPs.</summary>
    private static Rect WorkAreaDipOf(string key, List<SnapNative.MonitorInfo> monitors)
    {
        var m = monitors.FirstOrDefault(x => string.Equals(x.Key, key, System.StringComparison.OrdinalIgnoreCase));
        if (m == null)
            return SystemParameters.WorkArea; // that monitor's gone, use the primary's work area
        // physical px over primary physical px -> DIPs (primary's DPI assumed close enough for
        // an ordinary monitor layout; any error lands within a pixel or two)
        var primary = monitors.FirstOrDefault(x => x.Full.Left == 0 && x.Full.Top == 0);
        double scale = 1;
        if (primary != null && SystemParameters.WorkArea.Width > 0)
        {
            // Ratio of primary width in physical pixels to its DIP width, e.g. 2880 px over 1920
            // DIPs gives 1.5.
            scale = (primary.Work.Right - primary.Work.Left) / SystemParameters.WorkArea.Width;
        }
        // Guards a zero or negative scale from a degenerate primary rectangle.
        if (scale <= 0) scale = 1;
        return new Rect(m.Work.Left / scale, m.Work.Top / scale,
            (m.Work.Right - m.Work.Left) / scale, (m.Work.Bottom - m.Work.Top) / scale);
    }

    /// <summary>Keep the widget fully inside a DIP-sized work area rectangle.</summary>
    private static void ClampInto(WidgetHost host, Rect wa)
    {
        // Right and bottom are clamped first, then left and top, so a widget larger than the area
        // ends pinned to its top-left corner.
        if (host.Left + host.Width > wa.Right)
            host.Left = wa.Right - host.Width;
        if (host.Top + host.Height > wa.Bottom)
            host.Top = wa.Bottom - host.Height;
        if (host.Left < wa.Left) host.Left = wa.Left;
        if (host.Top < wa.Top) host.Top = wa.Top;
    }

    private void SaveGeometry(string instanceId, WidgetHost host)
    {
        UpdateGeometry(instanceId, host);
        SettingsService.Instance.Save();
    }

    /// <summary>Copies a widget's current position/size into its settings. Returns true if it changed.</summary>
    private bool UpdateGeometry(string instanceId, WidgetHost host)
    {
        var st = GetState(instanceId);
        // Compared before overwriting so the caller knows whether a Save is needed.
        bool changed = st.X != host.Left || st.Y != host.Top
            || st.Width != host.Width || st.Height != host.Height;
        st.X = host.Left;
        st.Y = host.Top;
        st.Width = host.Width;
        st.Height = host.Height;

        try
        {
            // The handle is zero before the window is first shown; then only the flat fields are
            // updated.
            var handle = new WindowInteropHelper(host).Handle;
            if (handle != System.IntPtr.Zero)
            {
                var m = SnapNative.FromWindow(handle);      // the monitor the widget is over
                if (m != null)
                {
                    // also remember it for that monitor, so it can come back there
                    st.Screens ??= new Dictionary<string, WidgetPos>();
                    if (!st.Screens.TryGetValue(m.Key, out var existing) ||
                        existing.X != host.Left || existing.Y != host.Top ||
                        existing.Width != host.Width || existing.Height != host.Height
                        || !string.Equals(st.Screen, m.Key, System.StringComparison.Ordinal))
                    {
                        changed = true;
                    }
                    st.Screens[m.Key] = new WidgetPos
                    {
                        X = host.Left, Y = host.Top, Width = host.Width, Height = host.Height,
                    };
                    st.Screen = m.Key;
                }
            }
        }
        catch { /* keep base geometry */ }

        return changed;
    }

    private WidgetState GetState(string instanceId)
    {
        // Missing entries are created and added, so every caller sees a state even for unknown
        // ids.
        if (!S.Widgets.TryGetValue(instanceId, out var st))
        {
            st = new WidgetState();
            S.Widgets[instanceId] = st;
        }
        return st;
    }

    public void CloseAll()
    {
        foreach (var h in _hosts.Values)
        {
            h.Widget.SaveData();
            h.Widget.OnHidden();
            h.Widget.OnClosed();
            // Unlike other close paths this one isn't guarded, so an exception from Close stops
            // the loop.
            h.Close();
        }
        _hosts.Clear();
    }

    /// <summary>
    /// Widget packs were (re)loaded: recreate only instances whose type is a pack widget.
    /// Built-in widget hosts are untouched so nothing flickers on unrelated pack events.
    /// </summary>
    public void RefreshPacks()
    {
        foreach (var kv in new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, WidgetHost>>(_hosts))
        {
            string iid = kv.Key;
            // Only ids whose type starts with "pack:" are rebuilt.
            if (!TypeOf(iid).StartsWith("pack:", System.StringComparison.OrdinalIgnoreCase))
                continue;
            var host = kv.Value;
            bool wasPinned = host.IsPinned;
            host.Widget.SaveData();
            host.Widget.OnHidden();
            host.Widget.OnClosed();
            try { host.Close(); } catch { }
            _hosts.Remove(iid);
            // Unpinned pack widgets are just closed; they are recreated on the next ShowAll.
            if (wasPinned)
            {
                var w = WidgetCatalog.ById(TypeOf(iid));
                if (w != null && GetState(iid).Enabled)
                {
                    EnsureHost(w, iid);
                    _hosts[iid].SetPinned(true);
                    ShowOne(iid);
                }
            }
        }
    }
}
