using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using SimpleStart.Models;

namespace SimpleStart.Services;

public static class ThemeService
{
    /// <summary>Curated accent swatches offered in Settings.</summary>
    public static readonly (string Name, string Hex)[] AccentPalette =
    [
        ("Blue",   "#0E639C"),
        ("Purple", "#8B5CF6"),
        ("Pink",   "#EC4899"),
        ("Red",    "#E03E3E"),
        ("Orange", "#E8730C"),
        ("Yellow", "#D9A406"),
        ("Green",  "#2E9E5B"),
        ("Teal",   "#0E9C9C"),
    ];

    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private static ThemeMode _mode = ThemeMode.Auto;
    private static string _accentHex = "#0E639C";
    private static string _tintHex = "";
    private static bool _lastLight;

    /// <summary>
    /// Brush keys of the launcher's panel, menu, search, and tile chrome.
    /// Tinting overrides each brush blended with the user's chosen tint color.
    /// </summary>
    private static readonly string[] TintKeys =
    [
        "Panel.Bg", "Footer.Bg", "Menu.Bg", "Search.Bg",
        "Panel.Border", "Menu.Border", "Tile.Hover",
    ];

    /// <summary>Apply once at startup (injects overrides on top of the App.xaml theme),
    /// then listen for Windows changes while the app stays resident.</summary>
    public static void Initialize(ThemeMode mode, string accentHex, string tintHex = "")
    {
        _mode = mode;
        // A blank accent falls back to the default blue.
        _accentHex = string.IsNullOrWhiteSpace(accentHex) ? "#0E639C" : accentHex;
        _tintHex = tintHex ?? "";
        Apply();
        // Changes only re-theme in Auto mode. Dispatcher.Invoke is used because SystemEvents can
        // raise on a non-UI thread.
        SystemEvents.UserPreferenceChanged += (_, _) =>
        {
            if (_mode == ThemeMode.Auto)
                Application.Current?.Dispatcher.Invoke(Apply);
        };
    }

    public static void SetMode(ThemeMode mode)
    {
        _mode = mode;
        Apply();
    }

    public static void SetAccent(string accentHex)
    {
        _accentHex = string.IsNullOrWhiteSpace(accentHex) ? "#0E639C" : accentHex;
        ApplyAccent();
    }

    public static void SetTint(string tintHex)
    {
        _tintHex = tintHex ?? "";
        ApplyTint();
    }

    /// <summary>Whether the Windows "apps use light theme" setting resolves to light.</summary>
    public static bool IsWindowsLight()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            // A missing key, a missing value or a non-DWORD value all resolve to dark.
            return key?.GetValue("AppsUseLightTheme") is int v && v != 0;
        }
        catch { return false; }
    }

    /// <summary>Whether Windows "choose your default app mode" (taskbar) resolves to light.</summary>
    public static bool IsSystemLight()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            return key?.GetValue("SystemUsesLightTheme") is int v && v != 0;
        }
        catch { return false; }
    }

    private static void Apply()
    {
        bool light = _mode switch
        {
            ThemeMode.Light => true,
            ThemeMode.Dark => false,
            _ => IsWindowsLight(),
        };

        var app = Application.Current;
        if (app == null) return;

        // The app theme is index 0 of the merged dictionaries (App.xaml).
        var themed = new ResourceDictionary
        {
            Source = new Uri($"Themes/{(light ? "Light" : "Dark")}.xaml", UriKind.Relative),
        };
        var merged = app.Resources.MergedDictionaries;
        // Replacing index 0 swaps the theme without piling up dictionaries; an empty list just
        // gets the theme added.
        if (merged.Count == 0) merged.Add(themed);
        else merged[0] = themed;

        // Set before ApplyTint, which picks its blend amount from it.
        _lastLight = light;
        // Accent and tint are reapplied because tint is derived from the base brushes of the newly
        // loaded theme.
        ApplyAccent();
        ApplyTint();
    }

    /// <summary>Writes accent brushes straight into app resources, where they
    /// take precedence over the merged theme dictionaries.</summary>
    private static void ApplyAccent()
    {
        var app = Application.Current;
        if (app == null) return;
        Color color;
        // An unparsable accent falls back to the default blue instead of throwing.
        try { color = (Color)ColorConverter.ConvertFromString(_accentHex); }
        catch { color = (Color)ColorConverter.ConvertFromString("#0E639C"); }

        var accent = new SolidColorBrush(color);
        // Frozen brushes are immutable and can be shared across threads.
        accent.Freeze();
        // Active-item border: accent made softer
        var border = new SolidColorBrush(Lighten(color, 0.15));
        border.Freeze();
        app.Resources["Accent"] = accent;
        app.Resources["Accent.Border"] = border;
    }

    private static Color Lighten(Color c, double amount)
    {
        // Each channel moves toward 255 by amount, and the cast truncates; for example, 14 + 241 ×
        // 0.15 = 50.15 gives 50.
        byte L(byte v) => (byte)Math.Clamp(v + (255 - v) * amount, 0, 255);
        return Color.FromRgb(L(c.R), L(c.G), L(c.B));
    }

    /// <summary>Overlays the user's <see cref="_tintHex"/> on all launcher
    /// brushes so the entire panel — background, menus, search, hover states —
    /// reflects the chosen color. Empty tint removes the overrides so the
    /// brushes of the theme dictionary apply again.</summary>
    private static void ApplyTint()
    {
        var app = Application.Current;
        if (app == null || app.Resources.MergedDictionaries.Count == 0) return;
        // Base colors come from the theme dictionary, not app.Resources, so retinting never blends
        // an already tinted brush.
        var themed = app.Resources.MergedDictionaries[0];

        Color tint = default;
        bool hasTint = !string.IsNullOrWhiteSpace(_tintHex);
        if (hasTint)
        {
            try { tint = (Color)ColorConverter.ConvertFromString(_tintHex); }
            catch { hasTint = false; }
        }

        if (!hasTint)
        {
            // Drop overrides so the App.xaml base resolves again.
            foreach (var key in TintKeys)
                app.Resources.Remove(key);
            return;
        }

        // 16% overlay on light surfaces, 25% on dark ones.
        double amount = _lastLight ? 0.16 : 0.25;
        foreach (var key in TintKeys)
        {
            // Keys missing from the theme or not solid brushes are left untouched.
            if (themed[key] is not SolidColorBrush baseBrush) continue;
            var tinted = new SolidColorBrush(Blend(baseBrush.Color, tint, amount));
            tinted.Freeze();
            app.Resources[key] = tinted;
        }
    }

    private static Color Blend(Color baseC, Color tint, double amount)
    {
        // Rounded linear mix, keeping the base alpha; for example, base 32 with tint 255 at 0.25
        // gives 32 + 223 × 0.25 = 87.75, which rounds to 88.
        byte M(byte a, byte b) => (byte)Math.Round(a + (b - a) * amount);
        return Color.FromArgb(baseC.A, M(baseC.R, tint.R), M(baseC.G, tint.G), M(baseC.B, tint.B));
    }
}
