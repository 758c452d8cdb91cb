using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SimpleStart.Models;

namespace SimpleStart.Services;

/// <summary>
/// Owns the active profile's <c>settings.json</c>. <see cref="Save"/> persists quietly;
/// <see cref="SaveAndNotify"/> persists and raises <see cref="Changed"/>, which rebuilds the panel.
/// </summary>
public sealed class SettingsService
{
    public static SettingsService Instance { get; } = new();

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    // The file Load read, so a Save after a profile switch cannot write into the new profile.
    private string _path = "";

    public AppSettings Current { get; private set; } = new();

    /// <summary>Raised by <see cref="SaveAndNotify"/> only.</summary>
    public event Action? Changed;

    private SettingsService()
    {
        Load();
    }

    /// <summary>Replaces <see cref="Current"/> with the active profile's settings.</summary>
    public void Load()
    {
        _path = Path.Combine(Profiles.DataDir, "settings.json");
        try
        {
            if (File.Exists(_path))
            {
                var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), JsonOpts);
                if (s != null)
                {
                    // The serializer builds a plain dictionary; widget ids are case-insensitive.
                    s.Widgets = new(s.Widgets ?? new(), StringComparer.OrdinalIgnoreCase);
                    s.UnsubscribedWidgets ??= new();
                    s.Language ??= "en";
                    s.AccentColor ??= "#0E639C";
                    s.PanelTint ??= "";
                    Current = s;
                    return;
                }
            }
        }
        catch { /* corrupt/unreadable → defaults */ }

        Current = new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(Current, JsonOpts));
        }
        catch { /* best effort */ }
    }

    public void SaveAndNotify()
    {
        Save();
        Changed?.Invoke();
    }
}
