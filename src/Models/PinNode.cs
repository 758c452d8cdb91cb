namespace SimpleStart.Models;

/// <summary>One pinned tile as saved in the profile's <c>pins.json</c>.</summary>
public sealed class PinNode
{
    /// <summary>"app", "folder" or "path".</summary>
    public string Kind { get; set; } = "app";
    public int Slot { get; set; }
    /// <summary>The app of an "app" node.</summary>
    public string? AppId { get; set; }
    /// <summary>The name of a "folder" or "path" node.</summary>
    public string? Name { get; set; }
    /// <summary>The target of a "path" node.</summary>
    public string? Path { get; set; }
    /// <summary>The apps of a "folder" node, in order.</summary>
    public List<string>? AppIds { get; set; }
}
