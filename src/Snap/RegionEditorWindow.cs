/*
 * Lets the user edit, per monitor, a tree of snap regions laid over that monitor's work area, then
 * apply it or save and load it as a named preset. Edits go to clones held per monitor key in
 * _working, and nothing reaches SnapStore until the apply or save handlers run. Build recreates
 * controls for every leaf and split of the current monitor's tree and then calls Layout. Layout
 * places those controls from pixel rectangles computed by SnapLayout.ComputeAll, divided by the
 * DPI scale. Structural edits (split, erase, preset load) call Build, while splitter drags only
 * change a Ratio and call Layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static SimpleStart.Services.Native;

namespace SimpleStart.Snap;

public partial class RegionEditorWindow : Window
{
    /// <summary>
    /// Filled from SnapNative.GetMonitors once the window handle exists; _cur indexes into it.
    /// </summary>
    List<SnapNative.MonitorInfo> _monitors = new();
    int _cur;
    /// <summary>
    /// Device pixels per WPF unit on X, used to turn physical coordinates into canvas units; at 1.5
    /// a 1920-pixel work area spans 1280 units.
    /// </summary>
    double _scale = 1.0;
    /// <summary>
    /// Work area of the current monitor in physical pixels; its top-left corner is the canvas
    /// origin.
    /// </summary>
    RECT _work;
    /// <summary>
    /// Cloned layouts keyed by monitor key, so revisiting a monitor keeps its unsaved edits.
    /// </summary>
    readonly Dictionary<string, MonitorLayout> _working = new();

    /// <summary>
    /// Controls are looked up by node reference; Build rebuilds both maps, and Layout skips any
    /// node that has no entry.
    /// </summary>
    readonly Dictionary<SnapNode, LeafUi> _leafUi = new();
    readonly Dictionary<SnapNode, SplitUi> _splitUi = new();
    record LeafUi(Border Frame, Button SplitH, Button SplitV, TextBlock SizeLabel);
    record SplitUi(Border Bar, Button Eraser);

    /// <summary>
    /// Node being dragged, or null when no drag is active; _dragRect is its pixel rectangle
    /// captured at drag start, so the ratio is measured against a fixed frame.
    /// </summary>
    SnapNode? _dragSplit;
    SplitRect _dragRect;
    /// <summary>
    /// Stops a DPI change caused by the window's own repositioning from queueing another reassert.
    /// </summary>
    bool _reasserting;

    public RegionEditorWindow()
    {
        InitializeComponent();
        PreviewKeyDown += OnPreviewKeyDown;
    }

    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape first closes any open popup and closes the window only when neither popup is
        // open.
        if (e.Key != Key.Escape) return;
        if (SavePopup.IsOpen || LoadPopup.IsOpen)
        {
            SavePopup.IsOpen = false;
            LoadPopup.IsOpen = false;
        }
        else
        {
            Close();
        }
        e.Handled = true;
    }

    /// <summary>
    /// Runs once a handle exists, so monitor lookup and SetWindowPos can work. It starts on the
    /// monitor under the cursor, and if FindIndex returns -1, Math.Max falls back to the first
    /// monitor.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _monitors = SnapNative.GetMonitors();
        if (_monitors.Count == 0) { Close(); return; }
        int start = 0;
        if (SnapNative.GetCursorPos(out var pt))
        {
            var mon = SnapNative.FromPoint(pt.X, pt.Y);
            if (mon != null) start = Math.Max(0, _monitors.FindIndex(m => m.Key == mon.Key));
        }
        BtnNextMon.Visibility = _monitors.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        ShowOnMonitor(start);
    }

    /// <summary>
    /// Covers the monitor's work area in physical pixels, then reads the DPI after the move,
    /// because the new monitor may use a different scale.
    /// </summary>
    void ShowOnMonitor(int index)
    {
        _cur = index;
        var mon = _monitors[_cur];
        _work = mon.Work;
        // Leading backslashes and dots are stripped from the key for display.
        MonitorLabel.Text = mon.Key.TrimStart('\\', '.');
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        SnapNative.SetWindowPos(hwnd, IntPtr.Zero, _work.Left, _work.Top, _work.Right - _work.Left, _work.Bottom - _work.Top, SnapNative.SWP_NOZORDER);
        RefreshScale();
        Build();
    }

    void RefreshScale()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        _scale = dpi.DpiScaleX <= 0 ? 1.0 : dpi.DpiScaleX;
    }

    /// <summary>
    /// Moving to a monitor with another DPI can make WPF resize the window, so the work-area bounds
    /// are reapplied at Background priority once the change settles, followed by a relayout at the
    /// new scale.
    /// </summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        _scale = newDpi.DpiScaleX <= 0 ? 1.0 : newDpi.DpiScaleX;
        if (_reasserting) return;
        _reasserting = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (hwnd != IntPtr.Zero)
                    SnapNative.SetWindowPos(hwnd, IntPtr.Zero, _work.Left, _work.Top, _work.Right - _work.Left, _work.Bottom - _work.Top, SnapNative.SWP_NOZORDER);
                Layout();
            }
            finally
            {
                _reasserting = false;
            }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// On the first visit to a monitor, its stored active layout is cloned, sized to the current
    /// work area.
    /// </summary>
    MonitorLayout WorkingFor(SnapNative.MonitorInfo mon)
    {
        if (!_working.TryGetValue(mon.Key, out var layout))
        {
            layout = SnapStore.Instance.GetOrCreateActive(mon.Key, mon.Work.Right - mon.Work.Left, mon.Work.Bottom - mon.Work.Top).Clone();
            _working[mon.Key] = layout;
        }
        return layout;
    }

    void Build()
    {
        // All old controls and map entries are dropped, because the tree may now hold different
        // node objects.
        EditCanvas.Children.Clear();
        _leafUi.Clear();
        _splitUi.Clear();
        var mon = _monitors[_cur];
        var layout = WorkingFor(mon);
        var (leaves, splits) = SnapLayout.ComputeAll(layout.Root, _work);
        foreach (var lr in leaves) CreateLeafUi(lr.Leaf);
        foreach (var sr in splits) CreateSplitUi(sr.Node);
        Layout();
    }

    /// <summary>
    /// Each leaf gets a frame holding two split buttons and a size label, centred in the region.
    /// </summary>
    void CreateLeafUi(SnapNode leaf)
    {
        var splitH = MakeSplitButton(SplitDir.Horizontal);
        splitH.Click += (_, _) => { SplitLeaf(leaf, SplitDir.Horizontal); };
        var splitV = MakeSplitButton(SplitDir.Vertical);
        splitV.Click += (_, _) => { SplitLeaf(leaf, SplitDir.Vertical); };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        buttons.Children.Add(splitH);
        splitV.Margin = new Thickness(8, 0, 0, 0);
        buttons.Children.Add(splitV);
        var label = new TextBlock
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
            FontSize = 13
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        var stack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        stack.Children.Add(buttons);
        stack.Children.Add(label);
        var frame = new Border { Background = Brushes.Transparent, Child = stack };
        _leafUi[leaf] = new LeafUi(frame, splitH, splitV, label);
        EditCanvas.Children.Add(frame);
    }

    /// <summary>
    /// Icon is a 16-unit outlined square with a 7-unit filled bar along its bottom edge
    /// (horizontal) or right edge (vertical).
    /// </summary>
    Button MakeSplitButton(SplitDir dir)
    {
        var bar = new Border();
        bar.SetResourceReference(Border.BackgroundProperty, "Text.Primary");
        if (dir == SplitDir.Horizontal) { bar.Height = 7; bar.VerticalAlignment = System.Windows.VerticalAlignment.Bottom; }
        else { bar.Width = 7; bar.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; }
        var inner = new Border { Width = 16, Height = 16, BorderThickness = new Thickness(1.5), Child = bar };
        inner.SetResourceReference(Border.BorderBrushProperty, "Text.Primary");
        return new Button { Style = (Style)FindResource("EditorToolButton"), Content = inner };
    }

    void CreateSplitUi(SnapNode split)
    {
        var bar = new Border { Opacity = 0.9 };
        bar.SetResourceReference(Border.BackgroundProperty, "Text.Primary");
        // A vertical split divides left from right, so its bar takes the west-east resize cursor.
        bar.Cursor = split.Split == SplitDir.Vertical ? System.Windows.Input.Cursors.SizeWE : System.Windows.Input.Cursors.SizeNS;
        bar.MouseLeftButtonDown += (s, e) => BeginSplitterDrag(split, bar, e);
        bar.MouseMove += (s, e) => DragSplitter(bar, e);
        bar.MouseLeftButtonUp += (s, e) => EndSplitterDrag(bar);
        // If capture is lost, DragSplitter stops applying moves.
        bar.LostMouseCapture += (s, e) => _dragSplit = null;

        var eraser = new Button
        {
            Style = (Style)FindResource("EditorToolButton"),
            Content = new TextBlock { Text = char.ConvertFromUtf32(0xE75C), FontFamily = (FontFamily)FindResource("Glyphs"), FontSize = 14,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center },
        };
        eraser.Click += (_, _) => EraseSplit(split);

        _splitUi[split] = new SplitUi(bar, eraser);
        EditCanvas.Children.Add(bar);
        EditCanvas.Children.Add(eraser);
    }

    /// <summary>
    /// Repositions controls without recreating them. This is cheap enough to run on every mouse
    /// move during a drag.
    /// </summary>
    void Layout()
    {
        var mon = _monitors[_cur];
        var (leaves, splits) = SnapLayout.ComputeAll(WorkingFor(mon).Root, _work);
        foreach (var lr in leaves)
        {
            if (!_leafUi.TryGetValue(lr.Leaf, out var ui)) continue;
            Place(ui.Frame, lr.X, lr.Y, lr.W, lr.H);
            // The label shows physical pixels, not canvas units.
            ui.SizeLabel.Text = $"{lr.W} × {lr.H}";
            // Splitting horizontally divides the height, so each button needs at least 240 pixels
            // in the dimension it halves.
            ui.SplitH.IsEnabled = lr.H >= 240;
            ui.SplitV.IsEnabled = lr.W >= 240;
        }
        foreach (var sr in splits)
        {
            if (!_splitUi.TryGetValue(sr.Node, out var ui)) continue;
            double cx, cy;
            if (sr.Node.Split == SplitDir.Vertical)
            {
                // The divider sits at X + round(W × Ratio). With X=0, W=1920 and Ratio 0.5 that is
                // 960 px, or 640 units at scale 1.5, so the 6-unit bar starts at 637.
                int dividerX = sr.X + (int)Math.Round(sr.W * sr.Node.Ratio);
                cx = (dividerX - _work.Left) / _scale;
                cy = (sr.Y + sr.H / 2.0 - _work.Top) / _scale;
                Canvas.SetLeft(ui.Bar, cx - 3);
                Canvas.SetTop(ui.Bar, (sr.Y - _work.Top) / _scale);
                ui.Bar.Width = 6;
                ui.Bar.Height = sr.H / _scale;
            }
            else
            {
                int dividerY = sr.Y + (int)Math.Round(sr.H * sr.Node.Ratio);
                cx = (sr.X + sr.W / 2.0 - _work.Left) / _scale;
                cy = (dividerY - _work.Top) / _scale;
                Canvas.SetLeft(ui.Bar, (sr.X - _work.Left) / _scale);
                Canvas.SetTop(ui.Bar, cy - 3);
                ui.Bar.Width = sr.W / _scale;
                ui.Bar.Height = 6;
            }
            // Eraser is shifted 16 units up and left of the divider's midpoint.
            Canvas.SetLeft(ui.Eraser, cx - 16);
            Canvas.SetTop(ui.Eraser, cy - 16);
        }
    }

    /// <summary>
    /// Converts a pixel rectangle into canvas units relative to the work area; negative sizes clamp
    /// to zero.
    /// </summary>
    void Place(FrameworkElement el, int px, int py, int pw, int ph)
    {
        Canvas.SetLeft(el, (px - _work.Left) / _scale);
        Canvas.SetTop(el, (py - _work.Top) / _scale);
        el.Width = Math.Max(0, pw / _scale);
        el.Height = Math.Max(0, ph / _scale);
    }

    /// <summary>
    /// The leaf object becomes the split node itself, so its parent's reference stays valid. It
    /// gets two new empty children at an even ratio, and a rebuild is needed because it now draws
    /// as a split.
    /// </summary>
    void SplitLeaf(SnapNode leaf, SplitDir dir)
    {
        leaf.Split = dir;
        leaf.Ratio = 0.5;
        leaf.A = new SnapNode();
        leaf.B = new SnapNode();
        Build();
    }

    /// <summary>
    /// Replaces the whole subtree under the split with one new leaf, discarding all its
    /// descendants.
    /// </summary>
    void EraseSplit(SnapNode split)
    {
        var mon = _monitors[_cur];
        SnapLayout.ReplaceNode(WorkingFor(mon), split, new SnapNode());
        Build();
    }

    void BeginSplitterDrag(SnapNode split, Border bar, System.Windows.Input.MouseButtonEventArgs e)
    {
        var mon = _monitors[_cur];
        // Rectangles are recomputed to find this node's current pixel frame; the drag starts only
        // if the node is found.
        var (_, splits) = SnapLayout.ComputeAll(WorkingFor(mon).Root, _work);
        foreach (var sr in splits)
        {
            if (!ReferenceEquals(sr.Node, split)) continue;
            _dragSplit = split;
            _dragRect = sr;
            bar.CaptureMouse();
            e.Handled = true;
            break;
        }
    }

    /// <summary>
    /// Converts the mouse position back to physical pixels, then to a fraction of the split's
    /// rectangle.
    /// </summary>
    void DragSplitter(Border bar, System.Windows.Input.MouseEventArgs e)
    {
        if (_dragSplit == null || !bar.IsMouseCaptured) return;
        var split = _dragSplit;
        var p = e.GetPosition(EditCanvas);
        if (split.Split == SplitDir.Vertical)
        {
            double absoluteX = p.X * _scale + _work.Left;
            double ratio = (absoluteX - _dragRect.X) / Math.Max(1, _dragRect.W);
            // Bounds keep each child at or above its minimum size. With W=1000 and both minimums
            // at 240, the ratio is clamped to [0.24, 0.76]. If the minimums exceed the rectangle,
            // lo is greater than hi and the ratio stays unchanged. Math.Max(1, …) avoids dividing
            // by zero.
            double lo = (double)SnapLayout.MinWidth(split.A) / Math.Max(1, _dragRect.W);
            double hi = 1.0 - (double)SnapLayout.MinWidth(split.B) / Math.Max(1, _dragRect.W);
            if (lo <= hi) split.Ratio = Math.Clamp(ratio, lo, hi);
        }
        else
        {
            double absoluteY = p.Y * _scale + _work.Top;
            double ratio = (absoluteY - _dragRect.Y) / Math.Max(1, _dragRect.H);
            double lo = (double)SnapLayout.MinHeight(split.A) / Math.Max(1, _dragRect.H);
            double hi = 1.0 - (double)SnapLayout.MinHeight(split.B) / Math.Max(1, _dragRect.H);
            if (lo <= hi) split.Ratio = Math.Clamp(ratio, lo, hi);
        }
        Layout();
    }

    void EndSplitterDrag(Border bar)
    {
        if (bar.IsMouseCaptured) bar.ReleaseMouseCapture();
        _dragSplit = null;
    }

    /// <summary>
    /// For every visited monitor, stores the working layout into Config.Active, replacing the entry
    /// with the same key or appending one. Width and Height are refreshed from the current work
    /// area when that monitor is still connected. The stored objects are the working instances
    /// themselves, and the window closes straight after.
    /// </summary>
    void UseRegions_Click(object sender, RoutedEventArgs e)
    {
        var cfg = SnapStore.Instance.Config;
        foreach (var (key, layout) in _working)
        {
            var mon = _monitors.FirstOrDefault(m => m.Key == key);
            if (mon != null)
            {
                layout.Width = mon.Work.Right - mon.Work.Left;
                layout.Height = mon.Work.Bottom - mon.Work.Top;
            }
            int idx = cfg.Active.FindIndex(a => a.MonitorKey == key);
            if (idx >= 0) cfg.Active[idx] = layout;
            else cfg.Active.Add(layout);
        }
        SnapStore.Instance.SaveAndNotify();
        Close();
    }

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    void NextMonitor_Click(object sender, RoutedEventArgs e)
    {
        // Wraps from the last monitor back to the first.
        ShowOnMonitor((_cur + 1) % _monitors.Count);
    }

    void SavePreset_Click(object sender, RoutedEventArgs e)
    {
        PresetNameBox.Text = "";
        SavePopup.IsOpen = true;
        PresetNameBox.Focus();
    }

    void PresetNameBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in the name box confirms the save.
        if (e.Key == Key.Enter) SaveConfirm_Click(sender, e);
    }

    void SaveConfirm_Click(object sender, RoutedEventArgs e)
    {
        var name = PresetNameBox.Text.Trim();
        // A blank name does nothing and leaves the popup open.
        if (name.Length == 0) return;
        var preset = new List<MonitorLayout>();
        // The preset takes every active layout, substituting working edits where present, plus
        // working layouts for monitors not yet in Active. Each is cloned, so later edits in the
        // window don't alter the saved preset.
        foreach (var a in SnapStore.Instance.Config.Active)
            preset.Add((_working.TryGetValue(a.MonitorKey, out var w) ? w : a).Clone());
        foreach (var (key, layout) in _working)
            if (!preset.Any(m => m.MonitorKey == key)) preset.Add(layout.Clone());

        var list = SnapStore.Instance.Config.Presets;
        // A name matching an existing preset, ignoring case, overwrites that preset's monitors.
        var existing = list.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing != null) existing.Monitors = preset;
        else list.Add(new SnapPreset { Name = name, Monitors = preset });
        // Only the preset list changes here, so Save is used rather than SaveAndNotify.
        SnapStore.Instance.Save();
        SavePopup.IsOpen = false;
    }

    void LoadPreset_Click(object sender, RoutedEventArgs e)
    {
        var presets = SnapStore.Instance.Config.Presets;
        NoPresetsLabel.Visibility = presets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        PresetList.Visibility = presets.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Names are listed in Presets order, so SelectedIndex maps straight back to a preset.
        PresetList.ItemsSource = presets.Select(p => p.Name).ToList();
        // Resetting the selection lets the same preset be chosen again and raise SelectionChanged.
        PresetList.SelectedIndex = -1;
        LoadPopup.IsOpen = true;
    }

    void PresetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also fires with -1 when LoadPreset_Click resets the selection, which is ignored.
        if (PresetList.SelectedIndex < 0) return;
        var preset = SnapStore.Instance.Config.Presets.ElementAtOrDefault(PresetList.SelectedIndex);
        LoadPopup.IsOpen = false;
        if (preset == null || preset.Monitors.Count == 0) return;
        // Each connected monitor gets a clone of the preset layout with its key, or else the
        // preset's first layout, re-keyed to that monitor. This replaces any unsaved edits for
        // every monitor.
        foreach (var mon in _monitors)
        {
            var m = (preset.Monitors.FirstOrDefault(x => x.MonitorKey == mon.Key) ?? preset.Monitors[0]).Clone();
            m.MonitorKey = mon.Key;
            _working[mon.Key] = m;
        }
        Build();
    }
}
