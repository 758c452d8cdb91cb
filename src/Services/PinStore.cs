using System.IO;
using System.Text.Json;
using SimpleStart.Models;

namespace SimpleStart.Services;

/// <summary>The active profile's pinned tiles, in <c>pins.json</c>.</summary>
public static class PinStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// Built on each access, so after a profile switch Load and Save both use the new profile's
    /// folder.
    /// </summary>
    private static string FilePath => Path.Combine(Profiles.DataDir, "pins.json");

    /// <summary>The saved pins; a missing or corrupt file gives an empty list.</summary>
    public static List<PinNode> Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var list = JsonSerializer.Deserialize<List<PinNode>>(File.ReadAllText(FilePath), JsonOpts);
                if (list != null) return list;
            }
        }
        catch { /* corrupt/missing → no pins */ }
        return new List<PinNode>();
    }

    /// <summary>
    /// Overwrites pins.json, creating the profile folder first. Every failure is swallowed and the
    /// caller is never told.
    /// </summary>
    public static void Save(List<PinNode> nodes)
    {
        try
        {
            Directory.CreateDirectory(Profiles.DataDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(nodes, JsonOpts));
        }
        catch { /* best effort */ }
    }
}
