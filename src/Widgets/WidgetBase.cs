using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using SimpleStart.Services;
using SimpleStart.Widgets.Packs;

namespace SimpleStart.Widgets;

/// <summary>Content control hosted inside a DesktopWindow.</summary>
public abstract class WidgetBase : UserControl
{
    public string WidgetId { get; set; } = "";
    public string InstanceId { get; set; } = "";
    public abstract string Title { get; }
    public bool AllowsMultiple { get; set; }

    /// <summary>
    /// The host subscribes to this event. With no subscriber, PerformTurnOff does nothing.
    /// </summary>
    public event Action? TurnOffRequested;
    public void PerformTurnOff() => TurnOffRequested?.Invoke();
    /// <summary>Asks the host to create a fresh instance of this widget (ghost "add" tile).</summary>
    public event Action? AddInstanceRequested;
    public void RequestAddInstance() => AddInstanceRequested?.Invoke();

    /// <summary>Set by the window: returns this instance's persisted data.</summary>
    public Func<string?>? LoadInstanceData { get; set; }
    /// <summary>Set by the window: persists this instance's data.</summary>
    public Action<string>? StoreInstanceData { get; set; }

    /// <summary>Restore widget runtime state (size must be known first). Constructor must not do I/O.</summary>
    public virtual void LoadState() { }
    /// <summary>Persist data (may be called frequently); do not rely solely on <see cref="OnClosed"/>.</summary>
    public virtual void SaveData() { }
    /// <summary>Called when embedded in a window and visible on screen.</summary>
    public virtual void OnShown() { }
    /// <summary>Called when hidden (e.g. section navigation), not on Closing.</summary>
    public virtual void OnHidden() { }
    public virtual void OnPreShow() { }
    /// <summary>Final persistence before window close.</summary>
    public virtual void OnClosed() { }
    public virtual void OnDeleted() { }
    /// <summary>Header controls rendered inside the window frame titlebar. Return null for no header content.</summary>
    public virtual UIElement? HeaderContent => null;
}

public static class WidgetCatalog
{
    /// <summary>Register new widgets here.</summary>
    private static readonly IWidget[] Builtins =
    {
        new QuickNotesDescriptor(),
        new CalendarDescriptor(),
        new SystemMonitorDescriptor(),
        new StopwatchDescriptor(),
        new TimerDescriptor(),
        new CountdownDescriptor(),
        new RefBoardDescriptor(),
        new AudioOutputDescriptor(),
    };

    /// <summary>
    /// Cached result of Compose. Null means it is built again on next access.
    /// </summary>
    private static IReadOnlyList<IWidget>? _all;
    /// <summary>All library widgets: the built-in ones plus widget packs. Compose once on first use.</summary>
    public static IReadOnlyList<IWidget> All => _all ??= Compose();

    /// <summary>Built-in widgets only (no packs).</summary>
    public static IReadOnlyList<IWidget> Builtin => Builtins;

    /// <summary>
    /// Clearing the cache makes the next All access pick up the current widget packs.
    /// </summary>
    internal static void InvalidatePacks() => _all = null;

    private static IReadOnlyList<IWidget> Compose()
    {
        // Built-ins come first, so ById returns a built-in when a pack uses the same id.
        var list = new List<IWidget>(Builtins);
        list.AddRange(WidgetPackLoader.Packs);
        return list;
    }

    /// <summary>
    /// Ids are matched case-insensitively, and null is returned when no widget matches.
    /// </summary>
    public static IWidget? ById(string id) => All.FirstOrDefault(w =>
        string.Equals(w.Id, id, StringComparison.OrdinalIgnoreCase));
}
