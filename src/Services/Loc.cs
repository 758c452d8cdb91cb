using System.ComponentModel;
using System.Text.Json;

namespace SimpleStart.Services;

/// <summary>
/// UI strings by key. The tables are the embedded <c>Strings/{code}.json</c> files; a key missing
/// from the current language falls back to English, then to the key itself.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    public static Loc Instance { get; } = new();

    private static readonly (string code, string name)[] Languages =
    {
        ("en", "English"),
        ("es", "Español"),
    };

    private readonly Dictionary<string, string> _en = LoadTable("en");
    private Dictionary<string, string> _current;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string CurrentLanguage { get; private set; } = "en";

    private Loc()
    {
        _current = _en;
    }

    public static IEnumerable<(string code, string name)> AvailableLanguages() => Languages;

    public string this[string key] =>
        _current.TryGetValue(key, out var v) || _en.TryGetValue(key, out v) ? v : key;

    /// <summary>Switches the language; an unknown code falls back to English.</summary>
    public void SetLanguage(string code)
    {
        var known = Languages.FirstOrDefault(l => string.Equals(l.code, code, StringComparison.OrdinalIgnoreCase)).code ?? "en";
        CurrentLanguage = known;
        _current = known == "en" ? _en : LoadTable(known);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguage)));
    }

    private static Dictionary<string, string> LoadTable(string code)
    {
        try
        {
            using var s = typeof(Loc).Assembly.GetManifestResourceStream($"SimpleStart.Strings.{code}.json");
            if (s != null)
                return JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? new();
        }
        catch { /* a broken table falls back to English or the key */ }
        return new();
    }
}
