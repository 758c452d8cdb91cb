/*
 * Turns a pack's declarative element tree into WPF controls and keeps its time-based text current.
 * The constructor builds the tree once through Build, which dispatches on each node's type and
 * recurses into stacks. Live nodes (clock, date, countdown) register their text block and text
 * function in _live. OnShown refreshes them and starts a one-second DispatcherTimer; OnHidden and
 * OnClosed drop it. Buttons open only targets that ResolveOpenTarget accepts at click time.
 * PackWidgetDescriptor exposes the pack's metadata to the catalogue and creates one view per
 * CreateView call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SimpleStart.Services;

namespace SimpleStart.Widgets.Packs;

/// <summary>
/// Sandboxed widget view built from a pack's declarative tree ("pack" model).
/// No code execution, no arbitrary XAML: only nodes from a fixed whitelist.
/// Named colours resolve through the host theme brushes as resource references
/// (resources switch live); live nodes refresh once per second while the widget is visible.
/// </summary>
public sealed class PackWidgetView : WidgetBase
{
    private readonly WidgetPack _pack;
    /// <summary>
    /// Each entry pairs a text block with the function that produces its text; Build fills the list
    /// and RefreshLive reads it on every tick.
    /// </summary>
    private readonly List<(TextBlock tb, Func<string> fn)> _live = new();
    /// <summary>
    /// Null while hidden; a non-null value tells OnShown that a timer is already running.
    /// </summary>
    private DispatcherTimer? _timer;

    public PackWidgetView(WidgetPack pack)
    {
        _pack = pack;
        WidgetId = pack.CatalogId;
        try
        {
            // The root is built with parentVertical true, so top-level live readouts centre by
            // default; a root of unknown type makes Build return null and leaves the widget blank.
            Content = pack.Content != null ? Build(pack.Content, parentVertical: true) : ErrorBlock();
        }
        catch
        {
            // Entries from a partly built tree are discarded, so the timer never refreshes text
            // blocks that are not on screen.
            _live.Clear();
            Content = ErrorBlock();
        }
    }

    private static TextBlock ErrorBlock()
    {
        var tb = new TextBlock
        {
            Text = "⚠",
            FontSize = 22, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "Text.Tertiary");
        return tb;
    }

    public override string Title => _pack.DisplayName(Loc.Instance.CurrentLanguage);

    public override void OnShown()
    {
        // Refreshing before the timer starts makes the text current at once instead of up to a
        // second later.
        RefreshLive();
        if (_live.Count == 0 || _timer != null) return;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => RefreshLive();
        _timer.Start();
    }

    /// <summary>
    /// Setting the timer to null lets the next OnShown create a fresh one.
    /// </summary>
    public override void OnHidden() { _timer?.Stop(); _timer = null; }
    public override void OnClosed() { _timer?.Stop(); _timer = null; }

    private void RefreshLive()
    {
        foreach (var (tb, fn) in _live)
        {
            string next;
            // A throwing function shows a dash, and the loop goes on to the remaining nodes
            // instead of leaving the tick handler.
            try { next = fn(); } catch { next = "—"; }
            // Assigning only on change avoids a text update every second for a "HH:mm" clock whose
            // text changes once a minute.
            if (tb.Text != next) tb.Text = next;
        }
    }

    // -------- node building --------

    private FrameworkElement? Build(PackElement el, bool parentVertical)
    {
        // Unknown types give null, and stacks skip them silently. Clock defaults to size 30 and
        // "HH:mm"; date defaults to size 13 and the long-date "D" format; spacer height defaults
        // to 8, clamped to 0–1000.
        FrameworkElement? fe = el.Type switch
        {
            "stack" => BuildStack(el),
            "text" => BuildText(el),
            "glyph" => BuildGlyph(el),
            "clock" => BuildLive(el, 30, () => DateTime.Now.ToString(string.IsNullOrWhiteSpace(el.Format) ? "HH:mm" : el.Format)),
            "date" => BuildLive(el, 13, () => DateTime.Now.ToString(string.IsNullOrWhiteSpace(el.Format) ? "D" : el.Format)),
            "countdown" => BuildCountdown(el),
            "image" => BuildImage(el),
            "button" => BuildButton(el),
            "divider" => BuildDivider(),
            "spacer" => new Border { Height = Math.Clamp(el.Size ?? 8, 0, 1000), Background = Brushes.Transparent },
            _ => null
        };
        // Common margin and alignment are applied only to nodes that were actually built.
        if (fe == null) return null;
        ApplyCommon(fe, el, parentVertical);
        return fe;
    }

    private FrameworkElement BuildStack(PackElement el)
    {
        bool horizontal = string.Equals(el.Orientation, "horizontal", StringComparison.OrdinalIgnoreCase);
        var panel = new StackPanel { Orientation = horizontal ? Orientation.Horizontal : Orientation.Vertical };
        // The spacing is clamped to 0–100 and becomes extra right margin in a row or extra bottom
        // margin in a column.
        double gap = Math.Clamp(el.Spacing ?? 0, 0, 100);
        for (int i = 0; i < el.Children.Count; i++)
        {
            // Children of a horizontal stack get parentVertical false, so live readouts inside a
            // row are not auto-centred.
            var child = Build(el.Children[i], parentVertical: !horizontal);
            if (child == null) continue;
            if (gap > 0 && i < el.Children.Count - 1)
            {
                // The gap adds to any margin ApplyCommon already set: a child with margin "4" in a
                // column with spacing 6 ends with bottom 10.
                var m = child.Margin;
                child.Margin = horizontal
                    ? new Thickness(m.Left, m.Top, m.Right + gap, m.Bottom)
                    : new Thickness(m.Left, m.Top, m.Right, m.Bottom + gap);
            }
            panel.Children.Add(child);
        }
        return panel;
    }

    private TextBlock BuildText(PackElement el)
    {
        var tb = new TextBlock
        {
            Text = el.Text is { } loc ? WidgetPack.Pick(loc, Loc.Instance.CurrentLanguage, "") : "",
            FontSize = FontSizeOf(el.Size, 13),
            FontWeight = WeightOf(el.Weight),
            TextWrapping = el.Wrap == true ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Opacity is clamped to 0–1; without it the text stays fully opaque.
        if (el.Opacity is { } op) tb.Opacity = Math.Clamp(op, 0, 1);
        ApplyBrush(tb, TextBlock.ForegroundProperty, el.Color, "Text.Primary");
        return tb;
    }

    private TextBlock BuildGlyph(PackElement el)
    {
        var tb = new TextBlock
        {
            Text = GlyphOf(el.Glyph),
            FontFamily = WidgetKit.IconFont,
            FontSize = FontSizeOf(el.Size, 20)
        };
        ApplyBrush(tb, TextBlock.ForegroundProperty, el.Color, "Text.Primary");
        return tb;
    }

    private TextBlock BuildLive(PackElement el, double defaultSize, Func<string> compute)
    {
        // Live readouts are semibold unless the node names a weight.
        var tb = new TextBlock
        {
            FontSize = FontSizeOf(el.Size, defaultSize),
            FontWeight = WeightOf(el.Weight ?? "semibold")
        };
        ApplyBrush(tb, TextBlock.ForegroundProperty, el.Color, "Text.Primary");
        // The first value is computed at build time, so the text is filled even before the widget
        // is shown.
        try { tb.Text = compute(); } catch { tb.Text = "—"; }
        _live.Add((tb, compute));
        return tb;
    }

    private TextBlock BuildCountdown(PackElement el)
    {
        // The target time is parsed with the invariant culture and read as local time when it has
        // no offset.
        bool parsed = DateTime.TryParse(el.To ?? "", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal, out var target);
        // An unparseable target becomes DateTime.MaxValue, so the span stays positive and the done
        // text never appears.
        if (!parsed) target = DateTime.MaxValue;
        // The done text is picked once here and is not re-localised if the language changes later.
        string done = el.Done ?? Loc.Instance["Time.Reached"];
        return BuildLive(el, 30, () =>
        {
            var span = target - DateTime.Now;
            // At zero or below the done text replaces the countdown.
            return span <= TimeSpan.Zero ? done : TimeUi.FormatCountdown(span);
        });
    }

    /// <summary>
    /// Image node: data: URIs (base64, ≤4 MB decoded, loaded with BitmapCacheOption.OnLoad
    /// so the stream can be released) and https: URLs.
    /// Failed or missing images degrade to a static glyph placeholder.
    /// </summary>
    private FrameworkElement BuildImage(PackElement el)
    {
        // Height defaults to 64 and is clamped to 1–1200; the corner radius is clamped to 0–200.
        double height = Math.Clamp(el.Height ?? 64, 1, 1200);
        var host = new Border
        {
            Height = height,
            CornerRadius = new CornerRadius(Math.Clamp(el.Radius ?? 0, 0, 200)),
            Background = Brushes.Transparent
        };
        var bmp = LoadBitmap(el.Src);
        if (bmp != null)
        {
            // UniformToFill scales the picture to cover the whole border and crops the overflow.
            host.Background = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill };
        }
        else
        {
            var placeholder = new TextBlock
            {
                Text = WidgetKit.Glyph(0xEB9F), // picture placeholder
                FontFamily = WidgetKit.IconFont,
                FontSize = Math.Min(28, height * 0.5),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            placeholder.SetResourceReference(TextBlock.ForegroundProperty, "Text.Tertiary");
            host.Child = placeholder;
        }
        return host;
    }

    private const int MaxImageBytes = 4 * 1024 * 1024; // after base64: ~4 MB decoded

    private static BitmapImage? LoadBitmap(string? src)
    {
        src = (src ?? "").Trim();
        if (src.Length == 0) return null;
        try
        {
            if (src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                int comma = src.IndexOf(',');
                if (comma < 0) return null;
                // Size is estimated from the character count before decoding, in long arithmetic:
                // 8,000,000 characters give 6,000,000 bytes, above the 4,194,304 limit, so nothing
                // is allocated.
                if ((src.Length - comma) * 3L / 4L > MaxImageBytes) return null;
                // Everything after the first comma is decoded as base64, and the media-type part
                // is not examined; invalid base64 throws and ends in the catch, giving null.
                byte[] bytes = Convert.FromBase64String(src[(comma + 1)..]);
                // The exact decoded length is checked again, because the estimate ignores padding.
                if (bytes.Length > MaxImageBytes) return null;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad; // stream can be released
                bmp.StreamSource = new MemoryStream(bytes);
                bmp.EndInit();
                // Freezing makes the bitmap read-only so it can be shared across threads.
                bmp.Freeze();
                return bmp;
            }
            // Only https is loaded; http and any other scheme fall through to null.
            if (src.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Remote: downloaded by WPF.
                return new BitmapImage(new Uri(src));
            }
        }
        catch { /* undecodable / unreachable */ }
        return null;
    }

    private FrameworkElement BuildButton(PackElement el)
    {
        // If the style resource is missing or there is no application, Style is null and the
        // button keeps the default look.
        bool primary = string.Equals(el.StyleKind, "primary", StringComparison.OrdinalIgnoreCase);
        var btn = new Button
        {
            Style = Application.Current?.TryFindResource(primary ? "DialogButtonAccentWidget" : "DialogButtonWidget") as Style,
            Height = 32,
            MinWidth = 60
        };
        string label = el.Text is { } loc ? WidgetPack.Pick(loc, Loc.Instance.CurrentLanguage, "") : "";
        // If the glyph code is invalid, GlyphOf returns an empty string and the icon text block
        // stays empty.
        if (!string.IsNullOrEmpty(el.Glyph))
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock
            {
                Text = GlyphOf(el.Glyph),
                FontFamily = WidgetKit.IconFont,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            });
            if (label.Length > 0)
                sp.Children.Add(new TextBlock { Text = label, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            btn.Content = sp;
        }
        else
        {
            btn.Content = label;
        }
        // The target is copied to a local that the click handler captures.
        string? target = el.Open;
        if (!string.IsNullOrWhiteSpace(target))
        {
            btn.ToolTip = target;
            // Validation runs on each click, so a folder that is deleted after the widget is built
            // is rejected then.
            btn.Click += (_, _) => OpenTarget(target!);
        }
        return btn;
    }

    private static FrameworkElement BuildDivider()
    {
        var b = new Border { Height = 1, Margin = new Thickness(0, 2, 0, 2) };
        b.SetResourceReference(Border.BackgroundProperty, "Divider");
        return b;
    }

    // -------- button targets (URL / existing folder, no shell verbs) --------

    private static void OpenTarget(string raw)
    {
        string? target = ResolveOpenTarget(raw);
        if (target != null) Launch(target);
    }

    /// <summary>
    /// Validated open target for a pack button: an http(s), mailto: or ms-settings: URI,
    /// or an existing folder (env vars expanded). No file launches or shell verbs.
    /// Null when invalid.
    /// </summary>
    public static string? ResolveOpenTarget(string? raw)
    {
        string t = (raw ?? "").Trim();
        if (t.Length == 0) return null;
        // These four schemes are returned unchanged without further parsing.
        if (t.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("ms-settings:", StringComparison.OrdinalIgnoreCase))
            return t;

        string expanded;
        // Environment variables are expanded, so "%USERPROFILE%\Documents" becomes a full folder
        // path.
        try { expanded = Environment.ExpandEnvironmentVariables(t); }
        catch { return null; }
        if (expanded.Length == 0) return null;
        // Network shares are rejected whether they are written with backslashes or forward
        // slashes.
        if (expanded.StartsWith("\\\\") || expanded.StartsWith("//")) return null; // UNC
        // Any remaining scheme-like text is rejected here.
        if (expanded.Contains("://")) return null;
        // Relative paths such as "Documents" or drive-relative "C:foo" are not fully qualified and
        // are rejected.
        if (!Path.IsPathFullyQualified(expanded)) return null;
        if (!Directory.Exists(expanded)) return null; // files/missing paths rejected
        return expanded;
    }

    private static void Launch(string target)
    {
        // Existing folders open in Explorer; anything else, meaning the accepted URIs, goes to the
        // shell for its default handler. Launch failures are swallowed.
        try
        {
            // Folders: explorer.exe with the target as its own argv element
            // (ArgumentList), no shell verb.
            if (Directory.Exists(target))
                Process.Start(new ProcessStartInfo("explorer.exe")
                {
                    UseShellExecute = true,
                    ArgumentList = { target }
                });
            else
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch { /* not launchable from here */ }
    }

    // -------- styling --------

    private static void ApplyCommon(FrameworkElement fe, PackElement el, bool parentVertical)
    {
        // A margin that fails to parse keeps the builder's own margin, such as the divider's
        // 0,2,0,2.
        if (el.Margin != null) fe.Margin = ParseMargin(el.Margin, fe.Margin);
        // An explicit Align always wins, and unknown values keep the current alignment. Without
        // Align, clock, date and countdown nodes in a vertical parent are centred.
        if (el.Align != null)
        {
            fe.HorizontalAlignment = el.Align.ToLowerInvariant() switch
            {
                "left" => HorizontalAlignment.Left,
                "center" => HorizontalAlignment.Center,
                "right" => HorizontalAlignment.Right,
                "stretch" => HorizontalAlignment.Stretch,
                _ => fe.HorizontalAlignment
            };
        }
        else if (parentVertical && fe is TextBlock or Border && el.Type is "clock" or "date" or "countdown")
        {
            fe.HorizontalAlignment = HorizontalAlignment.Center; // live readouts centre by default
        }
        if (el.VAlign != null)
        {
            // Unknown vertical values also leave the current alignment.
            fe.VerticalAlignment = el.VAlign.ToLowerInvariant() switch
            {
                "top" => VerticalAlignment.Top,
                "center" => VerticalAlignment.Center,
                "bottom" => VerticalAlignment.Bottom,
                "stretch" => VerticalAlignment.Stretch,
                _ => fe.VerticalAlignment
            };
        }
    }

    private static Thickness ParseMargin(string s, Thickness fallback)
    {
        // "4" gives a uniform margin, "4,8" gives left/right 4 and top/bottom 8, and "1,2,3,4"
        // sets each side; three values or any unparseable part return the fallback.
        var parts = s.Split(',');
        try
        {
            double[] n = parts.Select(p => double.Parse(p.Trim(), System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return n.Length switch
            {
                1 => new Thickness(n[0]),
                2 => new Thickness(n[0], n[1], n[0], n[1]),
                4 => new Thickness(n[0], n[1], n[2], n[3]),
                _ => fallback
            };
        }
        catch { return fallback; }
    }

    /// <summary>Colour spec: "accent", a host theme brush key, or "#AARRGGBB"/"#RRGGBB".</summary>
    private static void ApplyBrush(FrameworkElement fe, DependencyProperty prop, string? color, string defaultKey)
    {
        string c = (color ?? "").Trim();
        // Hex colours are set as fixed values, so unlike resource keys they do not follow theme
        // switches.
        if (c.StartsWith('#'))
        {
            fe.SetValue(prop, WidgetKit.BrushFromHex(c));
            return;
        }
        // An empty spec uses the default key, "accent" in any case maps to "Accent", and anything
        // else is tried as a resource key.
        string key = c.Length == 0 ? defaultKey : c.Equals("accent", StringComparison.OrdinalIgnoreCase) ? "Accent" : c;
        // A key that is not a Brush in the application resources falls back to the default, so a
        // misspelt colour still follows the theme; with no application the default is always used.
        if (Application.Current?.TryFindResource(key) is not Brush) key = defaultKey;
        fe.SetResourceReference(prop, key);
    }

    /// <summary>
    /// Font sizes are clamped to 1–300 whatever the pack specifies.
    /// </summary>
    private static double FontSizeOf(double? size, double fallback) => Math.Clamp(size ?? fallback, 1, 300);

    /// <summary>
    /// Matching ignores case; unknown or missing weights give Normal.
    /// </summary>
    private static FontWeight WeightOf(string? w) => (w ?? "").ToLowerInvariant() switch
    {
        "bold" => FontWeights.Bold,
        "semibold" => FontWeights.SemiBold,
        "light" => FontWeights.Light,
        _ => FontWeights.Normal
    };

    /// <summary>
    /// The glyph is read as hex, so "E710" gives 0xE710, and it must pass
    /// WidgetPack.IsValidCodePoint; otherwise the text is empty.
    /// </summary>
    private static string GlyphOf(string? hex) =>
        int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out int code) && WidgetPack.IsValidCodePoint(code)
            ? WidgetKit.Glyph(code)
            : "";
}

/// <summary>Catalogue entry backed by a pack; sizes/limits come from the pack.</summary>
public sealed class PackWidgetDescriptor : IWidget
{
    public WidgetPack Pack { get; }

    public PackWidgetDescriptor(WidgetPack pack) { Pack = pack; }

    public string Id => Pack.CatalogId;
    /// <summary>
    /// This returns the pack's name already localised for the current language, not a lookup key.
    /// </summary>
    public string NameKey => Pack.DisplayName(Loc.Instance.CurrentLanguage);
    public string DescKey => Pack.DisplayDescription(Loc.Instance.CurrentLanguage);
    public int GlyphCode => Pack.GlyphCode;
    public Size DefaultSize => Pack.DefaultSize;
    public Size MinSize => Pack.MinSize;
    public bool AllowMultiple => Pack.AllowMultiple;

    /// <summary>
    /// Each call builds a new view with its own live list and timer.
    /// </summary>
    public WidgetBase CreateView() => new PackWidgetView(Pack);
}
