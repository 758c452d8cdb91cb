/*
 * Builds the shared WPF pieces the time widgets use: large monospaced displays, a read-only one
 * and an editable one, plus accent and secondary buttons. It also converts between TimeSpan and
 * text. Colours and button styles are looked up by resource key, so the displays follow the
 * current theme. Parsing accepts plain minutes or colon-separated parts, and the three formatters
 * trade precision for range as the value grows.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SimpleStart.Services;

namespace SimpleStart.Widgets;

/// <summary>
/// Shared building-blocks and parsing/formatting for the user-facing time widgets
/// (Stopwatch, Timer, Countdown) and their segmented (HH:MM:SS) input.
/// </summary>
internal static class TimeUi
{
    // --- UI ---------------------------------------------------------------

    public static TextBlock Display(string initial)
    {
        var tb = new TextBlock
        {
            Text = initial,
            FontSize = 30,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            FontFamily = new FontFamily("Consolas, Cascadia Mono, monospace")
        };
        // A resource reference rather than a fixed brush, so the colour updates when the
        // "Text.Primary" resource is replaced.
        tb.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
        return tb;
    }

    public static TextBox EditableDisplay(string initial)
    {
        var tb = new TextBox
        {
            Text = initial,
            FontSize = 30,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontFamily = new FontFamily("Consolas, Cascadia Mono, monospace"),
            MinWidth = 110
        };
        tb.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
        // The caret colour follows the "Accent" resource the same way.
        tb.SetResourceReference(System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty, "Accent");
        return tb;
    }

    // --- Parsing / formatting ---------------------------------------------

    /// <summary>Parses minutes, "MM:SS" or "HH:MM:SS"; null when invalid.</summary>
    public static TimeSpan? ParseDuration(string? text)
    {
        // Null is treated like empty, and surrounding whitespace is ignored.
        text = (text ?? "").Trim();
        if (text.Length == 0) return null;
        var parts = text.Split(':');
        // The TimeSpan factories throw on out-of-range values, such as a huge hour count; the
        // catch turns that into null.
        try
        {
            // A single part means fractional minutes, e.g. "1.5" gives 90 seconds.
            if (parts.Length == 1)
                return double.TryParse(parts[0], out var minutes) ? TimeSpan.FromMinutes(minutes) : null;
            // Unparseable parts become -1, so the next check rejects them together with genuinely
            // negative numbers.
            var n = parts.Select(p => int.TryParse(p.Trim(), out var v) ? v : -1).ToArray();
            if (n.Any(v => v < 0)) return null;
            // Fields are not range-checked; TimeSpan normalises them, so "90:75" becomes 1:31:15.
            if (parts.Length == 2) return new TimeSpan(0, n[0], n[1]);
            if (parts.Length == 3) return new TimeSpan(n[0], n[1], n[2]);
        }
        catch { return null; }
        // Four or more parts fall through to null.
        return null;
    }

    public static Button PrimaryButton(string text, Action onClick)
    {
        var b = new Button
        {
            Content = text,
            Style = Style("DialogButtonAccentWidget"),
            Height = 30,
            MinWidth = 72,
            Margin = new Thickness(0, 0, 6, 0)
        };
        // The sender and event args are discarded; the callback takes none.
        b.Click += (_, _) => onClick();
        return b;
    }

    public static Button SecondaryButton(string text, Action onClick)
    {
        var b = new Button
        {
            Content = text,
            Style = Style("DialogButtonWidget"),
            Height = 30,
            MinWidth = 60
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Yields null when the key is missing or is not a Style, which leaves the button with its
    /// default style.
    /// </summary>
    private static Style? Style(string key) => Application.Current.TryFindResource(key) as Style;

    // --- Formatting helpers ----------------------------------------------

    public static string FormatUp(TimeSpan t)
        => t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes}:{t.Seconds:00}.{t.Milliseconds / 100}";

    public static string FormatDown(TimeSpan t)
    {
        // Negative values clamp to zero, so an overrun shows 0:00.
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // From one hour up, hours come from TotalHours; below that, minutes are unpadded, e.g. 75
        // s gives "1:15".
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes}:{t.Seconds:00}";
    }

    public static string FormatCountdown(TimeSpan t)
    {
        // Zero or a past target shows the localised "reached" text.
        if (t <= TimeSpan.Zero) return Loc.Instance["Time.Reached"];
        // Seconds are dropped once a day or more remains, e.g. "1d 2h 3m".
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays}d {t.Hours}h {t.Minutes}m";
        // Below a day, e.g. "5h 0m 7s".
        return $"{t.Hours}h {t.Minutes}m {t.Seconds}s";
    }
}
