/*
 * Shared constants and helpers for widgets: the open/close durations that WidgetHost uses, a
 * minimum size, theme brush lookup and binding, per-widget data file paths, icon glyphs and font,
 * and hex colour parsing.
 */
using System.IO;
using SimpleStart.Services;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SimpleStart.Widgets;

public static class WidgetKit
{
    public const int OpenAnimMs = 240;
    public const int CloseAnimMs = 160;
    public static readonly Size MinSize = new(160, 120);

    public static SolidColorBrush Brush(string key)
        => Application.Current?.TryFindResource(key) as SolidColorBrush ?? Brushes.Gray;

    /// <summary>
    /// Point a widget element's brush at a theme resource so it re-themes
    /// live.
    /// </summary>
    public static void BindBrush(FrameworkElement el, DependencyProperty prop, string themeKey)
        => el.SetResourceReference(prop, themeKey);

    public static void BindBrush(FrameworkContentElement el, DependencyProperty prop, string themeKey)
        => el.SetResourceReference(prop, themeKey);

    public static string DataDir => Profiles.DataDir;

    public static string DataPath(string widgetId, string ext)
        => Path.Combine(DataDir, $"widget-{widgetId}.{ext}");

    /// <summary>
    /// Converts a code point to a string; a code point above the BMP becomes a surrogate pair.
    /// </summary>
    public static string Glyph(int codePoint) => char.ConvertFromUtf32(codePoint);

    public static FontFamily IconFont { get; } = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// A successful parse gives a frozen brush that can be shared across threads; any exception
    /// during parsing gives gray.
    /// </summary>
    public static SolidColorBrush BrushFromHex(string hex)
    {
        try
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
        catch
        {
            return Brushes.Gray;
        }
    }
}
