namespace SimpleStart.Models;

public enum ThemeMode { Auto, Light, Dark }

/// <summary>How a window drag arms snapping: only while Shift is held, or on every drag.</summary>
public enum SnapTrigger { Shift, Always }

/// <summary>
/// Everything persisted in the active profile's <c>settings.json</c>. Defaults apply to a fresh
/// profile and to any property a file does not hold.
/// </summary>
public sealed class AppSettings
{
    public string Language { get; set; } = "en";
    public ThemeMode Theme { get; set; } = ThemeMode.Auto;
    /// <summary>"#RRGGBB".</summary>
    public string AccentColor { get; set; } = "#0E639C";
    /// <summary>"#RRGGBB", or "" for no tint.</summary>
    public string PanelTint { get; set; } = "";

    public bool StartWithWindows { get; set; }
    /// <summary>Set once autostart has been switched on at first run.</summary>
    public bool AutoStartConfigured { get; set; }
    public bool InterceptStartButton { get; set; } = true;
    public bool RightClickNativeStart { get; set; }
    public bool InterceptWindowsKey { get; set; } = true;

    public int GridColumns { get; set; } = 6;
    public int GridRows { get; set; } = 4;
    public double PanelOpacity { get; set; } = 1.0;
    public bool ShowBackgroundTexture { get; set; } = true;
    public bool ShowSearchBox { get; set; } = true;
    public bool ShowProfile { get; set; } = true;
    public bool ShowPowerButtons { get; set; } = true;

    public bool QuickFileExplorer { get; set; } = true;
    public bool QuickDocuments { get; set; } = true;
    public bool QuickDownloads { get; set; } = true;
    public bool QuickPictures { get; set; }
    public bool QuickMusic { get; set; }
    public bool QuickVideos { get; set; }
    public bool QuickWidgetCatalog { get; set; } = true;
    public bool QuickSettings { get; set; } = true;

    public bool SnapEnabled { get; set; } = true;
    public SnapTrigger SnapTrigger { get; set; } = SnapTrigger.Shift;
    public bool SnapHotkeys { get; set; } = true;

    /// <summary>Catalog ids the user unsubscribed from; empty means every widget is subscribed.</summary>
    public List<string> UnsubscribedWidgets { get; set; } = new();
    /// <summary>Per-instance widget state by widget id (case-insensitive).</summary>
    public Dictionary<string, WidgetState> Widgets { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>One widget instance's persisted state. NaN in X/Y/Width/Height means "not stored yet".</summary>
public sealed class WidgetState
{
    public bool Enabled { get; set; }
    public bool Pinned { get; set; }
    public string? Name { get; set; }
    public string? Data { get; set; }
    /// <summary>Key of the monitor the position belongs to.</summary>
    public string? Screen { get; set; }
    public double X { get; set; } = double.NaN;
    public double Y { get; set; } = double.NaN;
    public double Width { get; set; } = double.NaN;
    public double Height { get; set; } = double.NaN;
    /// <summary>Remembered positions per monitor key.</summary>
    public Dictionary<string, WidgetPos>? Screens { get; set; }
}

public sealed class WidgetPos
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}
