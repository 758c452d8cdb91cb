using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimpleStart.Widgets.Packs;

/// <summary>
/// One node of a pack's declarative tree. Which members count depends on <see cref="Type"/>
/// (stack, text, glyph, clock, date, countdown, image, button, divider, spacer); see PackWidgetView.
/// </summary>
public sealed class PackElement
{
    private List<PackElement> _children = new();

    public string Type { get; set; } = "";
    /// <summary>A stack's children; never null.</summary>
    public List<PackElement> Children { get => _children; set => _children = value ?? new(); }
    /// <summary>"horizontal" or "vertical" (the default) for a stack.</summary>
    public string? Orientation { get; set; }
    public double? Spacing { get; set; }
    /// <summary>Font size, or a spacer's height.</summary>
    public double? Size { get; set; }
    /// <summary>"bold", "semibold", "light" or normal.</summary>
    public string? Weight { get; set; }
    public bool? Wrap { get; set; }
    public double? Opacity { get; set; }
    /// <summary>"accent", a theme brush key, or "#RRGGBB"/"#AARRGGBB".</summary>
    public string? Color { get; set; }
    /// <summary>Text by language code, e.g. { "en": "Hello", "es": "Hola" }.</summary>
    public Dictionary<string, string>? Text { get; set; }
    /// <summary>A glyph's code point in hex, e.g. "E706".</summary>
    public string? Glyph { get; set; }
    /// <summary>A .NET date/time format for clock and date nodes.</summary>
    public string? Format { get; set; }
    /// <summary>A countdown's target date and time.</summary>
    public string? To { get; set; }
    /// <summary>What a countdown shows once its target has passed.</summary>
    public string? Done { get; set; }
    public double? Height { get; set; }
    public double? Radius { get; set; }
    /// <summary>An image's data: URI or https: URL.</summary>
    public string? Src { get; set; }
    /// <summary>"primary" for an accent button.</summary>
    [JsonPropertyName("style")]
    public string? StyleKind { get; set; }
    /// <summary>A button's target: an http(s), mailto: or ms-settings: URI, or a folder.</summary>
    public string? Open { get; set; }
    /// <summary>"all", "horizontal,vertical" or "left,top,right,bottom".</summary>
    public string? Margin { get; set; }
    public string? Align { get; set; }
    public string? VAlign { get; set; }
}

/// <summary>
/// A widget pack: one JSON manifest in the widget-packs folder describing a widget by a tree of
/// <see cref="PackElement"/> nodes, with no code of its own.
/// </summary>
public sealed class WidgetPack
{
    /// <summary>The manifest as written; turned into a WidgetPack by <see cref="Parse"/>.</summary>
    private sealed class Manifest
    {
        public string? Id { get; set; }
        public Dictionary<string, string>? Name { get; set; }
        public Dictionary<string, string>? Description { get; set; }
        public string? Glyph { get; set; }
        public SizeSpec? DefaultSize { get; set; }
        public SizeSpec? MinSize { get; set; }
        public bool AllowMultiple { get; set; }
        public PackElement? Content { get; set; }
    }

    private sealed class SizeSpec
    {
        public double Width { get; set; }
        public double Height { get; set; }
    }

    private const int DefaultGlyph = 0xE71D;

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private readonly string _id;
    private readonly Dictionary<string, string>? _name, _description;

    /// <summary>"pack:" + the manifest's id, so a pack never takes a built-in widget's id.</summary>
    public string CatalogId => "pack:" + _id;
    public PackElement? Content { get; }
    /// <summary>Always a valid code point.</summary>
    public int GlyphCode { get; }
    public System.Windows.Size DefaultSize { get; }
    public System.Windows.Size MinSize { get; }
    public bool AllowMultiple { get; }

    private WidgetPack(Manifest m, string id)
    {
        _id = id;
        _name = m.Name;
        _description = m.Description;
        Content = m.Content;
        GlyphCode = int.TryParse(m.Glyph, System.Globalization.NumberStyles.HexNumber, null, out int g) && IsValidCodePoint(g)
            ? g : DefaultGlyph;
        MinSize = SizeOf(m.MinSize, 160, 120);   // WidgetKit.MinSize
        DefaultSize = SizeOf(m.DefaultSize, 260, 180);
        AllowMultiple = m.AllowMultiple;
    }

    /// <summary>The name in this language, else English, else any; the manifest id when there is none.</summary>
    public string DisplayName(string lang) => Pick(_name, lang, _id);

    public string DisplayDescription(string lang) => Pick(_description, lang, "");

    /// <summary>
    /// The text of a localized map in <paramref name="lang"/>, else in English, else the first
    /// non-empty one; <paramref name="fallback"/> when the map holds none.
    /// </summary>
    public static string Pick(IReadOnlyDictionary<string, string>? map, string lang, string fallback)
    {
        if (map == null) return fallback;
        foreach (var code in new[] { lang, "en" })
            foreach (var (k, v) in map)
                if (string.Equals(k, code, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(v)) return v;
        foreach (var v in map.Values)
            if (!string.IsNullOrEmpty(v)) return v;
        return fallback;
    }

    /// <summary>A Unicode scalar value, which char.ConvertFromUtf32 accepts (no surrogates).</summary>
    public static bool IsValidCodePoint(int code) => code is >= 0 and <= 0x10FFFF && code is < 0xD800 or > 0xDFFF;

    /// <summary>
    /// Reads one manifest. Null when it does not parse or its id is empty or holds '#', which
    /// separates a widget's type from its instance.
    /// </summary>
    public static WidgetPack? Parse(string json)
    {
        Manifest? m;
        try { m = JsonSerializer.Deserialize<Manifest>(json, JsonOpts); }
        catch (JsonException) { return null; }
        string id = m?.Id?.Trim() ?? "";
        if (m == null || id.Length == 0 || id.Contains('#')) return null;
        return new WidgetPack(m, id);
    }

    /// <summary>
    /// Every valid manifest (*.json) in the folder, by file name; the first of two packs with the
    /// same id wins. A missing folder gives none.
    /// </summary>
    public static List<WidgetPack> LoadFolder(string dir)
    {
        var packs = new List<WidgetPack>();
        string[] files;
        try { files = Directory.GetFiles(dir, "*.json"); }
        catch { return packs; }
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            WidgetPack? p;
            try { p = Parse(File.ReadAllText(f)); }
            catch { continue; /* unreadable */ }
            if (p != null && !packs.Any(x => string.Equals(x.CatalogId, p.CatalogId, StringComparison.OrdinalIgnoreCase)))
                packs.Add(p);
        }
        return packs;
    }

    // Sizes must be positive: a missing or broken one takes the default.
    private static System.Windows.Size SizeOf(SizeSpec? s, double w, double h) =>
        s is { Width: > 0 and < 10000, Height: > 0 and < 10000 } ? new(s.Width, s.Height) : new(w, h);
}
