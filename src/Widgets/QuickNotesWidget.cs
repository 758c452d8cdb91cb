/*
 * A tabbed markdown note widget. The notes and the active tab index live in a NotesDoc, which is
 * saved as JSON to a per-instance file. The tab strip is shown in the widget header and the
 * editor, with its formatting toolbar, fills the body. Most tab operations follow the same order:
 * copy the editor's text into the active note where needed, change the doc, call Persist, call
 * RebuildTabs, then reload the editor. Editor changes set a dirty flag and update the doc in
 * memory, and SaveData writes the file only when that flag is set. A press on a chip records drag
 * state, and the strip's preview mouse handlers turn it into a reorder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MediaColor = System.Windows.Media.Color;
using Button = System.Windows.Controls.Button;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Brush = System.Windows.Media.Brush;
using Orientation = System.Windows.Controls.Orientation;
using SimpleStart.Services;

namespace SimpleStart.Widgets;

/// <summary>
/// Host-facing members are Title, HeaderContent, LoadState, OnDeleted and SaveData; the tab strip
/// stays empty until LoadState calls RebuildTabs.
/// </summary>
public sealed class QuickNotesWidget : WidgetBase
{
    // Data file is per-instance; file name kept stable so existing notes stay.
    public const string WidgetIdConst = "quicknotes";

    /// <summary>
    /// Replaced as a whole by LoadState. The constructor seeds it with one empty note so that
    /// Active has an element to index before any load.
    /// </summary>
    private NotesDoc _doc;
    private readonly StackPanel _tabBar;
    private ScrollViewer _headerHost;
    private readonly MarkdownEditor _editor;
    /// <summary>
    /// Set by the editor's Changed event and cleared only by a successful Persist, so SaveData
    /// skips the write when nothing was typed.
    /// </summary>
    private bool _dirty;

    // Drag-to-reorder state (set when a tab chip is pressed).
    private NoteEntry _tabPressNote;
    /// <summary>
    /// The chip under the press. _tabDragChip below is set only once the press becomes a drag, and
    /// it carries the translate transform while dragging.
    /// </summary>
    private Button _tabPressChip;
    private Button _tabDragChip;
    /// <summary>
    /// Press x relative to _tabBar; it is both the origin for the 5-unit threshold and the zero
    /// point of the chip's drag offset.
    /// </summary>
    private double _tabPressMouseX;
    private bool _tabDragging;
    /// <summary>
    /// Stays true after the mouse-up so that the one Click that follows a drag is swallowed, then
    /// is reset in that Click handler.
    /// </summary>
    private bool _tabDragged;

    // Note colors offered in the color menu; Hex null = default.
    private static readonly (string Name, string Hex)[] NoteColors =
    {
        ("None", null), ("Red", "#E53935"), ("Orange", "#FB8C00"), ("Yellow", "#FDD835"),
        ("Green", "#43A047"), ("Teal", "#00ACC1"), ("Blue", "#1E88E5"),
        ("Purple", "#8E24AA"), ("Gray", "#9E9E9E"),
    };

    // The default instance keeps the legacy file; widgets added from the
    // picker store their own copy so multiple note widgets work.
    private string DataPath => IsDefaultInstance
        ? WidgetKit.DataPath(WidgetIdConst, "json")
        : Path.Combine(WidgetKit.DataDir, $"widget-{WidgetIdConst}-{InstanceHash()}.json");

    /// <summary>
    /// True for a null or empty id, or an id equal to "quicknotes" ignoring case; only this
    /// instance uses the legacy file name.
    /// </summary>
    private bool IsDefaultInstance =>
        string.IsNullOrEmpty(InstanceId) || InstanceId.Equals(WidgetIdConst, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 32-bit FNV-1a over the id's chars, formatted as eight lowercase hex digits, so the same id
    /// always maps to the same file name.
    /// </summary>
    private string InstanceHash()
    {
        uint h = 2166136261;
        foreach (char ch in InstanceId) { h ^= ch; h *= 16777619; }
        return h.ToString("x8");
    }

    public override string Title => Loc.Instance["Widget.QuickNotes.Name"];

    /// <summary>
    /// The scroll viewer built in the constructor, holding the tab strip.
    /// </summary>
    public override UIElement HeaderContent => _headerHost;

    public QuickNotesWidget()
    {
        WidgetId = WidgetIdConst;
        _doc = new NotesDoc();
        _doc.Notes.Add(new NoteEntry());

        // ── Body: formatting toolbar + editor ──
        var body = new Grid();
        // Row 0 sizes to the toolbar; row 1 gives the editor all remaining height.
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        // These lambdas read _editor, which is assigned further down; they run only on a click
        // after construction, when it is set.
        bar.Children.Add(ToolButton(59613, "Notes.Bold", () => _editor.ToggleBold()));
        bar.Children.Add(ToolButton(59611, "Notes.Italic", () => _editor.ToggleItalic()));
        bar.Children.Add(ToolButton(59612, "Notes.Underline", () => _editor.ToggleUnderline()));
        // Declared null first so the lambda can capture the variable and pass the button itself as
        // the menu anchor once it is assigned.
        Button colorBtn = null;
        colorBtn = ToolButton(59280, "Notes.TextColor", () => ShowTextColorMenu(colorBtn));
        bar.Children.Add(colorBtn);
        bar.Children.Add(ToolSeparator());
        bar.Children.Add(ToolButton(59602, "Notes.Heading", () => _editor.ToggleLinePrefix("# ")));
        bar.Children.Add(ToolButton(59645, "Notes.Bullet", () => _editor.ToggleLinePrefix("- ")));
        bar.Children.Add(ToolButton(61666, "Notes.Numbered", () => _editor.ToggleLinePrefix("1. ")));
        bar.Children.Add(ToolButton(59194, "Notes.Todo", () => _editor.ToggleLinePrefix("[] ")));
        bar.Children.Add(ToolSeparator());
        bar.Children.Add(ToolButton(59192, "Notes.Divider", () => _editor.InsertDivider()));
        Grid.SetRow(bar, 0);
        body.Children.Add(bar);

        _editor = new MarkdownEditor();
        // Each change copies the whole markdown into the active note in memory; the file is
        // written later by Persist or SaveData.
        _editor.Changed += () => { _dirty = true; SaveActiveToDoc(); };
        // Adds a "new widget" item to the editor's existing context menu.
        if (_editor.ContextMenu != null)
        {
            var newWidget = new MenuItem { Header = Loc.Instance["Notes.NewWidget"] };
            newWidget.Click += (_, _) => RequestAddInstance();
            _editor.ContextMenu.Items.Add(newWidget);
        }

        // The AdornerDecorator supplies an adorner layer directly around the editor.
        var editorHost = new AdornerDecorator { Child = _editor };
        Grid.SetRow(editorHost, 1);
        body.Children.Add(editorHost);

        Content = body;

        // ── Header: scrolling tab strip ──
        _tabBar = new StackPanel { Orientation = Orientation.Horizontal };
        // Preview handlers on the strip see moves and releases over every chip, and after
        // CaptureMouse they also see them outside the strip.
        _tabBar.PreviewMouseMove += TabBar_MouseMove;
        _tabBar.PreviewMouseLeftButtonUp += TabBar_MouseUp;
        // The strip can still scroll horizontally; only the scroll bar is hidden.
        _headerHost = new ScrollViewer
        {
            Content = _tabBar,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
        };
    }

    public override void LoadState()
    {
        // One-time migration: pre-multi-widget note lived in quicknotes.json;
        // hand that file to the first panel if this instance has none of its own.
        try
        {
            // Migration applies only to a non-default instance that has no file of its own yet.
            if (!IsDefaultInstance && !File.Exists(DataPath))
            {
                string legacy = WidgetKit.DataPath(WidgetIdConst, "json");
                // If a default instance exists, the legacy file belongs to it and is left in
                // place.
                bool anyDefault = App.Widgets.InstanceIds(WidgetIdConst)
                    .Any(id => id.Equals(WidgetIdConst, System.StringComparison.OrdinalIgnoreCase));
                if (!anyDefault && File.Exists(legacy))
                {
                    // A move, not a copy, so only the first qualifying instance to load takes over
                    // the legacy notes.
                    File.Move(legacy, DataPath);
                }
            }
        }
        catch { }

        // Loads after the migration step, whether or not that step succeeded, then shows the tabs
        // and the active note.
        _doc = NotesDoc.Load(DataPath);
        RebuildTabs();
        LoadActiveIntoEditor();
    }

    public override void OnDeleted()
    {
        // Removes this instance's file; for the default instance that is the legacy file.
        try { if (File.Exists(DataPath)) File.Delete(DataPath); } catch { }
    }

    // Flat toolbar button with a glyph and a localized tooltip.
    private Button ToolButton(int glyphCode, string tipKey, Action onClick)
    {
        var b = new Button
        {
            Content = WidgetKit.Glyph(glyphCode),
            Style = (Style)System.Windows.Application.Current.FindResource("WidgetToolButton"),
            ToolTip = Loc.Instance[tipKey]
        };
        // The handler ignores sender and arguments and only runs the supplied action.
        b.Click += (_, _) => onClick();
        return b;
    }

    private static UIElement ToolSeparator()
    {
        var r = new System.Windows.Shapes.Rectangle
        {
            Width = 1, Height = 16,
            Margin = new Thickness(3, 0, 7, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // A resource reference rather than a fixed brush, so the separator follows later changes
        // to the "Panel.Border" resource.
        r.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Panel.Border");
        return r;
    }

    /// <summary>
    /// Rebuilds every chip from the doc. Handlers capture the index at build time, so any change to
    /// order or count must be followed by a rebuild, or clicks would act on the wrong note.
    /// </summary>
    private void RebuildTabs()
    {
        _tabBar.Children.Clear();

        for (int i = 0; i < _doc.Notes.Count; i++)
        {
            // A per-iteration copy; the for-loop variable i is shared across iterations, so
            // capturing it would give every chip the final value.
            int idx = i;
            NoteEntry note = _doc.Notes[i];
            bool active = idx == _doc.ActiveIndex;
            var chip = new Button
            {
                Content = BuildChipContent(note),
                Style = (Style)System.Windows.Application.Current.FindResource(active ? "NoteTabActive" : "NoteTab"),
                ToolTip = note.Title
            };
            // Records a possible drag without handling the event, so the button's Click still
            // fires for a plain press.
            chip.PreviewMouseLeftButtonDown += (_, e) =>
            {
                _tabPressNote = note;
                _tabPressChip = chip;
                _tabPressMouseX = e.GetPosition(_tabBar).X;
                _tabDragging = false;
                _tabDragged = false;
            };
            chip.Click += (_, _) =>
            {
                // A Click that ends a drag only clears the flag and does not switch tabs.
                if (_tabDragged) { _tabDragged = false; return; }
                // The outgoing note's text is saved before ActiveIndex changes; done after, it
                // would be stored into the newly selected note.
                SaveActiveToDoc();
                _doc.ActiveIndex = idx;
                Persist();
                RebuildTabs();
                LoadActiveIntoEditor();
            };
            // Right-click opens tab operations; double-click renames inline.
            chip.MouseRightButtonUp += (_, e) => { e.Handled = true; ShowTabMenu(idx, chip); };
            chip.MouseDoubleClick += (_, e) => { e.Handled = true; RenameTab(idx); };
            _tabBar.Children.Add(chip);
        }

        // "+" sits at the end of the tab strip.
        var add = new Button
        {
            Content = "\uE710", // Add
            Style = (Style)System.Windows.Application.Current.FindResource("WidgetToolButton"),
            ToolTip = Loc.Instance["Notes.AddTab"]
        };
        // AddTab saves the current text, appends a note, selects it and persists.
        add.Click += (_, _) => AddTab();
        _tabBar.Children.Add(add);
    }

    private void AddTab()
    {
        SaveActiveToDoc();
        var n = new NoteEntry { Title = NextNoteName(), Text = "" };
        _doc.Notes.Add(n);
        _doc.ActiveIndex = _doc.Notes.Count - 1;
        Persist();
        RebuildTabs();
        LoadActiveIntoEditor();
    }

    // First unused "Note n" from count + 1 up, so a new tab never inherits an existing name.
    private string NextNoteName()
    {
        string baseName = Loc.Instance["Notes.Note"];
        // Starts at count + 1 and skips taken names. Example with base "Note" and titles Note 1,
        // Note 2, Note 4: it tries Note 4, finds it taken, and returns Note 5.
        for (int n = _doc.Notes.Count + 1; ; n++)
        {
            string name = baseName + " " + n;
            if (!_doc.Notes.Any(x => string.Equals(x.Title, name, StringComparison.OrdinalIgnoreCase)))
                return name;
        }
    }

    private void ShowTabMenu(int idx, FrameworkElement anchor)
    {
        var menu = new ContextMenu();
        var rename = new MenuItem { Header = Loc.Instance["Notes.Rename"] };
        rename.Click += (_, _) => RenameTab(idx);
        menu.Items.Add(rename);
        var dup = new MenuItem { Header = Loc.Instance["Notes.Duplicate"] };
        dup.Click += (_, _) => DuplicateTab(idx);
        menu.Items.Add(dup);
        menu.Items.Add(BuildColorMenu(idx));
        var export = new MenuItem { Header = Loc.Instance["Notes.Export"] };
        export.Click += (_, _) => ExportTab(idx);
        menu.Items.Add(export);
        // Disabled while only one note exists; DeleteTab checks the same limit.
        var delete = new MenuItem { Header = Loc.Instance["Notes.Delete"], IsEnabled = _doc.Notes.Count > 1 };
        delete.Click += (_, _) => DeleteTab(idx);
        menu.Items.Add(delete);
        menu.PlacementTarget = anchor;
        menu.IsOpen = true;
    }

    private MenuItem BuildColorMenu(int idx)
    {
        var root = new MenuItem { Header = Loc.Instance["Notes.Color"] };
        // The note's stored color, or null when the index is out of range or no color is set.
        string current = idx >= 0 && idx < _doc.Notes.Count ? _doc.Notes[idx].Color : null;
        foreach ((string name, string hex) in NoteColors)
        {
            var item = new MenuItem
            {
                Header = hex == null ? Loc.Instance["Notes.ColorNone"] : name,
                IsChecked = string.Equals(current, hex, System.StringComparison.OrdinalIgnoreCase),
            };
            if (hex != null)
            {
                item.Icon = new System.Windows.Shapes.Ellipse
                {
                    Width = 12, Height = 12, Fill = BrushFromHex(hex)
                };
            }
            // Uses the index captured when the menu was built.
            item.Click += (_, _) => SetNoteColor(idx, hex);
            root.Items.Add(item);
        }
        return root;
    }

    private void SetNoteColor(int idx, string hex)
    {
        if (idx < 0 || idx >= _doc.Notes.Count) return;
        _doc.Notes[idx].Color = hex;
        Persist();
        RebuildTabs();
    }

    // Text color menu in the toolbar: automatic + the shared colors + the
    // user's recent custom picks + a native color dialog.
    private void ShowTextColorMenu(FrameworkElement anchor)
    {
        // Loaded on every opening, so recent custom picks saved by PickCustomColor appear the next
        // time.
        NotesColorPrefs prefs = NotesColorPrefs.Load();
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

        var auto = new MenuItem { Header = Loc.Instance["Notes.ColorAuto"] };
        auto.Click += (_, _) => _editor.ApplyColor(null);
        menu.Items.Add(auto);

        foreach ((string name, string hex) in NoteColors)
        {
            if (hex == null) continue; // "None" is meaningless for inline text color
            menu.Items.Add(TextColorItem(name, hex));
        }
        foreach (string hex in prefs.Custom)
        {
            // Recent custom colors use their hex, in upper case, as the label.
            menu.Items.Add(TextColorItem(hex.ToUpperInvariant(), hex));
        }

        var custom = new MenuItem { Header = Loc.Instance["Notes.ColorCustom"] };
        custom.Click += (_, _) => PickCustomColor(prefs);
        menu.Items.Add(custom);

        menu.IsOpen = true;
    }

    private MenuItem TextColorItem(string header, string hex)
    {
        var item = new MenuItem { Header = header };
        item.Icon = new System.Windows.Shapes.Ellipse
        {
            Width = 12, Height = 12, Fill = BrushFromHex(hex)
        };
        item.Click += (_, _) => _editor.ApplyColor(hex);
        return item;
    }

    // Native color dialog seeded with the latest custom pick; records the
    // choice into the recent list, then applies it.
    private void PickCustomColor(NotesColorPrefs prefs)
    {
        // A Windows Forms dialog; FullOpen shows the custom-color section at once.
        var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true };
        if (prefs.Custom.Count > 0)
        {
            try
            {
                // Seeds the dialog from the list's last entry; a value that fails to parse leaves
                // the dialog's default color.
                MediaColor m = (MediaColor)System.Windows.Media.ColorConverter.ConvertFromString(prefs.Custom[^1]);
                // Alpha is dropped because the dialog works in RGB only.
                dialog.Color = System.Drawing.Color.FromArgb(m.R, m.G, m.B);
            }
            catch { }
        }
        App.Widgets.ModalOpen = true; // keep the overlay up while the dialog is open
        try
        {
            // On cancel the method returns before recording anything, and the finally block clears
            // ModalOpen on both paths.
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        }
        finally
        {
            App.Widgets.ModalOpen = false;
        }
        // Example: R=255, G=128, B=0 gives "#FF8000".
        string hex = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
        prefs.Push(hex);
        prefs.Save();
        _editor.ApplyColor(hex);
    }

    // Clone a note into a new tab inserted right after the original; the copy
    // gets a free name (preferring the original name + the "Copy" suffix).
    private void DuplicateTab(int idx)
    {
        if (idx < 0 || idx >= _doc.Notes.Count) return;
        // Flushes the editor first, so a duplicate of the active note copies its latest text.
        SaveActiveToDoc();
        NoteEntry src = _doc.Notes[idx];
        var copy = new NoteEntry
        {
            Title = UniqueTitle(src.Title + " " + Loc.Instance["Notes.CopySuffix"]),
            Text = src.Text,
            Color = src.Color,
        };
        // The copy goes directly after the source and becomes the active tab.
        _doc.Notes.Insert(idx + 1, copy);
        _doc.ActiveIndex = idx + 1;
        Persist();
        RebuildTabs();
        LoadActiveIntoEditor();
    }

    private string UniqueTitle(string baseName)
    {
        // Example: if "Plan Copy" and "Plan Copy 2" both exist, the loop below returns "Plan Copy
        // 3".
        if (!_doc.Notes.Any(x => string.Equals(x.Title, baseName, StringComparison.OrdinalIgnoreCase)))
            return baseName;
        for (int n = 2; ; n++)
        {
            string candidate = baseName + " " + n;
            if (!_doc.Notes.Any(x => string.Equals(x.Title, candidate, StringComparison.OrdinalIgnoreCase)))
                return candidate;
        }
    }

    // Save the note's raw markdown to a user-chosen path (default title.md).
    // Raw markdown — not flow text — so # ## ### - * round-trip intact.
    private void ExportTab(int idx)
    {
        if (idx < 0 || idx >= _doc.Notes.Count) return;
        // Only the active note can have newer text in the editor than in the doc.
        if (idx == _doc.ActiveIndex) SaveActiveToDoc();
        NoteEntry note = _doc.Notes[idx];
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = Loc.Instance["Notes.Export"],
            FileName = SafeFileName(note.Title),
            DefaultExt = ".md",
            Filter = "Markdown (*.md)|*.md|Text (*.txt)|*.txt",
            AddExtension = true
        };
        // ShowDialog returns null or false on cancel, and both end the export.
        if (dlg.ShowDialog() != true) return;
        // UTF-8 without a byte order mark, so the file starts directly with the markdown text. A
        // failed write is shown, so the user does not take the export as done.
        try { File.WriteAllText(dlg.FileName, note.Text, new System.Text.UTF8Encoding(false)); }
        catch (Exception ex) { MessageBox.Show(ex.Message, Loc.Instance["Notes.Export"], MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private static string SafeFileName(string name)
    {
        // Every invalid file-name char becomes '_'; a blank result falls back to "note".
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return string.IsNullOrWhiteSpace(name) ? "note" : name.Trim();
    }

    // ── Drag to reorder ──────────────────────────────────────────
    // Distance threshold before a press becomes a drag; below it the click
    // still selects the tab.

    private void TabBar_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Reacts only after a press on a chip, and only while the left button is still down.
        if (_tabPressNote == null || e.LeftButton != MouseButtonState.Pressed) return;
        double x = e.GetPosition(_tabBar).X;
        if (!_tabDragging)
        {
            // Movement under 5 units from the press stays a click.
            if (Math.Abs(x - _tabPressMouseX) < 5) return;
            _tabDragging = true;
            // Captures the mouse so the drag keeps receiving moves and the release after leaving
            // the strip.
            _tabBar.CaptureMouse();
            _tabDragChip = _tabPressChip;
            if (_tabDragChip != null)
            {
                _tabDragChip.RenderTransform = new System.Windows.Media.TranslateTransform();
                _tabDragChip.Opacity = 0.85;
                // Raised above its siblings so the moving chip draws over them.
                System.Windows.Controls.Panel.SetZIndex(_tabDragChip, 10);
            }
        }
        if (_tabDragChip?.RenderTransform is System.Windows.Media.TranslateTransform tf)
            tf.X = x - _tabPressMouseX;
    }

    private void TabBar_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // No drag happened: clear the press state and let the chip's Click handle selection.
        if (!_tabDragging) { _tabPressNote = null; _tabPressChip = null; return; }
        _tabBar.ReleaseMouseCapture();
        double x = e.GetPosition(_tabBar).X;
        // The source index is found by note reference rather than a captured index.
        int from = _tabPressNote != null ? _doc.Notes.IndexOf(_tabPressNote) : -1;
        // The transform is cleared and layout updated so drop targets are measured at the chips'
        // resting positions.
        if (_tabDragChip?.RenderTransform is System.Windows.Media.TranslateTransform tf) tf.X = 0;
        _tabBar.UpdateLayout(); // settle positions before measuring drop targets

        int destination = TabDropIndex(x);
        _tabDragging = false;
        _tabDragged = true; // suppress the press's trailing Click
        _tabPressNote = null;
        _tabPressChip = null;
        _tabDragChip = null;
        MoveNote(from, destination);
    }

    // Insertion index = first chip whose midpoint is past the drop x (items
    // right of the dragged one shift left after removal). "+" is never a target.
    private int TabDropIndex(double x)
    {
        int count = _doc.Notes.Count;
        for (int i = 0; i < count && i < _tabBar.Children.Count; i++)
        {
            // The check skips any child that is not a FrameworkElement.
            if (_tabBar.Children[i] is not FrameworkElement chip) continue;
            double left = chip.TranslatePoint(new System.Windows.Point(0, 0), _tabBar).X;
            if (x < left + chip.ActualWidth / 2) return i;
        }
        return count;
    }

    private void MoveNote(int from, int to)
    {
        // An unknown source only rebuilds, which clears leftover drag visuals.
        if (from < 0 || from >= _doc.Notes.Count) { RebuildTabs(); return; }
        NoteEntry note = _doc.Notes[from];
        // The active note is kept by reference so it can be found again after the move.
        NoteEntry active = _doc.Notes[Math.Clamp(_doc.ActiveIndex, 0, _doc.Notes.Count - 1)];
        // Example: notes [A,B,C], A dropped at index 2: to becomes 1 and the result is [B,A,C].
        if (to > from) to--; // account for the removal above
        // A drop past the end (index count) becomes the last position.
        to = Math.Clamp(to, 0, _doc.Notes.Count - 1);
        if (to != from)
        {
            _doc.Notes.RemoveAt(from);
            _doc.Notes.Insert(to, note);
        }
        _doc.ActiveIndex = _doc.Notes.IndexOf(active); // keep the editing tab as editing
        Persist();
        RebuildTabs();
    }

    // Colored note: small color dot + name; house chip style is untouched.
    private static UIElement BuildChipContent(NoteEntry note)
    {
        var name = new TextBlock { Text = note.Title, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // An uncolored note shows only its title.
        if (string.IsNullOrEmpty(note.Color)) return name;
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Width = 8, Height = 8, Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Fill = BrushFromHex(note.Color)
        });
        panel.Children.Add(name);
        return panel;
    }

    /// <summary>
    /// Returns a frozen brush; a hex that fails to parse gives Gray.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush BrushFromHex(string hex)
    {
        try
        {
            var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }
        catch { return System.Windows.Media.Brushes.Gray; }
    }

    private void RenameTab(int idx)
    {
        if (idx < 0 || idx >= _doc.Notes.Count) return;
        // Chip positions match note indexes because RebuildTabs adds chips in note order before
        // "+".
        var chip = idx < _tabBar.Children.Count ? _tabBar.Children[idx] as Button : null;
        var box = new System.Windows.Controls.TextBox
        {
            Text = _doc.Notes[idx].Title,
            FontSize = 12,
            MinWidth = 60,
            Background = ThemeBrush("Search.Bg"),
            Foreground = ThemeBrush("Text.Primary"),
            BorderBrush = ThemeBrush("Accent"),
            BorderThickness = new Thickness(1)
        };

        // Swap the chip for the (now editable) name box in place, then focus it.
        int pos = _tabBar.Children.IndexOf(chip);
        // A missing chip gives IndexOf -1, and the rename is dropped.
        if (pos < 0) return;
        _tabBar.Children.RemoveAt(pos);
        _tabBar.Children.Insert(pos, box);
        box.Focus();
        box.SelectAll();

        // A blank entry keeps the old title, but Commit still persists and rebuilds, which swaps
        // the chip back in.
        void Commit()
        {
            string v = box.Text.Trim();
            if (!string.IsNullOrWhiteSpace(v)) _doc.Notes[idx].Title = v;
            Persist();
            RebuildTabs();
        }
        box.KeyDown += (_, e) =>
        {
            // Escape rebuilds the strip without assigning the typed title.
            if (e.Key == Key.Enter) Commit();
            else if (e.Key == Key.Escape) RebuildTabs();
        };
        // Losing focus also commits the edit.
        box.LostFocus += (_, _) => Commit();
    }

    private void DeleteTab(int idx)
    {
        // The doc always keeps at least one note.
        if (_doc.Notes.Count <= 1) return; // always keep one
        _doc.Notes.RemoveAt(idx);
        // A tab removed left of the active one shifts the active note down one place.
        if (idx < _doc.ActiveIndex) _doc.ActiveIndex--;
        // Deleting the last tab while it is active moves selection left. Example: three notes,
        // active 2, delete 2: the index is now equal to the count, so it becomes 1.
        if (_doc.ActiveIndex >= _doc.Notes.Count) _doc.ActiveIndex = _doc.Notes.Count - 1;
        Persist();
        RebuildTabs();
        LoadActiveIntoEditor();
    }

    /// <summary>
    /// The active index is clamped into range, so an out-of-range stored index still gives a valid
    /// note.
    /// </summary>
    private NoteEntry Active => _doc.Notes[Math.Clamp(_doc.ActiveIndex, 0, _doc.Notes.Count - 1)];

    private void LoadActiveIntoEditor()
    {
        _editor.SetMarkdown(Active.Text);
    }

    private void SaveActiveToDoc()
    {
        Active.Text = _editor.GetMarkdown();
    }

    private void Persist()
    {
        // Failures are swallowed; _dirty then stays true and the next SaveData tries again.
        try { _doc.Save(DataPath); _dirty = false; } catch { }
    }

    public override void SaveData()
    {
        if (!_dirty) return; // showing/hiding the panel shouldn't rewrite the file
        SaveActiveToDoc();
        Persist();
    }

    /// <summary>
    /// Theme brushes come from WidgetKit by key.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush ThemeBrush(string key) => WidgetKit.Brush(key);
}
