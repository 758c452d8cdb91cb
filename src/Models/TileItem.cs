using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SimpleStart.Models;

/// <summary>
/// One tile of the start grid: an app, a folder of apps or a folder shortcut. X and Y notify,
/// since Relayout moves the live containers rather than rebuilding them.
/// </summary>
public abstract class TileItem : INotifyPropertyChanged
{
    private double _x, _y;

    /// <summary>The tile's cell in the grid, row by row from 0.</summary>
    public int Slot { get; set; }

    public double X
    {
        get => _x;
        set { if (_x == value) return; _x = value; Notify(nameof(X)); }
    }

    public double Y
    {
        get => _y;
        set { if (_y == value) return; _y = value; Notify(nameof(Y)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Notify(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}

/// <summary>An app of the catalog, pinned or not, or a search-only navigation result.</summary>
public sealed class AppEntry : TileItem
{
    private bool _isPinned;
    private System.Windows.Media.ImageSource? _icon;

    public string Name { get; set; } = "";
    /// <summary>What <c>AppCatalog.Launch</c> starts: an AppUserModelID, a path or a shell command.</summary>
    public string AppId { get; set; } = "";
    /// <summary>Extra words the search matches besides the name ("" for none).</summary>
    public string Keywords { get; set; } = "";
    /// <summary>A transient search result (a typed path or URL): never pinned as an app.</summary>
    public bool IsSearchOnly { get; set; }

    public bool IsPinned
    {
        get => _isPinned;
        set { if (_isPinned == value) return; _isPinned = value; Notify(nameof(IsPinned)); }
    }

    /// <summary>Null until the icon has loaded; the view shows the initial meanwhile.</summary>
    public System.Windows.Media.ImageSource? Icon
    {
        get => _icon;
        set { if (_icon == value) return; _icon = value; Notify(nameof(Icon)); }
    }
}

/// <summary>A pinned folder holding two or more apps.</summary>
public sealed class FolderEntry : TileItem
{
    private string _name = "";

    public string Name
    {
        get => _name;
        set { if (_name == value) return; _name = value; Notify(nameof(Name)); }
    }

    public ObservableCollection<AppEntry> Items { get; } = new();
}

/// <summary>A pinned shortcut to a folder or file on disk.</summary>
public sealed class FolderShortcut : TileItem
{
    private string _path = "", _name = "";
    private System.Windows.Media.ImageSource? _icon;

    public string Path
    {
        get => _path;
        set { if (_path == value) return; _path = value; Notify(nameof(Path)); }
    }

    public string Name
    {
        get => _name;
        set { if (_name == value) return; _name = value; Notify(nameof(Name)); }
    }

    public System.Windows.Media.ImageSource? Icon
    {
        get => _icon;
        set { if (_icon == value) return; _icon = value; Notify(nameof(Icon)); }
    }
}
