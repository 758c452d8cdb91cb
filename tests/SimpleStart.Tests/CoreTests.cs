/*
 * Tests the settings store, the profile list and the localizer, which are shared singletons whose
 * files sit under Profiles.DataDir of the active profile. Each test changes state, saves or
 * switches, then reads it back through Load, Profiles.All or the indexer. Any test that switches
 * profile or language sets it back to the default profile or English in a finally block, so the
 * next test in the collection starts from the same state. The last test reads the JSON string
 * tables and every .cs and .xaml file under src, and checks that the keys the code names match the
 * tables.
 */
using System.Text.RegularExpressions;
using SimpleStart.Models;
using SimpleStart.Services;

namespace SimpleStart.Tests;

[Collection("Serial")]
public class SettingsTests
{
    /// <summary>
    /// The widget is saved as Calendar and read back as calendar, so after Load the widget
    /// dictionary must compare keys without regard to case. Y is never set, and the test expects
    /// NaN to come back from the JSON file unchanged.
    /// </summary>
    [Fact]
    public void Widget_state_round_trips_with_NaN_and_case_insensitive_ids()
    {
        var svc = SettingsService.Instance;
        svc.Current.Widgets["Calendar"] = new WidgetState { Enabled = true, X = 40 };
        svc.Current.Theme = ThemeMode.Dark;
        svc.Save();

        svc.Load();

        var w = svc.Current.Widgets["calendar"];
        Assert.True(w.Enabled);
        Assert.Equal(40, w.X);
        Assert.True(double.IsNaN(w.Y));
        Assert.Equal(ThemeMode.Dark, svc.Current.Theme);
        // The enum must be written by name: a numeric value would leave no quoted Dark in the
        // file.
        Assert.Contains("\"Dark\"", File.ReadAllText(Path.Combine(Profiles.DataDir, "settings.json")));
    }

    /// <summary>
    /// Load must not throw on a file that fails to parse. It falls back to a fresh default object,
    /// with the default accent and an empty widget map.
    /// </summary>
    [Fact]
    public void Unreadable_file_gives_defaults()
    {
        Directory.CreateDirectory(Profiles.DataDir);
        File.WriteAllText(Path.Combine(Profiles.DataDir, "settings.json"), "{ not json");

        SettingsService.Instance.Load();

        Assert.Equal("#0E639C", SettingsService.Instance.Current.AccentColor);
        Assert.Empty(SettingsService.Instance.Current.Widgets);
    }

    /// <summary>
    /// Save writes without raising Changed, and SaveAndNotify raises it once. The handler is
    /// removed in finally so that a failed assert leaves no handler on the shared instance.
    /// </summary>
    [Fact]
    public void Save_is_quiet_and_SaveAndNotify_raises_Changed()
    {
        int raised = 0;
        void OnChanged() => raised++;
        SettingsService.Instance.Changed += OnChanged;
        try
        {
            SettingsService.Instance.Save();
            Assert.Equal(0, raised);
            SettingsService.Instance.SaveAndNotify();
            Assert.Equal(1, raised);
        }
        finally { SettingsService.Instance.Changed -= OnChanged; }
    }

    /// <summary>
    /// Each profile keeps its own settings file. es is saved in default. The new Work profile loads
    /// the default language en, and its fr must not carry over into default's file.
    /// </summary>
    [Fact]
    public void Load_reads_the_active_profiles_file()
    {
        var svc = SettingsService.Instance;
        svc.Load();
        svc.Current.Language = "es";
        svc.Save();
        var other = Profiles.Create("Work");
        try
        {
            Profiles.SetActive(other.Id);
            svc.Load();
            Assert.Equal("en", svc.Current.Language);
            svc.Current.Language = "fr";
            svc.Save();

            Profiles.SetActive("default");
            svc.Load();
            Assert.Equal("es", svc.Current.Language);
        }
        finally
        {
            // Default is made active first, because the active profile cannot be deleted. The
            // final Load leaves default's settings in memory for later tests.
            Profiles.SetActive("default");
            Profiles.Delete(other.Id);
            svc.Load();
        }
    }
}

[Collection("Serial")]
public class ProfilesTests
{
    /// <summary>
    /// Delete on the default profile is expected to do nothing rather than throw, since the profile
    /// is still listed afterwards.
    /// </summary>
    [Fact]
    public void Default_profile_exists_and_cannot_be_deleted()
    {
        Assert.Contains(Profiles.All, p => p.Id == "default");
        Assert.False(Profiles.CanDelete("default"));
        Profiles.Delete("default");
        Assert.Contains(Profiles.All, p => p.Id == "default");
    }

    [Fact]
    public void Create_does_not_switch_and_rename_and_delete_raise_Changed()
    {
        // Create adds a profile without switching to it. The handler is attached after Create, so
        // only Rename and Delete are counted: two calls, two notifications.
        var before = Profiles.Current.Id;
        var p = Profiles.Create("Games");
        // The open panel is rebuilt on Changed, so it must see the list as it is by then.
        var seen = new List<string>();
        // Profiles.All is read inside the handler, so the list must already hold the change when
        // Changed fires.
        void OnChanged() => seen.Add(string.Join(",", Profiles.All.Select(x => x.Name)));
        Profiles.Changed += OnChanged;
        try
        {
            Assert.Equal(before, Profiles.Current.Id);
            Profiles.Rename(p.Id, "Play");
            Assert.Equal("Play", Profiles.All.Single(x => x.Id == p.Id).Name);
            Profiles.Delete(p.Id);
        }
        finally { Profiles.Changed -= OnChanged; Profiles.Delete(p.Id); }
        Assert.DoesNotContain(Profiles.All, x => x.Id == p.Id);
        Assert.Equal(2, seen.Count);
        // The renamed profile is last in the list, hence the leading comma.
        Assert.EndsWith(",Play", seen[0]);
        Assert.DoesNotContain("Play", seen[1]);
    }

    [Fact]
    public void SetActive_raises_Changed_moves_DataDir_and_protects_the_active_profile()
    {
        var p = Profiles.Create("School");
        var oldDir = Profiles.DataDir;
        int raised = 0;
        // The assert runs inside the handler: Current must already be the new profile when Changed
        // is raised.
        void OnChanged() { raised++; Assert.Equal(p.Id, Profiles.Current.Id); }
        Profiles.Changed += OnChanged;
        try
        {
            Profiles.SetActive(p.Id);
            Assert.NotEqual(oldDir, Profiles.DataDir);
            Assert.False(Profiles.CanDelete(p.Id));
            Profiles.Delete(p.Id);
            Assert.Contains(Profiles.All, x => x.Id == p.Id);
            // Only SetActive raised Changed; the refused Delete of the active profile raised
            // nothing.
            Assert.Equal(1, raised);
        }
        finally
        {
            Profiles.Changed -= OnChanged;
            Profiles.SetActive("default");
            Profiles.Delete(p.Id);
        }
        // DataDir follows the active profile, so switching back restores the first folder.
        Assert.Equal(oldDir, Profiles.DataDir);
    }
}

[Collection("Serial")]
public class LocTests
{
    [Fact]
    public void Lookup_falls_back_to_English_then_to_the_key_and_notifies()
    {
        var loc = Loc.Instance;
        var changed = new List<string?>();
        void OnChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e) => changed.Add(e.PropertyName);
        loc.PropertyChanged += OnChanged;
        try
        {
            // The code ES is stored lower-cased. A key missing from the tables comes back as the
            // key itself. Item[] is the property name WPF bindings watch for indexer changes, so
            // it must be raised on a language switch.
            loc.SetLanguage("ES");
            Assert.Equal("es", loc.CurrentLanguage);
            Assert.Equal("Apagar", loc["Power.Shutdown"]);
            Assert.Equal("No.Such.Key", loc["No.Such.Key"]);
            Assert.Contains("Item[]", changed);

            // An unknown code falls back to en rather than leaving the previous language in place.
            loc.SetLanguage("xx");
            Assert.Equal("en", loc.CurrentLanguage);
            Assert.Equal("Shut down", loc["Power.Shutdown"]);
        }
        finally
        {
            loc.PropertyChanged -= OnChanged;
            loc.SetLanguage("en");
        }
    }

    [Fact]
    public void Every_key_that_src_names_is_in_both_tables()
    {
        var src = Path.Combine(TestEnv.RepoRoot, "src");
        var tables = new[] { "en", "es" }.ToDictionary(c => c, c =>
            System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(Path.Combine(src, "Strings", c + ".json")))!);
        // A literal counts as a key when its first part is an area that the tables use.
        var areas = tables["en"].Keys.Select(k => k.Split('.')[0]).ToHashSet();
        // Matches a quoted literal of two or more dotted parts, each starting with a capital
        // letter, such as "Power.Shutdown". The first part is letters only.
        var literal = new Regex("\"([A-Z][A-Za-z]*(?:\\.[A-Z][A-Za-z0-9]*)+)\"");
        // Picks the key out of a XAML indexer binding such as Binding [Power.Shutdown].
        var binding = new Regex("Binding \\[([A-Za-z0-9.]+)\\]");
        var files = Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml")).ToList();
        // Resource keys (Panel.Bg...) share the dotted shape; they are not strings.
        var resourceKeys = files.Where(f => f.EndsWith(".xaml"))
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), "x:Key=\"([^\"]+)\"").Select(m => m.Groups[1].Value))
            .ToHashSet();
        var missing = new List<string>();
        foreach (var file in files)
        {
            var text = File.ReadAllText(file);
            // .cs files are searched for literals and .xaml files for bindings. Candidates outside
            // a known area, or named as an x:Key, are dropped.
            var keys = (file.EndsWith(".cs") ? literal : binding).Matches(text).Select(m => m.Groups[1].Value)
                .Where(k => areas.Contains(k.Split('.')[0]) && !resourceKeys.Contains(k));
            foreach (var key in keys)
                foreach (var (code, table) in tables)
                    if (!table.ContainsKey(key)) missing.Add($"{code}: {key} ({Path.GetFileName(file)})");
        }
        // The same key found several times in one file would be listed once per match, so repeats
        // are collapsed.
        Assert.Empty(missing.Distinct());
        // Both tables must hold the same key set. They are sorted first because dictionary order
        // is not a stable basis for comparison.
        Assert.Equal(tables["en"].Keys.OrderBy(k => k), tables["es"].Keys.OrderBy(k => k));
    }
}
