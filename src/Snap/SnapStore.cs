using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SimpleStart.Services;

namespace SimpleStart.Snap;

/// <summary>
/// Persisted store for <c>snap.json</c>: templates + per-monitor layouts. Loaded on creation,
/// fires Changed on user saves.
/// </summary>
public sealed class SnapStore
{
    /// <summary>
    /// Created and loaded from disk on first access.
    /// </summary>
    public static SnapStore Instance { get; } = new();

    private static string Dir => Profiles.DataDir;

    private static string FilePath => Path.Combine(Dir, "snap.json");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public SnapConfig Config { get; private set; } = new();

    /// <summary>Raised after the user saves a template or a monitor's layout.</summary>
    public event Action? Changed;

    private SnapStore()
    {
        Load();
    }

    public void Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var c = JsonSerializer.Deserialize<SnapConfig>(File.ReadAllText(FilePath), JsonOpts);
                if (c != null)
                {
                    // A file holding JSON null deserializes to null and falls through to defaults.
                    Config = c;
                    return;
                }
            }
        }
        catch { /* corrupt/missing → fresh defaults */ }

        Config = new SnapConfig();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Failures are swallowed, so SaveAndNotify still raises Changed even if nothing was
            // written.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Config, JsonOpts));
        }
        catch { /* best effort */ }
    }

    public void SaveAndNotify()
    {
        Save();
        Changed?.Invoke();
    }

    /// <summary>The per-monitor layout for this monitor key, creating it if absent.</summary>
    public MonitorLayout GetOrCreateActive(string key, int w, int h)
    {
        // The first match wins. w and h are only used when creating, never to update an existing
        // layout.
        var layout = Config.Active.FirstOrDefault(m => m.MonitorKey == key);
        if (layout == null)
        {
            layout = new MonitorLayout { MonitorKey = key, Width = w, Height = h };
            Config.Active.Add(layout);
        }
        return layout;
    }
}
