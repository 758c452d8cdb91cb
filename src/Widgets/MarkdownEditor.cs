using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SimpleStart.Widgets;

public sealed class MarkdownEditor : RichTextBox
{
    public event Action? Changed;
    bool _suppress;
    const double GutterW = 22;
    const int MaxIndent = 4;
    const double IndentStep = 18;
    DragHandleAdorner? _dragLayer;
    static Style? _linkStyle;

    static readonly System.Text.RegularExpressions.Regex UrlRx = new(
        @"(?:https?://|www\.)[^\s]+",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase |
        System.Text.RegularExpressions.RegexOptions.Compiled);
    string? _lastLinkifyMiss;

    const string ClipFormat = "SpartanMenu.Notes.Markdown";

    public MarkdownEditor()
    {
        BorderThickness = new Thickness(0);
        Background = Brushes.Transparent;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Padding = new Thickness(GutterW + 2, 2, 2, 2);
        AcceptsTab = true;
        SetValue(Block.LineHeightProperty, 1.0);
        SetResourceReference(ForegroundProperty, "Text.Primary");
        SetResourceReference(CaretBrushProperty, "Text.Primary");

        TextChanged += OnTextChanged;
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewMouseLeftButtonDown += OnPreviewMouseDown;
        ContextMenu = BuildMenu();
        DataObject.AddCopyingHandler(this, OnCopying);
        DataObject.AddPastingHandler(this, OnPasting);
        Loaded += (_, _) => EnsureDragLayer();
        MouseMove += OnGutterMouseMove;
        MouseLeave += (_, _) =>
        {
            // A handle being dragged, or one under the pointer, must stay when the pointer leaves
            // the text area.
            if (_dragLayer is { Dragging: false, HandleHot: false })
                _dragLayer.HideHandle();
        };
        AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) =>
        {
            // A handle parked on a paragraph that has scrolled away would strand there; hide it and let the next hover re-show it. A running drag is left alone.
            if (_dragLayer is { Dragging: false })
                _dragLayer.HideHandle();
        }));
    }

    // ------------------------------------------------------------ lines / serialization

    // Kinds whose paragraphs carry an indent level (Bullet/Numbered/Todo). Keep in step with KindPrefix’s cases.
    static bool IsList(LineKind k) => k is LineKind.Bullet or LineKind.Numbered or LineKind.Todo;

    public string GetMarkdown()
    {
        var sb = new System.Text.StringBuilder();
        bool first = true;
        foreach (var block in Document.Blocks)
        {
            if (!first) sb.Append('\n');
            first = false;
            // Non-paragraph blocks still take up a line, written empty.
            sb.Append(block is Paragraph p ? ParagraphToMarkdown(p) : "");
        }
        return sb.ToString();
    }

    public void SetMarkdown(string? md)
    {
        // Building the document must not fire the change handlers, which would rewrite lines and
        // raise Changed for a load.
        _suppress = true;
        Document.Blocks.Clear();
        // Every line, empty ones included, becomes one paragraph, so GetMarkdown joins them with
        // '\n' to give the same line count back.
        var lines = (md ?? "").Replace("\r\n", "\n").Split('\n');
        foreach (var l in lines)
            Document.Blocks.Add(BuildParagraph(l));
        // Stored numbers may repeat or skip; they are counted afresh as on every edit.
        Renumber();
        _suppress = false;
        CaretPosition = Document.ContentEnd;
    }

    // Leading spaces for a list item's indent level, two per level.
    static string Ind(LineMeta m) => new(' ', 2 * Math.Max(0, m.Indent));
    // The list prefix BuildParagraph recognizes, so a list item round trips.
    static string KindPrefix(LineMeta m) => m.Kind switch
    {
        LineKind.Bullet => "- ",
        LineKind.Numbered => m.Number + ". ",
        LineKind.Todo => m.Checked ? "[x] " : "[] ",
        _ => "",
    };

    static string ParagraphToMarkdown(Paragraph p)
    {
        // A paragraph without meta is written as a body line.
        var meta = p.Tag as LineMeta ?? new LineMeta();
        string content = GetParagraphMarkdown(p);
        return meta.Kind switch
        {
            LineKind.H1 => "# " + content,
            LineKind.H2 => "## " + content,
            LineKind.H3 => "### " + content,
            LineKind.H4 => "#### " + content,
            LineKind.Bullet => Ind(meta) + "- " + content,
            LineKind.Numbered => Ind(meta) + meta.Number + ". " + content,
            LineKind.Todo => Ind(meta) + (meta.Checked ? "[x] " : "[] ") + content,
            LineKind.Divider => "---",
            _ => content,
        };
    }

    static string GetParagraphText(Paragraph p)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var inline in p.Inlines)
            if (inline is Run r) sb.Append(r.Text);
        string s = sb.ToString();
        LineKind kind = (p.Tag as LineMeta)?.Kind ?? LineKind.Body;
        return StripForKind(s, kind);
    }

    static string StripForKind(string raw, LineKind kind) => kind switch
    {
        LineKind.Bullet => StripLeadingBullet(raw),
        LineKind.Numbered => StripLeadingNumber(raw),
        LineKind.Todo => StripLeadingTodoBox(raw),
        _ => raw,                                     // headings, body, divider keep their runs as-is
    };

    // The bullet glyph is the only decoration in the text; it is not content. Shared by markdown extraction, caret math and the “split at caret” logic so offsets agree.
    static string StripLeadingBullet(string s)
    {
        s = s.TrimStart();
        if (s.Length > 0 && (s[0] == '•' || s[0] == '◦' || s[0] == '▪')) s = s[1..];
        return s.TrimStart();
    }

    static string StripLeadingNumber(string s)
    {
        var m = System.Text.RegularExpressions.Regex.Match(s.TrimStart(), @"^\d+\.\s*(.*)$");
        return m.Success ? m.Groups[1].Value : s.TrimStart();
    }

    static string StripLeadingTodoBox(string s)
    {
        s = s.TrimStart();
        if (s.Length > 0 && (s[0] == '\uE739' || s[0] == '\uE73A')) s = s[1..];
        return s.TrimStart();
    }

    // ------------------------------------------------------------ inline (bold / italic / code)

    // A code span is wrapped in a monospace font with a tinted background.
    static readonly FontFamily CodeFont = new("Consolas, Cascadia Mono, Courier New");
    static bool IsCode(Run r) =>
        r.FontFamily?.Source.Contains("Consolas", StringComparison.OrdinalIgnoreCase) == true;

    // A text decoration at a specific location (Strikethrough or Underline).
    static bool HasDeco(Run r, TextDecorationLocation loc) =>
        r.TextDecorations != null && r.TextDecorations.Any(d => d.Location == loc);

    // Emits inline markup for what's in the paragraph, minus the decoration, so the next load rebuilds it rather than pasting markup in as literal glyphs.
    static string GetParagraphMarkdown(Paragraph p)
    {
        LineKind kind = (p.Tag as LineMeta)?.Kind ?? LineKind.Body;

        var runs = p.Inlines.OfType<Run>().ToList();

        // How many characters of the paragraph's text the decoration (bullet/checkbox/number) accounts for, matching what StripForKind above strips.
        var full = new System.Text.StringBuilder();
        foreach (var r in runs) full.Append(r.Text);
        int skip = full.Length - StripForKind(full.ToString(), kind).Length;

        var sb = new System.Text.StringBuilder();
        foreach (var inline in p.Inlines)
        {
            // A Shift+Enter line break is written as a new line, so its two lines stay apart.
            if (inline is LineBreak) { sb.Append('\n'); continue; }
            if (inline is not Run r) continue;
            // A run lying wholly inside the decoration is consumed and contributes nothing; a run
            // straddling the boundary is cut at the remaining skip count.
            if (skip >= r.Text.Length) { skip -= r.Text.Length; continue; }
            string t = skip > 0 ? r.Text[skip..] : r.Text;
            skip = 0;
            sb.Append(RunMarkdown(r, t));
        }
        return sb.ToString();
    }

    static string RunToInlineMarkdown(Run r) => RunMarkdown(r, r.Text);

    // Styling is inferred from the run's formatting, that's what lets normal Ctrl+B/I/U work and still round-trip. Leading and trailing whitespace stays outside the markup: selecting a word with its trailing space and pressing Ctrl+B must not give “**word **”, which the parser would keep as literal stars.
    static string RunMarkdown(Run r, string t)
    {
        if (t.Length == 0) return t;
        // A link's text is written bare, so a link inside bold text loses the bold in the file.
        if (IsLink(r)) return t;                                  // links are plain text in the file and are detected again on load
        if (IsCode(r)) return "`" + t + "`";

        // Whitespace at either end stays outside the markers, because ParseInline would not accept
        // a closer with whitespace before it.
        int lead = 0;
        while (lead < t.Length && char.IsWhiteSpace(t[lead])) lead++;
        int end = t.Length;
        while (end > lead && char.IsWhiteSpace(t[end - 1])) end--;
        // A run of only whitespace is written as is, without markers.
        if (lead >= end) return t;
        string pre = t[..lead], core = t[lead..end], post = t[end..];

        bool bold = r.FontWeight == FontWeights.Bold;
        bool ital = r.FontStyle == FontStyles.Italic;
        string mid = core;
        if (bold && ital) mid = "***" + mid + "***";
        else if (bold) mid = "**" + mid + "**";
        else if (ital) mid = "*" + mid + "*";
        if (HasDeco(r, TextDecorationLocation.Strikethrough)) mid = "~~" + mid + "~~";
        if (HasDeco(r, TextDecorationLocation.Underline)) mid = "<u>" + mid + "</u>";
        // Only a colour set directly on the run is written, so themed or inherited colours never
        // reach the file. The colour tag is written outermost.
        if (r.ReadLocalValue(TextElement.ForegroundProperty) is SolidColorBrush sb)
            mid = $"<c=#{sb.Color.R:X2}{sb.Color.G:X2}{sb.Color.B:X2}>" + mid + "</c>";
        return pre + mid + post;
    }

    static bool Has(string s, int i, string tok) =>
        i + tok.Length <= s.Length && s.AsSpan(i, tok.Length).SequenceEqual(tok.AsSpan());

    static bool IsHex(string s, int start, int count)
    {
        for (int i = start; i < start + count; i++)
            if (!Uri.IsHexDigit(s[i])) return false;
        return true;
    }

    // Inline parser: ***bold italic***, **bold**, *italic*, ~~strike~~, <u>underline</u>, <c=#RRGGBB>color</c> and `code` spans. An opener needs non-whitespace to its right, a closer non-whitespace to its left, otherwise the asterisks stay literal text (so “5 * 3 * 2” is unharmed). Inside a code span nothing else is scanned. It returns structured segments rather than a markup string, so pasted Markdown can be rebuilt as real Runs with the same function.
    readonly record struct Seg(
        string Text,
        bool Bold = false,
        bool Ital = false,
        bool Strike = false,
        bool Under = false,
        bool Code = false,
        string? Color = null);

    static List<Seg> ParseInline(string text)
    {
        var segs = new List<Seg>();
        if (string.IsNullOrEmpty(text))
            return segs;

        var buf = new System.Text.StringBuilder();
        bool bold = false, ital = false, strike = false, under = false, code = false;
        string? color = null;
        // Each change of a flag flushes first, so every segment carries one uniform set of flags.
        void Flush()
        {
            if (buf.Length > 0)
            {
                segs.Add(new Seg(buf.ToString(), bold, ital, strike, under, code, color));
                buf.Clear();
            }
        }

        int n = text.Length, i = 0;
        while (i < n)
        {
            char c = text[i];
            // Inside a code span only the closing backtick is recognised, so asterisks, tags and
            // colour openers in code stay literal. An unclosed backtick runs to the end of the
            // text.
            if (code)
            {
                if (c == '`') { Flush(); code = false; i++; continue; }
                buf.Append(c); i++; continue;
            }

            // Underline and colour tags are not nested or counted: a second opener just sets the
            // flag again, and any closer clears it.
            if (Has(text, i, "<u>"))
            {
                Flush();
                under = true;
                i += 3;
                continue;
            }

            if (Has(text, i, "</u>"))
            {
                Flush();
                under = false;
                i += 4;
                continue;
            }

            // A colour opener is exactly 11 characters, "<c=#" plus six hex digits plus '>'.
            // Example: in "<c=#FF8800>hi</c>" the '>' sits at i + 10 and the digits at i + 4 to i
            // + 9. Anything shorter or non-hex falls through as literal text.
            if (Has(text, i, "<c=#") && i + 11 <= n && text[i + 10] == '>'
                && IsHex(text, i + 4, 6))
            {
                Flush();
                color = "#" + text.Substring(i + 4, 6);
                i += 11;
                continue;
            }

            if (Has(text, i, "</c>"))
            {
                Flush();
                color = null;
                i += 4;
                continue;
            }

            if (c == '`')
            {
                Flush();
                code = true;
                i++;
                continue;
            }

            // Longest token first, so "***" is never read as "**" followed by "*". A lone '*' is
            // tested before "~~" only because the two can't overlap.
            string? tok = Has(text, i, "***") ? "***" : Has(text, i, "**") ? "**" :
                          c == '*' ? "*" : Has(text, i, "~~") ? "~~" : null;
            if (tok != null)
            {
                // Whether this token would close an open span decides which side must be
                // non-whitespace. "***" counts as a closer when either bold or italic is open, and
                // both flags are flipped together.
                bool toggles = tok switch { "***" => bold || ital, "**" => bold, "*" => ital, _ => strike };
                char prev = i > 0 ? text[i - 1] : ' ';
                char next = i + tok.Length < n ? text[i + tok.Length] : ' ';
                // A closer needs non-whitespace before it, an opener non-whitespace after it; anything else stays literal text.
                bool isCloser = toggles ? !char.IsWhiteSpace(prev) : !char.IsWhiteSpace(next);
                if (isCloser)
                {
                    Flush();
                    switch (tok)
                    {
                        case "***":
                            bold = !bold;
                            ital = !ital;
                            break;
                        case "**":
                            bold = !bold;
                            break;
                        case "*":
                            ital = !ital;
                            break;
                        default:
                            strike = !strike;
                            break;
                    }
                    i += tok.Length;
                    continue;
                }
            }

            buf.Append(c);
            i++;
        }
        // Trailing text with no closing marker is still flushed, keeping the open flags it was
        // read under.
        Flush();
        return segs;
    }

    void AppendInlines(Paragraph p, string? content, double fontSize, FontWeight weight)
    {
        var segs = ParseInline(content ?? "");
        if (segs.Count == 0)
        {
            // An empty line still gets one content run, so the caret always has a run to land in
            // and ContentCaret finds it.
            p.Inlines.Add(new Run("")
            {
                FontSize = fontSize,
                FontWeight = weight,
                Tag = "content"
            });
            return;
        }
        foreach (var s in segs)
        {
            if (s.Code)
            {
                AddStyledRun(p, s, s.Text, fontSize, weight);
                continue;
            }
            int cursor = 0;
            // URLs are split out of every non-code segment; a link run takes none of the segment's
            // bold, italic or colour.
            foreach (var (at, len) in FindUrls(s.Text))
            {
                if (at > cursor) AddStyledRun(p, s, s.Text[cursor..at], fontSize, weight);
                p.Inlines.Add(MakeLinkRun(s.Text.Substring(at, len), fontSize));
                cursor = at + len;
            }
            if (cursor < s.Text.Length) AddStyledRun(p, s, s.Text[cursor..], fontSize, weight);
        }
    }

    void AddStyledRun(Paragraph p, Seg s, string text, double fontSize, FontWeight weight)
    {
        if (text.Length == 0) return;
        var run = new Run(text)
        {
            FontSize = fontSize,
            FontWeight = s.Bold ? FontWeights.Bold : weight,
            Tag = "content"
        };
        if (s.Ital) run.FontStyle = FontStyles.Italic;
        if (s.Strike || s.Under)
        {
            var decos = new TextDecorationCollection();
            if (s.Under) decos.Add(TextDecorations.Underline[0]);
            if (s.Strike) decos.Add(TextDecorations.Strikethrough[0]);
            run.TextDecorations = decos;
        }
        if (s.Code)
        {
            run.FontFamily = CodeFont;
            run.SetResourceReference(TextElement.BackgroundProperty, "Search.Bg");
        }
        // A code span never takes a colour, matching RunMarkdown, which writes code spans without
        // other markup.
        if (s.Color is not null && !s.Code) run.Foreground = WidgetKit.BrushFromHex(s.Color);
        p.Inlines.Add(run);
    }

    // Web addresses in plain text, trailing punctuation excluded.
    static IEnumerable<(int At, int Len)> FindUrls(string text)
    {
        // Cheap pre-check so that most plain text never reaches the regex.
        if (text.IndexOf("http", StringComparison.OrdinalIgnoreCase) < 0 &&
            text.IndexOf("www.", StringComparison.OrdinalIgnoreCase) < 0)
            yield break;
        foreach (System.Text.RegularExpressions.Match m in UrlRx.Matches(text))
        {
            int end = m.Length;
            while (end > 0 && ".,;:!?'\")]}»".IndexOf(text[m.Index + end - 1]) >= 0) end--;
            if (end == 0) continue;
            string urlText = text.Substring(m.Index, end);
            // Skip hosts shorter than three characters and hosts without a dot, localhost aside.
            string hostname = urlText.IndexOf("://", StringComparison.Ordinal) is int sch and >= 0
                ? urlText[(sch + 3)..]
                : urlText.Length > 4 ? urlText[4..] : "";

            if (hostname.Length < 3 || (!hostname.Contains('.') && !hostname.StartsWith("localhost", StringComparison.OrdinalIgnoreCase)))
                continue;

            yield return (m.Index, end);
        }
    }

    static bool IsLink(Run r) => Equals(r.Cursor, Cursors.Hand);

    // Built once and shared by every link Run: themed foreground, underline on hover.
    static Style LinkStyle => _linkStyle ??= MakeLinkStyle();

    static Style MakeLinkStyle()
    {
        var style = new Style(typeof(Run));
        style.Setters.Add(new Setter(TextElement.ForegroundProperty, new DynamicResourceExtension("Link.Fg")));
        var hover = new Trigger
        {
            Property = ContentElement.IsMouseOverProperty,
            Value = true,
        };
        hover.Setters.Add(new Setter(Inline.TextDecorationsProperty, TextDecorations.Underline));
        style.Triggers.Add(hover);
        return style;
    }

    Run MakeLinkRun(string url, double fontSize)
    {
        return new Run(url)
        {
            FontSize = fontSize,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            Style = LinkStyle,
            Tag = "content",
            ToolTip = url + "\n" + SimpleStart.Services.Loc.Instance["Notes.LinkHint"]
        };
    }

    static void OpenLink(string url)
    {
        url = url.Trim();
        if (url.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            url = "https://" + url;

        // The scheme is whitelisted, no file:// or custom shell: handlers from ordinary text.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return;

        // Any failure to start the browser is swallowed, so a bad link never ends up as an error
        // in the editor.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
    }

    // ------------------------------------------------------------ paragraph building

    Paragraph BuildParagraph(string? line)
    {
        line ??= "";
        line = line.Replace('\uE739'.ToString(), "").Replace('\uE73A'.ToString(), "");
        string t = line.Trim();
        if (t == "---") return MakeDivider();

        // Headings are recognised before indentation, so "  # x" with leading spaces is not a
        // heading; it falls through and becomes a body line.
        int hashes = 0;
        while (hashes < line.Length && line[hashes] == '#') hashes++;
        if (hashes >= 1 && hashes <= 4 && hashes < line.Length && line[hashes] == ' ')
        {
            var kind = (LineKind)((int)LineKind.H1 + (hashes - 1));
            return MakeText(kind, line[(hashes + 1)..]);
        }

        int lead = 0;
        while (lead < line.Length && line[lead] == ' ') lead++;
        // Two spaces per level, capped at MaxIndent. Example: six leading spaces give level 3, and
        // twelve give 4, not 6.
        int level = Math.Min(lead / 2, MaxIndent);
        string rest = line[lead..];

        if (rest.StartsWith("- "))
            return MakeBullet(rest[2..], level);

        // "N. " becomes a numbered item only when the part before the first dot parses as an
        // integer, so "v1.2 " and "e.g. x" stay body lines. The number here is replaced later by
        // Renumber.
        int dot = rest.IndexOf('.');
        if (dot > 0 && dot + 1 < rest.Length && rest[dot + 1] == ' ' &&
            int.TryParse(rest[..dot], out int num))
            return MakeNumbered(num, rest[(dot + 2)..], level);

        // The empty box form "[] " is tested exactly, and the checked form "[x] "
        // case-insensitively.
        if (rest.StartsWith("[] "))
            return MakeTodo(false, rest[3..], level);

        if (rest.StartsWith("[x] ", StringComparison.OrdinalIgnoreCase))
            return MakeTodo(true, rest[4..], level);

        // The original line, spaces included, is used, so unrecognised indentation stays in the
        // body text.
        return MakeText(LineKind.Body, line);
    }

    Paragraph MakeText(LineKind kind, string? text)
    {
        var p = NewPara(kind);
        AppendInlines(p, text, FontSizeFor(kind), WeightFor(kind));
        return p;
    }

    static double FontSizeFor(LineKind kind) => kind switch
    {
        LineKind.H1 => 18.7,
        LineKind.H2 => 15.3,
        LineKind.H3 => 13.2,
        LineKind.H4 => 11.5,
        _ => 13.0,
    };

    static FontWeight WeightFor(LineKind kind) =>
        kind is LineKind.H1 or LineKind.H2 or LineKind.H3 or LineKind.H4 ? FontWeights.SemiBold : FontWeights.Normal;

    // Depth-aware bullet glyph.
    static string BulletGlyph(int level) => level switch
    {
        0 => "•",
        1 => "◦",
        _ => "▪",
    };

    Paragraph MakeBullet(string text, int level = 0)
    {
        var p = NewPara(LineKind.Bullet);
        ((LineMeta)p.Tag).Indent = level;
        // A negative text indent pulls the marker left into the margin, so wrapped lines align
        // under the text, not under the glyph.
        p.TextIndent = -14;
        p.Margin = new Thickness(16 + IndentStep * level, 0, 0, 0);
        // The marker run has no "content" tag, so caret and offset code skip it. Its two trailing
        // spaces are removed again by StripLeadingBullet.
        p.Inlines.Add(new Run(BulletGlyph(level) + "  ") { FontSize = 13, Tag = "marker" });
        AppendInlines(p, text, 13, FontWeights.Normal);
        return p;
    }

    Paragraph MakeNumbered(int num, string text, int level = 0)
    {
        var p = NewPara(LineKind.Numbered);
        var meta = ((LineMeta)p.Tag);
        meta.Number = num;
        meta.Indent = level;
        p.TextIndent = -18; p.Margin = new Thickness(20 + IndentStep * level, 0, 0, 0);
        p.Inlines.Add(new Run($"{num}.  ") { FontSize = 13, Tag = "marker" });
        AppendInlines(p, text, 13, FontWeights.Normal);
        return p;
    }

    static string BoxGlyph(bool isChecked) => isChecked ? "\uE73A" : "\uE739";

    Paragraph MakeTodo(bool isChecked, string text, int level = 0)
    {
        var p = NewPara(LineKind.Todo);
        var meta = ((LineMeta)p.Tag);
        meta.Checked = isChecked;
        meta.Indent = level;
        p.TextIndent = -18; p.Margin = new Thickness(20 + IndentStep * level, 0, 0, 0);
        var box = new Run(BoxGlyph(isChecked))
        {
            FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 14,
            Tag = "todobox"
        };
        box.SetResourceReference(TextElement.ForegroundProperty, isChecked ? "Accent" : "Text.Secondary");
        p.Inlines.Add(box);
        p.Inlines.Add(new Run("  ") { FontSize = 13, Tag = "marker" });
        AppendInlines(p, text, 13, FontWeights.Normal);
        return p;
    }

    Paragraph MakeDivider()
    {
        var p = NewPara(LineKind.Divider);
        // The rule is far wider than any editor; the paragraph clips it to the available width.
        var rule = new System.Windows.Shapes.Rectangle { Height = 1, Width = 9999, Opacity = 0.85, VerticalAlignment = VerticalAlignment.Center };
        rule.SetResourceReference(Shape.FillProperty, "Text.Primary");
        p.Inlines.Add(new InlineUIContainer(rule));
        p.ContextMenu = null;
        return p;
    }

    static Paragraph NewPara(LineKind kind)
    {
        var p = new Paragraph { Margin = new Thickness(0) };
        p.Tag = new LineMeta { Kind = kind };
        return p;
    }

    // ------------------------------------------------------------ interactions

    void ToggleTodo(Paragraph p)
    {
        if (p.Tag is not LineMeta meta || meta.Kind != LineKind.Todo) return;
        meta.Checked = !meta.Checked;
        if (p.Inlines.FirstInline is Run box && box.Tag as string == "todobox")
        {
            box.Text = BoxGlyph(meta.Checked);
            box.SetResourceReference(TextElement.ForegroundProperty, meta.Checked ? "Accent" : "Text.Secondary");
        }
        Changed?.Invoke();
    }

    void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A plain click on a link opens it; with Ctrl held the click just places the caret.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            var hit = GetPositionFromPoint(e.GetPosition(this), snapToText: false);
            // The position is taken without snapping, so only a click directly on the link's text
            // opens it.
            if (hit?.Parent is Run r && IsLink(r))
            {
                OpenLink(r.Text);
                e.Handled = true;
                return;
            }
        }

        var pos = GetPositionFromPoint(e.GetPosition(this), snapToText: true);
        var p = pos?.Paragraph;
        if (p?.Tag is not LineMeta { Kind: LineKind.Todo }) return;
        // Only a click on the checkbox glyph itself toggles it.
        if (p.Inlines.FirstInline is not Run box || box.Tag is not "todobox") return;
        // A click snapped to a point outside the glyph, in the spacer or the content, falls
        // through to normal caret placement.
        if (pos!.CompareTo(box.ContentStart) < 0 || pos.CompareTo(box.ContentEnd) > 0) return;

        ToggleTodo(p);
        e.Handled = true;
    }

    void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppress) return;

        // A body line whose text now starts with a markdown prefix becomes that kind of line.
        var caretP = CaretPosition?.Paragraph;
        // Only body lines are converted, so typing "- " inside an existing list item does not nest
        // a new prefix.
        if (caretP is not null && (caretP.Tag as LineMeta)?.Kind == LineKind.Body)
        {
            string text = GetParagraphText(caretP);
            if (LooksLikePrefix(text))
            {
                _suppress = true;
                // The line is rebuilt from its markdown, which keeps bold, italic, colour and code,
                // unless a format mark comes before the prefix; then from its plain text.
                string md = GetParagraphMarkdown(caretP);
                var newP = BuildParagraph(LooksLikePrefix(md) ? md : text);
                Document.Blocks.InsertAfter(caretP, newP);
                Document.Blocks.Remove(caretP);
                if ((newP.Tag as LineMeta)?.Kind == LineKind.Divider)
                {
                    // A divider holds no text, so typing continues on a new body line after it.
                    var body = BuildParagraph("");
                    Document.Blocks.InsertAfter(newP, body);
                    CaretPosition = body.ContentStart;
                }
                else
                {
                    CaretPosition = ContentCaret(newP);
                }
                _suppress = false;
                // Renumber runs here with _suppress cleared again, and once more below; both
                // passes are harmless since Renumber writes marker text only when it changes.
                Renumber();
            }
        }

        // Keep link runs in step with the text of the caret's paragraph and the one before it.
        var now = CaretPosition?.Paragraph;
        if (now is not null)
        {
            RelinkifyIfNeeded(now);
            // The caret paragraph is read again because RelinkifyIfNeeded may have replaced the
            // paragraph object it was in.
            now = CaretPosition?.Paragraph;
            if (now?.PreviousBlock is Paragraph before)
                RelinkifyIfNeeded(before);
        }

        Renumber();
        Changed?.Invoke();
    }

    // Rebuilds a paragraph whose link runs no longer match the URLs in its text, keeping the caret at the same content offset. A text that has already been rebuilt once is remembered, so the same state is not rebuilt again.
    void RelinkifyIfNeeded(Paragraph p)
    {
        if (p.Tag is not LineMeta meta || meta.Kind == LineKind.Divider) return;

        var runs = p.Inlines.OfType<Run>().ToList();

        // Code spans are masked so URLs inside them never count.
        var full = new System.Text.StringBuilder();
        // Code runs are replaced by spaces of equal length, so URL positions still match offsets
        // in the real run text while URLs inside code are never found.
        foreach (var r in runs)
            full.Append(IsCode(r) ? new string(' ', r.Text.Length) : r.Text);
        string whole = full.ToString();

        var desired = FindUrls(whole).ToList();
        // Ranges already shown as links, adjacent link runs merged.
        var covered = new List<(int At, int Len)>();
        int i = 0;
        foreach (var r in runs)
        {
            if (IsLink(r) && r.Text.Length > 0)
            {
                // A link split over adjacent runs, for example by a formatting change, is merged
                // into one covered range, so it compares equal to the single range FindUrls
                // reports.
                if (covered.Count > 0 && covered[^1].At + covered[^1].Len == i)
                    covered[^1] = (covered[^1].At, covered[^1].Len + r.Text.Length);
                else
                    covered.Add((i, r.Text.Length));
            }
            i += r.Text.Length;
        }
        if (desired.SequenceEqual(covered)) return;

        // Remembering the last text that needed a rebuild stops a loop. If rebuilding from
        // markdown still yields link runs that differ from what FindUrls wants, the same text
        // would otherwise be rebuilt on every change.
        if (whole == _lastLinkifyMiss) return;
        _lastLinkifyMiss = whole;

        // Only the paragraph holding the caret gets the caret restored. Its offset is measured in
        // content text before the rebuild and reapplied to the new runs.
        bool restoreCaret = ReferenceEquals(CaretPosition?.Paragraph, p);
        int caretOffset = restoreCaret ? ContentBeforeCaret(p, meta, GetParagraphText(p)).Length : 0;

        _suppress = true;
        // The paragraph is rebuilt through its own markdown, which turns link runs back into plain
        // text and lets AppendInlines detect URLs again from scratch.
        var np = BuildParagraph(ParagraphToMarkdown(p));
        Document.Blocks.InsertAfter(p, np);
        Document.Blocks.Remove(p);
        if (restoreCaret)
            CaretPosition = CaretAtContentOffset(np, caretOffset);
        _suppress = false;
    }

    // True when the text starts with a markdown line prefix: list item, checkbox, divider, heading or “N. ”.
    static bool LooksLikePrefix(string text)
    {
        // List, checkbox, number and divider prefixes may sit after indent spaces, but headings
        // must start the raw text, matching BuildParagraph, which checks hashes before
        // indentation.
        string t = text.TrimStart(' ');
        return t.StartsWith("- ") || t.StartsWith("[] ") || t.StartsWith("[x] ", StringComparison.OrdinalIgnoreCase) ||
               t.Trim() == "---" ||
               text.StartsWith("# ") || text.StartsWith("## ") || text.StartsWith("### ") || text.StartsWith("#### ") ||
               (System.Text.RegularExpressions.Regex.IsMatch(t, @"^\d+\. ") && int.TryParse(t[..t.IndexOf('.')], out _));
    }

    void ReplaceParagraph(Paragraph oldP, Paragraph newP)
    {
        Document.Blocks.InsertAfter(oldP, newP);
        Document.Blocks.Remove(oldP);
        CaretPosition = newP.ContentEnd;
    }

    // Caret at the start of the first content run (Tag “content”), past any decoration runs; the paragraph end when there is none.
    static TextPointer ContentCaret(Paragraph p) =>
        p.Inlines.OfType<Run>().FirstOrDefault(r => r.Tag as string == "content")?.ContentStart ?? p.ContentEnd;

    // True when the only thing before the caret is prefix decoration (the whole line, when empty). Compared in document order, so a caret parked before the first content Run still counts as line start. Callers handle divider lines separately.
    bool IsCaretAtLineStart(Paragraph para)
    {
        // A selection never counts as line start, so Backspace over a selection keeps its default
        // delete.
        if (!Selection.IsEmpty) return false;
        var pointer = CaretPosition;
        if (pointer is null) return false;
        // Compared in document order against the first content run, so a caret parked between
        // marker runs still counts as being at the start.
        var first = para.Inlines.OfType<Run>().FirstOrDefault(r => r is { Tag: "content" })?.ContentStart ?? para.ContentStart;
        return pointer.CompareTo(first) <= 0;
    }

    // Back to a normal body line, no other paragraph is touched.
    void StripToBody(Paragraph para)
    {
        string md = GetParagraphMarkdown(para);
        _suppress = true;
        var body = MakeText(LineKind.Body, md);
        Document.Blocks.InsertAfter(para, body);
        Document.Blocks.Remove(para);
        CaretPosition = body.ContentStart;
        _suppress = false;
        Renumber();
        Changed?.Invoke();
    }

    // The paragraph's plain content text up to the caret, decoration stripped; empty when it doesn't line up with the full content text.
    string ContentBeforeCaret(Paragraph para, LineMeta m, string full)
    {
        // The range from the paragraph start includes the decoration, so it is stripped the same
        // way as the full text before the prefix test.
        string beforeCaret = StripForKind(new TextRange(para.ContentStart, CaretPosition!).Text, m.Kind);
        return full.StartsWith(beforeCaret, StringComparison.Ordinal) ? beforeCaret : "";
    }

    // A list item indents at most one level deeper than the list paragraph before it, and never past MaxIndent; with no list above it stays flush left.
    static int MaxIndentFor(Paragraph para)
    {
        // Non-paragraph blocks are skipped, so only the nearest paragraph above decides the
        // allowed depth.
        var prev = para.PreviousBlock;
        while (prev is not null and not Paragraph) prev = prev.PreviousBlock;
        if (prev is Paragraph { Tag: LineMeta prevMeta } && IsList(prevMeta.Kind))
            return Math.Min(prevMeta.Indent + 1, MaxIndent);
        return 0;
    }

    // Shift+Tab/Tab on a list paragraph (any kind): same kind, same content, level + delta. The caret keeps its offset in the content text.
    void ChangeIndent(Paragraph para, LineMeta m, int delta)
    {
        // Clamped to 0 and to the depth the paragraph above allows. A move that would not change
        // the level leaves the paragraph untouched and raises no Changed.
        int next = Math.Clamp(m.Indent + delta, 0, MaxIndentFor(para));
        if (next == m.Indent) return;
        string full = GetParagraphText(para);
        string beforeCaret = ContentBeforeCaret(para, m, full);

        _suppress = true;
        // The line is rebuilt as markdown with the new indent, so marker glyph, margin and text
        // indent all follow the new level.
        var np = BuildParagraph(new string(' ', 2 * next) + KindPrefix(m) + GetParagraphMarkdown(para));
        Document.Blocks.InsertAfter(para, np);
        Document.Blocks.Remove(para);
        CaretPosition = CaretAtContentOffset(np, beforeCaret.Length);
        _suppress = false;
        Renumber();
        Changed?.Invoke();
    }

    // Splits the paragraph's inline markdown at the caret, decoration excluded.
    (string Before, string After) SplitMarkdownAtCaret(Paragraph p, LineMeta m)
    {
        string full = GetParagraphText(p);
        string beforeCaret = ContentBeforeCaret(p, m, full);
        // A caret at the content start, or one whose position does not line up with the content
        // text, puts the whole line after the split.
        if (beforeCaret.Length == 0) return ("", GetParagraphMarkdown(p));
        if (beforeCaret.Length >= full.Length) return (GetParagraphMarkdown(p), "");

        var caret = CaretPosition!;
        var runs = p.Inlines.OfType<Run>().ToList();
        int total = 0;
        foreach (var r in runs) total += r.Text.Length;
        // excess is the number of decoration characters (marker or checkbox) at the front of the
        // runs. It is used up run by run, so only the leading runs lose text.
        int excess = total - full.Length;

        var beforeSb = new System.Text.StringBuilder();
        var afterSb = new System.Text.StringBuilder();
        bool split = false;
        foreach (var inline in p.Inlines)
        {
            // A line break goes to the side of the caret it stands on.
            if (inline is LineBreak) { (split ? afterSb : beforeSb).Append('\n'); continue; }
            if (inline is not Run r) continue;
            string t = r.Text;
            int skip = Math.Min(excess, t.Length);
            excess -= skip;
            // Only the first run containing the caret is split. A caret on the boundary between
            // two runs is matched by the earlier one, and everything after goes to afterSb.
            if (!split && caret.CompareTo(r.ContentStart) >= 0 && caret.CompareTo(r.ContentEnd) <= 0)
            {
                // The caret may sit inside the decoration counted in `skip`; the cut never goes before the content.
                int caretOffset = Math.Clamp(r.ContentStart.GetOffsetToPosition(caret), 0, t.Length);
                // The cut is never before skip, so a caret inside the marker still gives an empty
                // "before" part instead of a slice of the decoration.
                int cutoff = Math.Max(caretOffset, skip);
                beforeSb.Append(RunMarkdown(r, t[skip..cutoff]));
                afterSb.Append(RunMarkdown(r, t[cutoff..]));
                split = true;
            }
            else if (t.Length > skip)
            {
                (split ? afterSb : beforeSb).Append(RunMarkdown(r, t[skip..]));
            }
        }
        return (beforeSb.ToString(), afterSb.ToString());
    }

    // Caret at a given offset in the paragraph's content text: marker and checkbox runs are skipped, they aren't part of it.
    static TextPointer CaretAtContentOffset(Paragraph p, int offset)
    {
        foreach (var r in p.Inlines.OfType<Run>())
        {
            if (r.Tag is "marker" or "todobox") continue;
            // An offset equal to a run's length lands at that run's end rather than moving to the
            // next run, keeping the caret inside the formatting it was in.
            if (offset <= r.Text.Length)
                return r.ContentStart.GetPositionAtOffset(offset) ?? r.ContentEnd;
            offset -= r.Text.Length;
        }
        // An offset past all content puts the caret at the paragraph end.
        return p.ContentEnd;
    }

    // Enter inside a list item: the text before the caret stays, the rest starts a new item of the same kind and level (next number, unchecked box).
    void SplitListItem(Paragraph para, LineMeta m)
    {
        var (before, after) = SplitMarkdownAtCaret(para, m);
        // The new item keeps the same indent. Its number is only provisional, since Renumber
        // rewrites it.
        string lead = new string(' ', 2 * m.Indent);
        _suppress = true;
        var bp = BuildParagraph(lead + KindPrefix(m) + before);
        Document.Blocks.InsertAfter(para, bp);
        Document.Blocks.Remove(para);

        string leadIn = m.Kind switch
        {
            LineKind.Numbered => (m.Number + 1) + ". ",
            LineKind.Todo => "[] ",
            _ => "- ",
        };
        var ap = BuildParagraph(lead + leadIn + after);
        Document.Blocks.InsertAfter(bp, ap);
        CaretPosition = ContentCaret(ap);
        _suppress = false;
        Renumber();
        Changed?.Invoke();
    }

    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var para = CaretPosition?.Paragraph;
        var m = para?.Tag as LineMeta;
        if (m is null) return;

        if (e.Key == Key.Tab && IsList(m.Kind))
        {
            ChangeIndent(para!, m, (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1);
            e.Handled = true;
            return;
        }

        // Backspace at the start of a decorated line: a divider is removed, a nested list item steps out one level, anything else becomes a body line.
        if (e.Key == Key.Back && m.Kind != LineKind.Body && IsCaretAtLineStart(para!))
        {
            if (m.Kind == LineKind.Divider)
            {
                _suppress = true;
                Document.Blocks.Remove(para!);
                _suppress = false;
                Changed?.Invoke();
            }
            else if (IsList(m.Kind) && m.Indent > 0) ChangeIndent(para!, m, -1);
            else StripToBody(para!);
            e.Handled = true;
            return;
        }

        // Backspace at the start of a body line under a divider removes the divider too, rather
        // than merging the text into the divider's paragraph, which is written as "---" alone.
        if (e.Key == Key.Back && m.Kind == LineKind.Body && IsCaretAtLineStart(para!)
            && para!.PreviousBlock is Paragraph { Tag: LineMeta { Kind: LineKind.Divider } } rule)
        {
            _suppress = true;
            Document.Blocks.Remove(rule);
            _suppress = false;
            Changed?.Invoke();
            e.Handled = true;
            return;
        }

        // Shift+Enter keeps the default line break inside the paragraph.
        if (e.Key != Key.Enter || (Keyboard.Modifiers & ModifierKeys.Shift) != 0) return;

        if (!Selection.IsEmpty)
        {
            // Enter over a selection first deletes it.
            Selection.Text = "";
            para = CaretPosition?.Paragraph;
            if ((m = para?.Tag as LineMeta) is null) return;
        }

        if (IsList(m.Kind))
        {
            // Only whitespace left in the item means "empty", which makes Enter leave the list
            // instead of adding another blank item.
            if (string.IsNullOrWhiteSpace(GetParagraphText(para!)))
            {
                // An empty item steps out one level, and at the top level becomes a body line.
                if (m.Indent > 0)
                    ChangeIndent(para!, m, -1);
                else
                {
                    _suppress = true;
                    var np = BuildParagraph("");
                    ReplaceParagraph(para!, np);
                    CaretPosition = np.ContentStart;
                    _suppress = false;
                    Renumber();
                    Changed?.Invoke();
                }
            }
            else
            {
                SplitListItem(para!, m);
            }
            e.Handled = true;
            return;
        }

        if (m.Kind is LineKind.H1 or LineKind.H2 or LineKind.H3 or LineKind.H4)
        {
            var (before, after) = SplitMarkdownAtCaret(para!, m);
            _suppress = true;
            Paragraph newInsert;
            // Enter at the end of a heading opens a body line below and leaves the heading whole;
            // from the middle, the rest of the text moves to a new body line.
            if (after.Length > 0)
            {
                var heading = MakeText(m.Kind, before);
                Document.Blocks.InsertAfter(para!, heading);
                Document.Blocks.Remove(para!);
                newInsert = MakeText(LineKind.Body, after);
                Document.Blocks.InsertAfter(heading, newInsert);
            }
            else
            {
                newInsert = BuildParagraph("");
                Document.Blocks.InsertAfter(para!, newInsert);
            }
            CaretPosition = newInsert.ContentStart;
            _suppress = false;
            e.Handled = true;
            Changed?.Invoke();
            return;
        }

        if (m.Kind == LineKind.Divider)
        {
            _suppress = true;
            // A divider is not emptied, a new body line appears after it.
            var np = BuildParagraph("");
            Document.Blocks.InsertAfter(para!, np);
            CaretPosition = np.ContentStart;
            _suppress = false;
            e.Handled = true;
            Changed?.Invoke();
        }
    }

    // List numbers count per indent level: a deeper level restarts under each parent item, and any block that is not a list item ends the list.
    void Renumber()
    {
        // The previous value is restored rather than cleared, because Renumber runs inside blocks
        // that already hold _suppress and must not drop it early.
        bool prev = _suppress;
        _suppress = true;
        // One counter per indent level, 0 to MaxIndent, plus one spare so the reset loop below
        // always has a slot after the deepest level.
        int[] counters = new int[MaxIndent + 2];
        foreach (var block in Document.Blocks)
        {
            if (block is not Paragraph p || p.Tag is not LineMeta m || !IsList(m.Kind))
            {
                System.Array.Clear(counters);
                continue;
            }
            int lvl = Math.Clamp(m.Indent, 0, MaxIndent);
            // Every deeper level restarts under this item, so a nested numbered list begins again
            // at 1 under each parent.
            for (int h = lvl + 1; h < counters.Length; h++) counters[h] = 0;
            if (m.Kind != LineKind.Numbered)
            {
                // A bullet or checkbox item at this level breaks the numbered run, so a numbered
                // item after it starts again at 1.
                counters[lvl] = 0;
                continue;
            }
            counters[lvl]++;
            m.Number = counters[lvl];
            var marker = p.Inlines.OfType<Run>().FirstOrDefault(r => r.Tag as string == "marker");
            if (marker is null) continue;
            string expected = $"{m.Number}.  ";
            // The marker text is written only when it differs, which keeps untouched paragraphs
            // free of text changes.
            if (marker.Text != expected) marker.Text = expected;
        }
        _suppress = prev;
    }

    // ------------------------------------------------------------ clipboard / inline formatting

    // Copy puts the selection on the clipboard twice: as markdown with inline marks under a custom format, so a paste into a note rebuilds the formatting, and as plain text for every other target. Lines copied whole keep their line prefix.
    string SelectionToMarkdown(bool inlineMarks)
    {
        var sel = Selection;
        if (sel.IsEmpty) return "";
        var sb = new System.Text.StringBuilder();
        bool first = true;
        foreach (var block in Document.Blocks)
        {
            // Paragraphs before the selection are skipped, and the walk stops at the first
            // paragraph after it, relying on document order.
            if (block is not Paragraph p || p.ContentEnd.CompareTo(sel.Start) <= 0) continue;
            if (p.ContentStart.CompareTo(sel.End) >= 0) break;

            var segStart = p.ContentStart.CompareTo(sel.Start) >= 0 ? p.ContentStart : sel.Start;
            var segEnd = p.ContentEnd.CompareTo(sel.End) <= 0 ? p.ContentEnd : sel.End;
            string raw = new TextRange(segStart, segEnd).Text;
            var meta = p.Tag as LineMeta ?? new LineMeta();
            var lineStart = p.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
            // A selection that starts inside the marker still counts as starting at line start, so
            // the line prefix is kept.
            bool fromLineStart = segStart.CompareTo(lineStart) <= 0;
            string plain = StripForKind(raw, meta.Kind);
            // A line also counts as whole when its selected plain text equals the full content
            // text, for example when the selection starts right after the marker.
            bool wholeLine = fromLineStart || plain == GetParagraphText(p);
            string content = inlineMarks ? SegmentMarkdown(p, meta, segStart, segEnd) : plain;

            if (!first) sb.Append('\n');
            first = false;
            if (wholeLine && meta.Kind != LineKind.Body)
            {
                if (meta.Kind == LineKind.Divider)
                    sb.Append("---");
                else if (meta.Kind is LineKind.H1 or LineKind.H2 or LineKind.H3 or LineKind.H4)
                    sb.Append(new string('#', (int)meta.Kind - (int)LineKind.H1 + 1) + " " + content);
                else
                    sb.Append(Ind(meta) + KindPrefix(meta) + content);
            }
            else
            {
                sb.Append(content);
            }
        }
        return sb.ToString();
    }

    // Inline markdown for the part of a paragraph between two positions, decoration excluded.
    static string SegmentMarkdown(Paragraph p, LineMeta meta, TextPointer segStart, TextPointer segEnd)
    {
        var runs = p.Inlines.OfType<Run>().ToList();
        var full = new System.Text.StringBuilder();
        foreach (var r in runs) full.Append(r.Text);
        int skip = full.Length - StripForKind(full.ToString(), meta.Kind).Length;

        var sb = new System.Text.StringBuilder();
        int pos = 0;
        foreach (var inline in p.Inlines)
        {
            // A line break inside the selection is copied as a new line.
            if (inline is LineBreak lb)
            {
                if (segStart.CompareTo(lb.ElementStart) <= 0 && segEnd.CompareTo(lb.ElementEnd) >= 0) sb.Append('\n');
                continue;
            }
            if (inline is not Run r) continue;
            int len = r.Text.Length;
            int from = segStart.CompareTo(r.ContentStart) <= 0 ? 0
                : segStart.CompareTo(r.ContentEnd) >= 0 ? len
                : Math.Clamp(r.ContentStart.GetOffsetToPosition(segStart), 0, len);
            int to = segEnd.CompareTo(r.ContentEnd) >= 0 ? len
                : segEnd.CompareTo(r.ContentStart) <= 0 ? 0
                : Math.Clamp(r.ContentStart.GetOffsetToPosition(segEnd), 0, len);
            // The decoration is skipped by counting characters across runs from the paragraph
            // start, so a selection that covers the marker never copies it.
            int start = Math.Max(from, Math.Clamp(skip - pos, 0, len));
            if (start < to) sb.Append(RunMarkdown(r, r.Text[start..to]));
            pos += len;
        }
        return sb.ToString();
    }

    void OnCopying(object sender, DataObjectCopyingEventArgs e)
    {
        // Drag-drop keeps the default data object.
        if (e.IsDragDrop) return;
        try
        {
            // ClipFormat keeps the inline markup for pasting back into a note; UnicodeText is plain text for every other target.
            string md = SelectionToMarkdown(inlineMarks: true);
            // With nothing selected the default copy goes ahead untouched.
            if (md.Length == 0) return;
            e.DataObject.SetData(ClipFormat, md);
            e.DataObject.SetData(DataFormats.UnicodeText, SelectionToMarkdown(inlineMarks: false));
        }
        catch { /* never let clipboard bookkeeping cancel a copy the default handler would otherwise complete */ }
    }

    void OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        string text;
        try
        {
            // The note format is preferred, so a copy from another note brings its markup back;
            // otherwise plain text is used, and other formats fall through to the default paste.
            if (e.DataObject.GetDataPresent(ClipFormat)) text = e.DataObject.GetData(ClipFormat) as string ?? "";
            else if (e.DataObject.GetDataPresent(DataFormats.UnicodeText)) text = e.DataObject.GetData(DataFormats.UnicodeText) as string ?? "";
            else return;
        }
        catch { return; }
        if (text.Length == 0) return;

        // Lone carriage returns count as line breaks too, so text from any line-ending convention
        // splits the same way.
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        if (lines.Length == 1 && !LooksLikePrefix(lines[0]))
        {
            // A single line without a line prefix: plain text is left to the default paste, inline markdown is rebuilt as runs at the caret.
            if (!HasInlineMarks(lines[0])) return;
            e.CancelCommand();
            _suppress = true;
            if (!Selection.IsEmpty) Selection.Text = "";
            PasteInlineAtCaret(lines[0]);
            _suppress = false;
            Renumber();
            Changed?.Invoke();
            return;
        }

        // Multi-line (or a line with a prefix): each pasted line becomes its own block after the caret's paragraph.
        e.CancelCommand();
        _suppress = true;
        if (!Selection.IsEmpty) Selection.Text = "";

        var anchor = CaretPosition?.Paragraph;
        // An empty body paragraph at the caret is replaced by the first pasted line; otherwise the lines go after it.
        var p = BuildParagraph(lines[0]);
        // Only an empty body line is reused. Pasting onto a list item or heading adds the lines
        // after it instead.
        bool blankFirstParaReusable = anchor != null &&
            (anchor.Tag as LineMeta)?.Kind is null or LineKind.Body &&
            string.IsNullOrEmpty(GetParagraphText(anchor));
        if (blankFirstParaReusable) { Document.Blocks.InsertAfter(anchor!, p); Document.Blocks.Remove(anchor!); }
        else if (anchor != null) Document.Blocks.InsertAfter(anchor, p);
        else Document.Blocks.Add(p);

        for (int k = 1; k < lines.Length; k++)
        {
            var next = BuildParagraph(lines[k]);
            Document.Blocks.InsertAfter(p, next);
            p = next;
        }
        CaretPosition = p.ContentEnd;
        _suppress = false;
        Renumber();
        Changed?.Invoke();
    }

    // Any ParseInline mark at all, bold/italic/strikethrough/underline/code/color, or consumed markup: that decides whether a string is Markdown worth rebuilding as Runs instead of plain text.
    static bool HasInlineMarks(string text)
    {
        var segs = ParseInline(text);
        if (segs.Any(s => s.Bold || s.Ital || s.Strike || s.Under || s.Code || s.Color is not null)) return true;
        int plainLen = 0; foreach (var s in segs) plainLen += s.Text.Length;
        // Markup that was consumed without leaving a flag, such as a matched "<u></u>" around
        // nothing, still makes the text count as markdown.
        return plainLen != text.Length; // some delimiter was consumed by the parser
    }

    static int PlainLengthOf(string md)
    {
        int n = 0;
        foreach (var s in ParseInline(md)) n += s.Text.Length;
        return n;
    }

    // Inline markdown pasted mid-line: the line is rebuilt from the markdown before the caret, the pasted text and the markdown after it.
    void PasteInlineAtCaret(string md)
    {
        var p = CaretPosition?.Paragraph;
        // Dividers and paragraphs without meta have no content run to splice into.
        if (p?.Tag is not LineMeta meta || meta.Kind == LineKind.Divider)
        {
            // No text line to splice into: the pasted text becomes its own line.
            var np = BuildParagraph(md);
            if (p != null) Document.Blocks.InsertAfter(p, np);
            else Document.Blocks.Add(np);
            CaretPosition = np.ContentEnd;
            return;
        }

        string lineText = GetParagraphText(p);
        string before = ContentBeforeCaret(p, meta, lineText);
        var (beforeMd, afterMd) = SplitMarkdownAtCaret(p, meta);
        var rebuilt = BuildLineFromParts(meta, beforeMd, md, afterMd);
        Document.Blocks.InsertAfter(p, rebuilt);
        Document.Blocks.Remove(p);
        // The caret lands just after the pasted text: the plain length before the caret plus the
        // pasted text's length once its markup is removed. Example: pasting "**ab**" after "xy"
        // gives offset 2 + 2 = 4.
        CaretPosition = CaretAtContentOffset(rebuilt, before.Length + PlainLengthOf(md));
    }

    // A line of the given kind built from several markdown parts; an empty content run is kept only when all parts are empty, so the caret always finds a content run.
    Paragraph BuildLineFromParts(LineMeta m, params string?[] parts)
    {
        var p = m.Kind switch
        {
            LineKind.Bullet => MakeBullet("", m.Indent),
            LineKind.Numbered => MakeNumbered(m.Number, "", m.Indent),
            LineKind.Todo => MakeTodo(m.Checked, "", m.Indent),
            _ => MakeText(m.Kind, ""),
        };
        // The empty placeholder content run is removed so that parts don't end up after a stray
        // empty run; one is added back only when every part is empty.
        foreach (var r in p.Inlines.OfType<Run>().Where(r => r.Tag as string == "content" && r.Text.Length == 0).ToList())
            p.Inlines.Remove(r);
        bool any = false;
        foreach (var part in parts)
        {
            if (string.IsNullOrEmpty(part)) continue;
            AppendInlines(p, part, FontSizeFor(m.Kind), WeightFor(m.Kind));
            any = true;
        }
        if (!any) p.Inlines.Add(new Run("") { FontSize = FontSizeFor(m.Kind), FontWeight = WeightFor(m.Kind), Tag = "content" });
        return p;
    }

    // ------------------------------------------------------------ toolbar / markdown actions

    public void ToggleBold() => ApplyInline(() => EditingCommands.ToggleBold.Execute(null, this));
    public void ToggleItalic() => ApplyInline(() => EditingCommands.ToggleItalic.Execute(null, this));
    public void ToggleUnderline() => ApplyInline(() => EditingCommands.ToggleUnderline.Execute(null, this));

    void ApplyInline(Action apply)
    {
        apply();
        Focus();
        Changed?.Invoke();
    }

    public void ApplyColor(string? hex)
    {
        if (Selection.IsEmpty)
        {
            Focus();
            return;
        }
        // Per paragraph, limited to its content runs, so decoration runs
        // (such as the checkbox's accent color) are never painted.
        (var sel0, var sel1) = (Selection.Start, Selection.End);
        var brush = hex is null ? null : WidgetKit.BrushFromHex(hex);
        using (DeclareChangeBlock())
        {
            foreach (var paragraph in SelectedBlockParagraphs())
            {
                // Each paragraph's range starts at its first content position, which leaves the
                // marker and checkbox runs out of the colour.
                var s = CaretAtContentOffset(paragraph, 0);
                var b = sel0.CompareTo(s) > 0 ? sel0 : s;
                var c = sel1.CompareTo(paragraph.ContentEnd) < 0 ? sel1 : paragraph.ContentEnd;
                if (b.CompareTo(c) >= 0) continue;
                var range = new TextRange(b, c);
                if (brush is not null)
                {
                    range.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
                    continue;
                }

                // Clearing a color: applying a brush first splits the runs at the selection edges,
                // then the local foreground is cleared on every covered run except the checkbox.
                range.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Red);
                foreach (var run in paragraph.Inlines.OfType<Run>().ToList())
                {
                    if (run.Tag as string == "todobox") continue;
                    if (run.ContentStart.CompareTo(c) < 0 && run.ContentEnd.CompareTo(b) > 0)
                        run.ClearValue(TextElement.ForegroundProperty);
                }
            }
        }
        Focus();
        Changed?.Invoke();
    }

    // prefix: "# ", "- ", "1. " or "[] ". When every selected line already has that kind, the prefix is removed instead.
    public void ToggleLinePrefix(string prefix)
    {
        bool hadSelection = !Selection.IsEmpty;
        var paragraphs = SelectedBlockParagraphs();
        if (paragraphs.Count == 0) return;

        LineKind target = TargetKind(prefix);
        // When every selected line already has the target kind, the prefix is removed from all of
        // them; one mismatching line makes the whole selection take the prefix.
        bool allMatch = paragraphs.All(p => p.Tag is LineMeta m && m.Kind == target);

        _suppress = true;
        Paragraph? first = null, last = null;
        using (DeclareChangeBlock())
        {
            foreach (var paragraph in paragraphs)
            {
                var np = ApplyLinePrefix(paragraph, prefix, allMatch);
                first ??= np;
                last = np;
            }
            // Numbering is fixed once for the whole selection.
            Renumber();
        }
        _suppress = false;
        if (hadSelection && first is not null && last is not null && first != last)
            Selection.Select(first.ContentStart, last.ContentEnd);
        else if (last is not null)
            CaretPosition = last.ContentEnd;
        Focus();
        Changed?.Invoke();
    }

    // The line kind a toolbar prefix produces; anything else means a body line.
    static LineKind TargetKind(string prefix) => prefix switch
    {
        "# " => LineKind.H1,
        "- " => LineKind.Bullet,
        "1. " => LineKind.Numbered,
        "[] " => LineKind.Todo,
        _ => LineKind.Body,
    };

    // Paragraphs the selection touches, or the caret's paragraph when nothing is selected; dividers are left out.
    List<Paragraph> SelectedBlockParagraphs()
    {
        var result = new List<Paragraph>();
        var sel = Selection;
        if (sel.IsEmpty)
        {
            if (CaretPosition?.Paragraph is { } current && (current.Tag as LineMeta)?.Kind != LineKind.Divider)
                result.Add(current);
            return result;
        }
        foreach (var block in Document.Blocks)
        {
            if (block is not Paragraph p) continue;
            if (p.ContentEnd.CompareTo(sel.Start) <= 0) continue;
            // Reaching the end of the selection already rules out later blocks, so stop walking instead of testing every block on every selection.
            if (p.ContentStart.CompareTo(sel.End) >= 0) break;
            if ((p.Tag as LineMeta)?.Kind != LineKind.Divider) result.Add(p);
        }
        return result;
    }

    // Replaces the line's existing prefix with the given one (or with none when removing), keeping its indent and content.
    Paragraph ApplyLinePrefix(Paragraph para, string prefix, bool remove)
    {
        string md = ParagraphToMarkdown(para);
        // Existing indentation is kept for a list prefix; a heading must start the line, as
        // BuildParagraph reads it. A removed prefix also drops the indent, since the line is then
        // built from content only.
        int lead = md.Length - md.TrimStart(' ').Length;
        string indent = md[..lead];
        string content = StripPrefix(md[lead..]);

        string line = remove ? content : (IsList(TargetKind(prefix)) ? indent : "") + prefix + content;
        var np = BuildParagraph(line);
        Document.Blocks.InsertAfter(para, np);
        Document.Blocks.Remove(para);
        return np;
    }

    public void InsertDivider()
    {
        var caretPara = CaretPosition?.Paragraph;
        _suppress = true;
        var rule = BuildParagraph("---");
        var newline = BuildParagraph("");
        if (caretPara != null)
        {
            Document.Blocks.InsertAfter(caretPara, rule);
            Document.Blocks.InsertAfter(rule, newline);
        }
        else
        {
            Document.Blocks.Add(rule);
            Document.Blocks.Add(newline);
        }
        CaretPosition = newline.ContentEnd;
        _suppress = false;
        Focus();
        Changed?.Invoke();
    }

    static string StripPrefix(string md)
    {
        // Longer heading prefixes are listed after shorter ones, but "# " never matches "## x"
        // because the second character differs.
        foreach (var pfx in new[] { "# ", "## ", "### ", "#### ", "- ", "[] ", "[x] ", "[X] " })
            if (md.StartsWith(pfx)) return md[pfx.Length..];

        var m = System.Text.RegularExpressions.Regex.Match(md, @"^\d+\.\s(.*)$");
        if (m.Success) return m.Groups[1].Value;
        // A divider line keeps no text after its prefix is removed.
        if (md.Trim() == "---") return "";
        return md;
    }

    // ------------------------------------------------------------ block handle for drag-to-reorder

    void EnsureDragLayer()
    {
        if (_dragLayer is not null) return;
        var layer = AdornerLayer.GetAdornerLayer(this);
        if (layer is null) return;
        _dragLayer = new DragHandleAdorner(this);
        layer.Add(_dragLayer);
    }

    void OnGutterMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragLayer is null || _dragLayer.Dragging) return;
        var pos = e.GetPosition(this);
        // The handle shows only while the pointer is inside the gutter column.
        if (pos.X > GutterW) { _dragLayer.HideHandle(); return; }

        // The hit test runs at a fixed x just inside the text area, so hovering anywhere in the
        // gutter finds the paragraph on that row.
        var hit = GetPositionFromPoint(new Point(Padding.Left + 4, pos.Y), snapToText: true);
        if (hit?.Paragraph is not { } p) { _dragLayer.HideHandle(); return; }
        _dragLayer.ShowHandleFor(p);
    }

    // Where a drop at y would land: the paragraph to insert before (null for the end) and the y of the indicator line; paragraph midpoints decide.
    (Paragraph? before, double y) ComputeInsertAt(double y)
    {
        double lastBottom = Padding.Top;
        foreach (var block in Document.Blocks)
        {
            if (block is not Paragraph p) continue;
            var top = p.ContentStart.GetCharacterRect(LogicalDirection.Forward);
            var bottom = p.ContentEnd.GetCharacterRect(LogicalDirection.Backward);
            if (top.IsEmpty || bottom.IsEmpty) continue;
            // The drop goes before the first paragraph whose vertical midpoint is below y.
            // Paragraphs without a layout rect are skipped, and below all of them the drop goes to
            // the end.
            if (y < (top.Top + bottom.Bottom) / 2) return (p, top.Top);
            lastBottom = bottom.Bottom;
        }
        return (null, lastBottom);
    }

    void MoveParagraph(Paragraph drag, Paragraph? before)
    {
        // Dropping on itself, on the next block, or at the end while already last would leave the
        // order unchanged, so no change is raised.
        if (ReferenceEquals(drag, before)) return;                      // dropped on itself
        if (before != null && ReferenceEquals(drag.NextBlock, before)) return;       // no move
        if (before == null && drag.NextBlock == null) return;

        _suppress = true;
        Document.Blocks.Remove(drag);
        if (before != null)
            Document.Blocks.InsertBefore(before, drag);
        else
            Document.Blocks.Add(drag);
        CaretPosition = drag.ContentEnd;
        _suppress = false;
        Renumber();
        Changed?.Invoke();
    }

    // ------------------------------------------------------------ context menu

    ContextMenu BuildMenu()
    {
        MenuItem Item(string key, System.Windows.Input.RoutedUICommand cmd)
        {
            return new MenuItem { Header = SimpleStart.Services.Loc.Instance[key], Command = cmd, CommandTarget = this };
        }
        var menu = new ContextMenu();
        menu.Items.Add(Item("Edit.Cut", ApplicationCommands.Cut));
        menu.Items.Add(Item("Edit.Copy", ApplicationCommands.Copy));
        menu.Items.Add(Item("Edit.Paste", ApplicationCommands.Paste));
        menu.Items.Add(Item("Edit.SelectAll", ApplicationCommands.SelectAll));
        return menu;
    }

    // Grip handle in the left gutter and the drop indicator line for drag-to-reorder of blocks.
    sealed class DragHandleAdorner : Adorner
    {
        readonly MarkdownEditor _ed;
        readonly VisualCollection _children;
        readonly Border _handle;
        readonly Rectangle _line;
        Paragraph? _hover, _drag, _before;
        Point _handlePos;
        double _lineY;

        public bool Dragging { get; private set; }
        public bool HandleHot => _handle.IsMouseOver;

        public DragHandleAdorner(MarkdownEditor ed) : base(ed)
        {
            _ed = ed;
            var grip = new UniformGrid { Columns = 2, Rows = 3, VerticalAlignment = VerticalAlignment.Center };
            for (int i = 0; i < 6; i++)
            {
                var dot = new Ellipse { Width = 3, Height = 3, Margin = new Thickness(1) };
                dot.SetResourceReference(Shape.FillProperty, "Text.Secondary");
                grip.Children.Add(dot);
            }
            _handle = new Border
            {
                Child = grip,
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(3),
                Cursor = Cursors.Hand,
                Visibility = Visibility.Collapsed
            };
            _line = new Rectangle { Height = 2, RadiusX = 1, RadiusY = 1, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            _line.SetResourceReference(Shape.FillProperty, "Accent");
            _children = new VisualCollection(this) { _handle, _line };

            _handle.MouseEnter += (_, _) => { if (!Dragging) _handle.SetResourceReference(Border.BackgroundProperty, "Tile.Hover"); };
            _handle.MouseLeftButtonDown += OnHandleDown;
            _handle.MouseMove += OnHandleMove;
            _handle.MouseLeftButtonUp += OnHandleUp;
            _handle.MouseLeave += (_, _) =>
            {
                if (Dragging) return;
                _handle.Background = Brushes.Transparent;
                // On leaving the handle, it is hidden only when the pointer has also left the
                // editor; otherwise the editor's mouse move repositions it.
                if (!_ed.IsMouseOver) HideHandle();
            };
        }

        protected override int VisualChildrenCount => _children.Count;
        protected override Visual GetVisualChild(int index) => _children[index];

        protected override Size MeasureOverride(Size constraint)
        {
            _handle.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _line.Measure(constraint);
            // The adorner takes the editor's full size, so the indicator line can span the whole
            // width and the handle can sit at any y.
            return _ed.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _handle.Arrange(new Rect(_handlePos, _handle.DesiredSize));
            _line.Arrange(new Rect(new Point(5, _lineY - 1),
                                   new Size(Math.Max(0, finalSize.Width - 10), 2)));
            return finalSize;
        }

        public void ShowHandleFor(Paragraph p)
        {
            var rect = p.ContentStart.GetCharacterRect(LogicalDirection.Forward);
            if (rect.IsEmpty) { HideHandle(); return; }
            _hover = p;
            _handle.Visibility = Visibility.Visible;
            _handle.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The handle is centred on the paragraph's first line, three pixels in from the left
            // edge.
            _handlePos = new Point(3, rect.Top + (rect.Height - _handle.DesiredSize.Height) / 2);
            InvalidateArrange();
        }

        public void HideHandle()
        {
            _hover = null;
            _handle.Visibility = Visibility.Collapsed;
        }

        void OnHandleDown(object sender, MouseButtonEventArgs e)
        {
            if (_hover == null) return;
            _drag = _hover;
            Dragging = true;
            // Mouse capture keeps move and up events coming to the handle while the pointer is
            // dragged over the text.
            _handle.CaptureMouse();
            var (before, y) = _ed.ComputeInsertAt(e.GetPosition(_ed).Y);
            _before = before;
            ShowLine(y);
            e.Handled = true;
        }

        void OnHandleMove(object sender, MouseEventArgs e)
        {
            if (!Dragging) return;
            var (before, y) = _ed.ComputeInsertAt(e.GetPosition(_ed).Y);
            _before = before;
            ShowLine(y);
            e.Handled = true;
        }

        void OnHandleUp(object sender, MouseButtonEventArgs e)
        {
            if (!Dragging) return;
            Dragging = false;
            _handle.Background = Brushes.Transparent;
            _handle.ReleaseMouseCapture();
            _line.Visibility = Visibility.Collapsed;
            HideHandle();
            // The handle is hidden before the move, because moving a paragraph changes the layout
            // the handle was placed against.
            if (_drag != null) _ed.MoveParagraph(_drag, _before);
            _drag = null;
            e.Handled = true;
        }

        void ShowLine(double y)
        {
            _lineY = y;
            _line.Visibility = Visibility.Visible;
            InvalidateArrange();
        }
    }
}
