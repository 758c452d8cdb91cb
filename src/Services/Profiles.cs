using System.IO;
using System.Text.Json;

namespace SimpleStart.Services;

/// <summary>
/// The user's profiles: each keeps its own settings, pins, snap layouts and widget data in its own
/// folder under <see cref="RootDir"/>. The built-in "default" profile always exists.
/// </summary>
public static class Profiles
{
    public sealed class Profile
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>"#RRGGBB" of the profile's initials circle.</summary>
        public string Color { get; set; } = "#0E639C";
    }

    private sealed class ProfileList
    {
        public string ActiveId { get; set; } = DefaultId;
        public List<Profile> Items { get; set; } = new();
    }

    private const string DefaultId = "default";

    // Colours handed out in turn to new profiles.
    private static readonly string[] Palette = { "#0E639C", "#C239B3", "#107C10", "#CA5010", "#8764B8", "#038387" };

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// Raised after <see cref="SetActive"/> made another profile current, and after
    /// <see cref="Rename"/> or <see cref="Delete"/> changed the list.
    /// </summary>
    public static event Action? Changed;

    /// <summary>%APPDATA%\SimpleStart: global files (the profile list, widget packs, logs).</summary>
    public static string RootDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SimpleStart");

    // After RootDir: LoadList reads the list file under it.
    private static readonly ProfileList _list = LoadList();

    /// <summary>The active profile's data folder.</summary>
    public static string DataDir => Path.Combine(RootDir, "profiles", Current.Id);

    public static Profile Current => _list.Items.FirstOrDefault(p => p.Id == _list.ActiveId) ?? _list.Items[0];

    public static IReadOnlyList<Profile> All => _list.Items;

    private static string ListPath => Path.Combine(RootDir, "profiles.json");

    private static ProfileList LoadList()
    {
        ProfileList? list = null;
        try
        {
            if (File.Exists(ListPath))
                list = JsonSerializer.Deserialize<ProfileList>(File.ReadAllText(ListPath), JsonOpts);
        }
        catch { /* corrupt → only the default profile */ }
        list ??= new ProfileList();
        list.Items ??= new();
        list.Items.RemoveAll(p => p == null || string.IsNullOrEmpty(p.Id));
        if (!list.Items.Any(p => p.Id == DefaultId))
            list.Items.Insert(0, new Profile { Id = DefaultId, Name = UserInfo.DisplayName, Color = Palette[0] });
        if (!list.Items.Any(p => p.Id == list.ActiveId)) list.ActiveId = DefaultId;
        return list;
    }

    private static void SaveList()
    {
        try
        {
            Directory.CreateDirectory(RootDir);
            File.WriteAllText(ListPath, JsonSerializer.Serialize(_list, JsonOpts));
        }
        catch { /* best effort */ }
    }

    /// <summary>The default profile and the active one cannot be deleted.</summary>
    public static bool CanDelete(string id) => id != DefaultId && id != _list.ActiveId && _list.Items.Any(p => p.Id == id);

    /// <summary>Adds a profile; it does not become active.</summary>
    public static Profile Create(string name)
    {
        var p = new Profile
        {
            Id = Guid.NewGuid().ToString("N")[..8],
            Name = name.Trim(),
            Color = Palette[_list.Items.Count % Palette.Length],
        };
        _list.Items.Add(p);
        SaveList();
        return p;
    }

    public static void Rename(string id, string name)
    {
        var p = _list.Items.FirstOrDefault(x => x.Id == id);
        if (p == null || string.IsNullOrWhiteSpace(name)) return;
        p.Name = name.Trim();
        SaveList();
        Changed?.Invoke();
    }

    /// <summary>Removes the profile and its data folder, unless <see cref="CanDelete"/> refuses.</summary>
    public static void Delete(string id)
    {
        if (!CanDelete(id)) return;
        _list.Items.RemoveAll(p => p.Id == id);
        SaveList();
        try { Directory.Delete(Path.Combine(RootDir, "profiles", id), recursive: true); }
        catch { /* missing or in use */ }
        Changed?.Invoke();
    }

    public static void SetActive(string id)
    {
        if (id == _list.ActiveId || !_list.Items.Any(p => p.Id == id)) return;
        _list.ActiveId = id;
        SaveList();
        Changed?.Invoke();
    }
}
