/*
 * Implements a pannable, zoomable board of images inside a widget. Each image is saved as a file
 * in a per-instance folder, and its placement is stored in board.json beside it. Mouse input goes
 * through handlers on the viewport, item roots, corner handles and rotation pads. These handlers
 * share one _mode value and the _captured element, so only the element that started a drag acts on
 * later moves. Keyboard shortcuts, clipboard paste, OLE drops and HTTP downloads all end in
 * PlaceNewItem or a batch import that builds elements and selects them. Every edit records an undo
 * snapshot and calls MarkDirty, whose timer debounces writes through FlushSave. Bitmaps are
 * decoded off the UI thread and frozen, then dropped a few minutes after the widget is hidden and
 * reloaded when it shows again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using SimpleStart.Services;
// name-collision safety
using DragEventArgs = System.Windows.DragEventArgs;
using DataObject = System.Windows.DataObject;
using Point = System.Windows.Point;
using Path = System.IO.Path;

namespace SimpleStart.Widgets;

public sealed class RefBoardWidget : WidgetBase
{
    /// <summary>
    /// Also serves as the raw id in SafeInstance when InstanceId is empty, so the board folder name
    /// is never empty.
    /// </summary>
    public const string WidgetIdConst = "refboard";

    // ─── Vue ─────────────────────────────────────────────────────────
    private readonly Border _viewport;
    /// <summary>
    /// Holds one root Border per item, placed by Canvas.Left/Top in board units and drawn through
    /// the shared world transform.
    /// </summary>
    private readonly Canvas _canvas;
    private readonly TextBlock _hint;
    private readonly StackPanel _header;
    private Button? _btnMinimal, _btnMax;
    /// <summary>
    /// Persisted in board.json and pushed to the host window by ApplyMinimal.
    /// </summary>
    private bool _minimal;
    /// <summary>
    /// Guards HookHost so the MaximizeChanged handler is attached to the host only once.
    /// </summary>
    private bool _hostHooked;

    // ─── Transformation du monde ─────────────────────────────────────
    private readonly ScaleTransform _vscale = new(1, 1);
    private readonly TranslateTransform _vtrans = new(0, 0);
    /// <summary>
    /// A board point p appears in the viewport at p*Scale + (Tx, Ty). The setter writes both axes
    /// so zoom stays uniform, and the getter reads only X.
    /// </summary>
    private double Scale { get => _vscale.ScaleX; set => _vscale.ScaleX = _vscale.ScaleY = value; }
    private double Tx { get => _vtrans.X; set => _vtrans.X = value; }
    private double Ty { get => _vtrans.Y; set => _vtrans.Y = value; }

    private readonly List<Item> _items = new();
    /// <summary>
    /// Current selection in the order items were added. _selected is the focus item; CopySelection
    /// uses its bitmap as the plain clipboard image.
    /// </summary>
    private readonly List<Item> _sel = new();
    private Item? _selected;          // dernière sélection (focus)
    /// <summary>
    /// Indexes 0-3 are the corners TL, TR, BR, BL and take presses for group scaling. Indexes 4-7
    /// sit at edge midpoints and are display only.
    /// </summary>
    private readonly Ellipse?[] _selHandles = new Ellipse?[8];
    /// <summary>
    /// Near-invisible 22 px disks placed just outside each selection corner; pressing one starts a
    /// rotation of the whole selection.
    /// </summary>
    private readonly Ellipse?[] _rotPads = new Ellipse?[4];
    /// <summary>
    /// Highest Z handed out so far. New items take ++_maxZ so they land on top; it is raised, never
    /// lowered, by loads and undo.
    /// </summary>
    private int _maxZ;

    // ─── État ────────────────────────────────────────────────────────
    private string _boardDir = "";
    /// <summary>
    /// Start position of every selected item at press time. Each move applies the total pointer
    /// delta to these origins instead of adding up per-event steps.
    /// </summary>
    private List<(Item it, double x, double y)>? _moveGroup;
    private Border? _rubber;
    /// <summary>
    /// Turns true only once the pointer travels more than 4 px from the press. A press and release
    /// without that counts as a click on empty space.
    /// </summary>
    private bool _rubberActive;
    private System.Windows.Point _rubberStart;
    /// <summary>
    /// Frame around the union of the selected items' bounds, drawn in viewport coordinates on the
    /// selection overlay.
    /// </summary>
    private Border? _selBox;

    // ─── Mise à l'échelle de groupe ──────────────────────────────────
    private List<(Item it, double x, double y, double w)>? _scaleGroup;
    private System.Windows.Point _scaleAnchor;
    private System.Windows.Point _scaleStartCorner;

    // ─── Rotation double ────────────────────────────────────────────────────
    private List<(Item it, double ang, double cx, double cy)>? _rotGroup;
    private System.Windows.Point _rotCenter;
    private double _rotStartAng;
    /// <summary>
    /// Item under a Ctrl press that has not yet moved past the drag threshold.
    /// </summary>
    private Item? _rotPressItem;

    /// <summary>
    /// OLE drop hook. It is attached once in OnShown, then detached and disposed in OnClosed.
    /// </summary>
    private OleImageDrop? _drop;
    private bool _loaded, _attached, _closed;
    private bool _visible;
    /// <summary>
    /// Number of LoadItemAsync decodes still running after LoadBoard. While above zero, FlushSave
    /// and UnloadBitmaps do nothing, so a half-loaded board is neither written over board.json nor
    /// unloaded.
    /// </summary>
    private int _pendingLoads;
    private bool _dirty;
    private DispatcherTimer? _saveTimer;

    // ─── Libération mémoire ──────────────────────────────────────────
    private static readonly TimeSpan UnloadAfter = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Created lazily at ApplicationIdle priority; it fires once UnloadAfter has passed without
    /// being re-armed.
    /// </summary>
    private DispatcherTimer? _unloadTimer;
    /// <summary>
    /// Set by UnloadBitmaps. OnPreShow uses it to decide whether bitmaps need restoring before the
    /// widget appears.
    /// </summary>
    private bool _unloaded;
    /// <summary>
    /// Single state for every drag kind. Handlers check both _mode and _captured so that events
    /// from another element do not act on the drag.
    /// </summary>
    private Mode _mode;
    private System.Windows.Point _dragStart;
    private double _panStartX, _panStartY;
    private double _itemStartX, _itemStartY;
    private double _resizeStartW, _resizeAspect;
    private System.Windows.IInputElement? _captured;
    /// <summary>
    /// Snapshot taken at press time. It is committed to the undo stack only if the drag actually
    /// changed something.
    /// </summary>
    private List<SnapItem>? _preDrag;
    /// <summary>
    /// Stacks of whole-board snapshots. Once a push goes past MaxUndo (60), the oldest entry is
    /// dropped.
    /// </summary>
    private readonly List<List<SnapItem>> _undo = new();
    private readonly List<List<SnapItem>> _redo = new();
    private const int MaxUndo = 60;

    /// <summary>
    /// Private clipboard format carrying a JSON list of ClipItem, so copies between boards keep
    /// geometry, angle and scaling mode.
    /// </summary>
    private const string ClipFormat = "SpartanMenu.RefBoard.Items";
    /// <summary>
    /// One copied image: its file bytes as base64, its extension, its position relative to the
    /// selection's minimum X/Y, width, height, angle in degrees and crisp flag.
    /// </summary>
    private sealed class ClipItem
    {
        public string B64 { get; set; } = "";
        public string Ext { get; set; } = ".png";
        public double RX { get; set; }
        public double RY { get; set; }
        public double W { get; set; }
        public double H { get; set; }
        public double A { get; set; }
        public bool Crisp { get; set; }
    }

    /// <summary>
    /// Zoom bounds enforced by both wheel zoom and FitAll.
    /// </summary>
    private const double MinZoom = 0.002;
    private const double MaxZoom = 200;
    /// <summary>
    /// Saved board center waiting for the viewport to get a size. It is consumed by the first
    /// SizeChanged that starts from zero size.
    /// </summary>
    private (double cx, double cy)? _pendingCenter;

    /// <summary>
    /// Shared client with automatic redirects off, so DownloadAsync checks each redirect target
    /// itself. Each request times out after 20 seconds.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromSeconds(20) };

    // ─── Limites de sécuité ──────────────────────────────────────────
    private const long MaxDownloadBytes = 25 * 1024 * 1024; // 25 Mio — refuse plus gros que ça.

    /// <summary>
    /// Accepted extensions. They are used by drop and paste filtering, by ExtFromUrl, and by
    /// PruneOrphans to choose which files it may delete.
    /// </summary>
    private static readonly string[] ImageExts = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".tif", ".tiff", ".ico" };

    public override string Title => Loc.Instance["Widget.RefBoard.Name"];
    public override UIElement HeaderContent => _header;

    /// <summary>
    /// Builds the visual tree: a viewport Border holds a Grid with the canvas, the hint, the
    /// rubber-band overlay and the selection overlay. Later grid children draw above earlier ones,
    /// so the selection overlay stays on top of every item.
    /// </summary>
    public RefBoardWidget()
    {
        WidgetId = WidgetIdConst;

        // A null background leaves empty canvas areas out of hit testing, so presses between items
        // reach the viewport's handlers.
        _canvas = new Canvas { Background = null };
        // Scale is applied before translate, which gives viewport = board*Scale + T; ToBoard,
        // BoardCenter and CenterOn all rely on this order.
        var world = new TransformGroup();
        world.Children.Add(_vscale);
        world.Children.Add(_vtrans);
        _canvas.RenderTransform = world;

        _hint = new TextBlock
        {
            Text = Loc.Instance["Widget.RefBoard.Hint"],
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 220,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            FontSize = 12.5,
        };
        _hint.SetResourceReference(TextBlock.ForegroundProperty, "Text.Tertiary");
        var hostGrid = new Grid();
        hostGrid.Children.Add(_canvas);
        hostGrid.Children.Add(_hint);

        _rubber = new Border
        {
            BorderThickness = new Thickness(1),
            Background = Brushes.Transparent,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        _rubber.SetResourceReference(Border.BorderBrushProperty, "Accent");

        // Not hit-testable, so the rubber band never steals the mouse from the viewport while it
        // is drawn.
        var overlay = new Canvas { IsHitTestVisible = false };
        overlay.Children.Add(_rubber);
        hostGrid.Children.Add(overlay);

        // Left hit-testable because the pads and corner handles must receive presses; the frame
        // and midpoint handles switch hit testing off individually.
        var selecOverlay = new Canvas();

        _selBox = new Border
        {
            BorderThickness = new Thickness(2),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        _selBox.SetResourceReference(Border.BorderBrushProperty, "Accent");
        selecOverlay.Children.Add(_selBox);

        for (int i = 0; i < 4; i++)
        {
            // A fill with alpha 1 keeps the pad practically invisible but still hit-testable,
            // which a null fill would not be.
            var pad = new Ellipse { Width = 22, Height = 22, Fill = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)), Cursor = Cursors.Hand, Visibility = Visibility.Collapsed };
            pad.MouseLeftButtonDown += (_, e) => RotatePad_Down(e);
            // Moves only matter once RotatePad_Down has set Rotate mode.
            pad.MouseMove += (_, e) => { if (_mode == Mode.Rotate) RotateMove(e); };
            pad.MouseLeftButtonUp += (_, e) => FinishRotate(e);
            pad.LostMouseCapture += (_, _) => ResetDrag();
            _rotPads[i] = pad;
            selecOverlay.Children.Add(pad);
        }

        for (int i = 0; i < 8; i++)
        {
            // Only the four corner handles take input; the midpoint handles are markers.
            var h = new Ellipse { Width = 10, Height = 10, StrokeThickness = 1.5, Visibility = Visibility.Collapsed, IsHitTestVisible = i < 4 };
            h.SetResourceReference(Shape.FillProperty, "Accent");
            h.SetResourceReference(Shape.StrokeProperty, "Panel.Bg");
            if (i < 4)
            {
                int corner = i; // 0 TL 1 TR 2 BR 3 BL
                // Diagonal resize cursor that matches the corner's direction: TL and BR share one,
                // TR and BL the other.
                h.Cursor = (corner == 0 || corner == 2) ? Cursors.SizeNWSE : Cursors.SizeNESW;
                h.MouseLeftButtonDown += (_, e) => GroupScale_Down(corner, e);
                h.MouseMove += (_, e) => GroupScale_Move(e);
                h.MouseLeftButtonUp += (_, e) => GroupScale_Up(e);
                h.LostMouseCapture += (_, _) => ResetDrag();
            }
            _selHandles[i] = h;
            selecOverlay.Children.Add(h);
        }
        hostGrid.Children.Add(selecOverlay);

        // ClipToBounds keeps zoomed-in items inside the rounded frame. Focusable lets FocusBoard
        // give it keyboard focus.
        _viewport = new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Focusable = true, Child = hostGrid };
        _viewport.SetResourceReference(Border.BackgroundProperty, "Search.Bg");
        _viewport.MouseLeftButtonDown += Viewport_LeftDown;
        _viewport.MouseLeftButtonUp += Viewport_LeftUp;
        _viewport.MouseDown += Viewport_MiddleDown;
        _viewport.MouseUp += Viewport_MiddleUp;
        _viewport.MouseMove += Viewport_Move;
        _viewport.MouseWheel += Viewport_Wheel;
        // Any loss of capture clears all drag state, so a drag interrupted from outside cannot
        // leave a stale mode behind.
        _viewport.LostMouseCapture += (_, _) => ResetDrag();
        _viewport.SizeChanged += Viewport_SizeChanged;
        Content = _viewport;

        _header = new StackPanel { Orientation = Orientation.Horizontal };
        _header.Children.Add(ToolButton(0xEB9F, "Widget.RefBoard.Add", AddViaDialog));
        _header.Children.Add(ToolButton(0xE9A6, "Widget.RefBoard.Fit", FitAll));

        _btnMinimal = ToolButton(0xE8B9, "Widget.RefBoard.Minimal", ToggleMinimal);
        _header.Children.Add(_btnMinimal);

        _btnMax = ToolButton(0xE740, "Widget.RefBoard.Maximize", ToggleMaximize);
        _header.Children.Add(_btnMax);

        // Shortcuts arrive through PreviewKeyDown once FocusBoard has moved keyboard focus into
        // the widget.
        Focusable = true;
        PreviewKeyDown += OnKey;
    }

    /// <summary>
    /// Creates a header button with the shared style and icon font, a localized tooltip, and a
    /// click that runs onClick.
    /// </summary>
    private Button ToolButton(int glyph, string tipKey, Action onClick)
    {
        var b = new Button
        {
            Style = (Style)System.Windows.Application.Current.FindResource("WidgetToolButton"),
            FontFamily = WidgetKit.IconFont,
            Content = WidgetKit.Glyph(glyph),
            FontSize = 13,
            Width = 24,
            Height = 22,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(2, 0, 0, 3),
            ToolTip = Loc.Instance[tipKey],
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Board point under the viewport center, found by inverting the world transform. Example:
    /// width 400, Tx 50, Scale 2 gives cx = (200-50)/2 = 75.
    /// </summary>
    private (double cx, double cy) BoardCenter() =>
        ((_viewport.ActualWidth / 2 - Tx) / Scale, (_viewport.ActualHeight / 2 - Ty) / Scale);

    /// <summary>
    /// Picks the translation that puts board point (bx, by) at the viewport center. Example: width
    /// 400, Scale 2, bx 75 gives Tx = 200-150 = 50.
    /// </summary>
    private void CenterOn(double bx, double by)
    {
        Tx = _viewport.ActualWidth / 2 - bx * Scale;
        Ty = _viewport.ActualHeight / 2 - by * Scale;
        UpdateSelBox();
    }

    /// <summary>
    /// On resize, keeps the board point that was at the old center at the new center, so the view
    /// does not drift toward the top-left.
    /// </summary>
    private void Viewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // With no previous size there is no center to keep; a saved center from LoadBoard is
        // applied instead, now that the viewport can be measured.
        if (e.PreviousSize.Width <= 0 || e.PreviousSize.Height <= 0)
        {
            if (_pendingCenter is { } pc) { _pendingCenter = null; CenterOn(pc.cx, pc.cy); }
            return;
        }
        double bx = (e.PreviousSize.Width / 2 - Tx) / Scale;
        double by = (e.PreviousSize.Height / 2 - Ty) / Scale;
        Tx = e.NewSize.Width / 2 - bx * Scale;
        Ty = e.NewSize.Height / 2 - by * Scale;
        UpdateSelBox();
    }

    // ─── État minimisé ──────────────────────────────────────────────
    private WidgetHost? Host => Window.GetWindow(this) as WidgetHost;

    private void HookHost()
    {
        if (_hostHooked || Host is not { } h) return;
        _hostHooked = true;
        // Swaps the maximize button's glyph and tooltip to match the host's current state.
        h.MaximizeChanged += () => {
            _btnMax!.Content = WidgetKit.Glyph(h.IsMaximized ? 0xE73F : 0xE740);
            _btnMax.ToolTip = Loc.Instance[h.IsMaximized ? "Widget.RefBoard.Restore" : "Widget.RefBoard.Maximize"];
        };
    }

    /// <summary>
    /// The minimal flag is saved with the board, so the change is routed through MarkDirty.
    /// </summary>
    private void ToggleMinimal()
    {
        _minimal = !_minimal;
        ApplyMinimal();
        MarkDirty();
    }

    /// <summary>
    /// Tells the host to switch mode, then highlights the button with the accent brush while
    /// minimal mode is on.
    /// </summary>
    private void ApplyMinimal()
    {
        Host?.SetMinimal(_minimal);
        if (_minimal) { _btnMinimal!.SetResourceReference(Button.BackgroundProperty, "Accent"); _btnMinimal.Foreground = Brushes.White; }
        else { _btnMinimal!.Background = Brushes.Transparent; _btnMinimal.SetResourceReference(Button.ForegroundProperty, "Text.Secondary"); }
    }

    private void ToggleMaximize() => Host?.ToggleMaximize();

    // ─── Cycle ──────────────────────────────────────────────────────

    public override void OnShown()
    {
        // Marks the widget visible, cancels a pending unload and restarts GIF timers. The first
        // show picks the board folder and loads the board; later shows reload bitmaps that
        // UnloadBitmaps dropped.
        _visible = true;
        _unloadTimer?.Stop();
        StartAllGifs();
        HookHost();
        if (!_loaded)
        {
            _loaded = true;
            // The folder is named by SafeInstance under the data directory. If creating it throws,
            // the same name is used under the temp path instead.
            try { _boardDir = Path.Combine(WidgetKit.DataDir, "refboards", SafeInstance()); Directory.CreateDirectory(_boardDir); }
            catch { _boardDir = Path.Combine(Path.GetTempPath(), "spartanmenu-refboard", SafeInstance()); Directory.CreateDirectory(_boardDir); }
            LoadBoard();
        }
        else RestoreBitmaps();
        // Attaching is retried on each show until OleImageDrop.Attach returns a hook.
        if (!_attached)
        {
            _drop = OleImageDrop.Attach(this);
            if (_drop != null) { _drop.Dropped += OnOleDrop; _attached = true; }
        }
    }

    public override void OnHidden()
    {
        // Stops animation at once; the bitmaps themselves are released only after the unload
        // delay.
        _visible = false;
        StopAllGifs();
        ArmUnload();
    }

    public override void OnPreShow()
    {
        // Restores bitmaps before the widget appears, and only when they were actually unloaded.
        // Re-arming afterwards lets them be dropped again if the widget never becomes visible.
        if (!_loaded || _closed || !_unloaded) return;
        RestoreBitmaps();
        ArmUnload();
    }

    /// <summary>
    /// Stop followed by Start resets the countdown, so each call pushes the unload a full
    /// UnloadAfter into the future.
    /// </summary>
    private void ArmUnload()
    {
        if (!_loaded || _closed) return;
        if (_unloadTimer == null)
        {
            _unloadTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle) { Interval = UnloadAfter };
            // Stops itself so the unload runs once per arming.
            _unloadTimer.Tick += (_, _) => { _unloadTimer!.Stop(); UnloadBitmaps(); };
        }
        _unloadTimer.Stop();
        _unloadTimer.Start();
    }

    /// <summary>
    /// Releases decoded images from live items and from every snapshot's items. Removed items kept
    /// only by undo/redo would otherwise hold their bitmaps. It bails while visible, closed, not
    /// yet loaded, or still loading.
    /// </summary>
    private void UnloadBitmaps()
    {
        if (_visible || _closed || !_loaded || _pendingLoads > 0) return;
        foreach (var it in _items) DropBitmap(it);
        foreach (var snap in _undo) foreach (var s in snap) DropBitmap(s.Item);
        foreach (var snap in _redo) foreach (var s in snap) DropBitmap(s.Item);
        _unloaded = true;
        // Memory is trimmed after the UI goes idle, once the dropped bitmaps are unreferenced.
        Dispatcher.BeginInvoke(new Action(() => MemoryTrimmer.Trim(false)), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Clears GIF frames and resets GifChecked, so MaybeAnimate decodes the animation again after a
    /// reload.
    /// </summary>
    private static void DropBitmap(Item it)
    {
        StopGif(it);
        it.GifFrames = null; it.GifDelays = null; it.GifIndex = 0; it.GifChecked = false;
        it.Bmp = null;
        if (it.Img != null) it.Img.Source = null;
    }

    /// <summary>
    /// Items without a bitmap are re-decoded from disk. Items that still have one are only checked
    /// for animation, and only while visible.
    /// </summary>
    private void RestoreBitmaps()
    {
        _unloaded = false;
        foreach (var it in _items)
        {
            if (it.Bmp == null) _ = ReloadItemAsync(it);
            else if (_visible && !it.GifChecked) MaybeAnimate(it);
        }
    }

    /// <summary>
    /// The Reloading flag stops overlapping reloads of the same item. Reading and decoding run on
    /// the thread pool, and the rest continues on the UI thread.
    /// </summary>
    private async Task ReloadItemAsync(Item it)
    {
        if (it.Reloading) return;
        it.Reloading = true;
        BitmapSource? bmp = null;
        try
        {
            var path = Path.Combine(_boardDir, it.File);
            bmp = await Task.Run(() => File.Exists(path) ? DecodeFrozen(File.ReadAllBytes(path)) : null);
        }
        catch { }
        finally { it.Reloading = false; }
        // The result is discarded if the widget closed, decoding failed, or another path set a
        // bitmap meanwhile.
        if (_closed || bmp == null || it.Bmp != null) return;
        it.Bmp = bmp;
        // A GIF already showing its composited frames keeps them instead of the static first
        // frame.
        if (it.Img != null && it.GifFrames == null) it.Img.Source = bmp;
        // The item may have been removed by undo while it was decoding; only items still on the
        // board are animated.
        if (_visible && !it.GifChecked && _items.Contains(it)) MaybeAnimate(it);
    }

    public override void OnClosed()
    {
        // Saves before _closed is set. Afterwards, MarkDirty and any late async completions become
        // no-ops.
        FlushSave();
        _visible = false;
        StopAllGifs();
        _closed = true;
        _saveTimer?.Stop();
        _saveTimer = null;
        _unloadTimer?.Stop();
        _unloadTimer = null;
        if (_drop != null) { _drop.Dropped -= OnOleDrop; _drop.Dispose(); _drop = null; }
        _attached = false;
    }

    public override void OnDeleted()
    {
        try
        {
            // If the board was never shown, _boardDir is empty, so the folder path is rebuilt from
            // SafeInstance.
            var dir = string.IsNullOrEmpty(_boardDir) ? Path.Combine(WidgetKit.DataDir, "refboards", SafeInstance()) : _boardDir;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch { }
    }

    public override void SaveData() => FlushSave();

    /// <summary>
    /// Folder-safe name: every non-alphanumeric character becomes '_', and an 8-hex-digit
    /// xor-and-multiply hash of the raw id is appended. Ids such as "a/b" and "a:b" both sanitize
    /// to "a_b" but get different hashes.
    /// </summary>
    private string SafeInstance()
    {
        var raw = string.IsNullOrEmpty(InstanceId) ? WidgetIdConst : InstanceId;
        string safe = new string(raw.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());

        uint hash = 2166136261u;
        foreach (char c in raw)
        {
            hash ^= c;
            hash *= 16777619u;
        }
        return safe + "_" + hash.ToString("x8");
    }

    private void AddViaDialog()
    {
        var d = new OpenFileDialog { Multiselect = true, Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.tif;*.tiff;*.ico" };
        // ModalOpen stays true while the dialog is up and is reset in finally even if the dialog
        // throws.
        App.Widgets.ModalOpen = true;
        try { if (d.ShowDialog() != true) return; }
        finally { App.Widgets.ModalOpen = false; }
        // Each file is added independently and asynchronously, so items appear in
        // decode-completion order around the viewport center.
        foreach (var f in d.FileNames) AddFromFile(f, null);
    }

    /// <summary>
    /// Quietly ignores missing files and unsupported extensions. A null screenPt means the image is
    /// placed at the viewport center.
    /// </summary>
    private void AddFromFile(string path, Point? screenPt)
    {
        if (!File.Exists(path)) return;
        string ext = Path.GetExtension(path);
        if (!ImageExts.Contains(ext, StringComparer.OrdinalIgnoreCase)) return;
        AddAsync(() => File.ReadAllBytes(path), ext, screenPt);
    }

    /// <summary>
    /// Lit puis décode une image hors du thread UI, l'enregistre dans le
    /// dossier du tableau et l'ajoute dès que le décodage est fini.
    /// </summary>
    private async void AddAsync(Func<byte[]> getBytes, string ext, Point? screenPt)
    {
        byte[] bytes;
        BitmapSource? bmp;
        try
        {
            // Reading runs on the thread pool; this method resumes on the UI thread after each
            // await.
            bytes = await Task.Run(getBytes);
            // The closed check comes before decoding so no work starts for a widget that has gone
            // away.
            if (bytes == null || bytes.Length == 0 || _closed) return;
            bmp = await Task.Run(() => DecodeFrozen(bytes));
        }
        catch { return; }
        if (bmp == null || _closed) return;
        string file;
        try
        {
            // The file is written before the item exists. If placing fails, the file stays
            // unreferenced until PruneOrphans runs on the next load.
            file = SaveBytes(bytes, ext);
            PlaceNewItem(file, bmp, screenPt);
        }
        catch { }
    }

    /// <summary>
    /// Variante pour bytes déjà récupérés via clipboard/COM (pas de
    /// lecture disque à attendre).
    /// </summary>
    private async void AddBytesDirect(byte[] bytes, string ext, Point? screenPt)
    {
        BitmapSource? bmp;
        try
        {
            bmp = await Task.Run(() => DecodeFrozen(bytes));
        }
        catch { return; }
        if (bmp == null || _closed) return;
        // Bytes arrive already in memory from the clipboard or a drop, so only decoding leaves the
        // UI thread.
        try { PlaceNewItem(SaveBytes(bytes, ext), bmp, screenPt); }
        catch { }
    }

    /// <summary>Encode un BitmapSource (clipboard image) en PNG puis
    /// écrit + ajoute. Encodage hors-thread.</summary>
    private async void AddBitmapSource(BitmapSource bs, Point? screenPt)
    {
        // Freezing lets the pool thread read the bitmap while it encodes; an exception here
        // abandons the paste.
        try { if (bs.CanFreeze && !bs.IsFrozen) bs.Freeze(); } catch { return; }
        byte[]? png;
        try { png = await Task.Run(() => EncodePng(bs)); }
        catch { return; }
        if (png == null || _closed) return;
        // The board shows the original bitmap, while the file on disk is its PNG encoding.
        try { PlaceNewItem(SaveBytes(png, ".png"), bs, screenPt); }
        catch { }
    }

    /// <summary>
    /// Sets GifChecked first, so non-GIF files and failed decodes are not tried again. Only a .gif
    /// file with more than one frame gets animation state; the file is read synchronously on the UI
    /// thread.
    /// </summary>
    private void MaybeAnimate(Item item)
    {
        item.GifChecked = true;
        if (!item.File.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            var r = DecodeGif(File.ReadAllBytes(Path.Combine(_boardDir, item.File)));
            if (r == null) return;
            item.GifFrames = r.Value.frames;
            item.GifDelays = r.Value.delays;
            item.GifIndex = 0;
            if (item.Img != null) item.Img.Source = r.Value.frames[0];
            // The timer starts only while visible; OnShown starts the others through StartAllGifs.
            if (_visible) StartGif(item);
        }
        catch { }
    }

    /// <summary>
    /// Each animated item has at most one timer. Its interval starts at the current frame's delay
    /// and is switched to the next frame's delay on every tick.
    /// </summary>
    private void StartGif(Item item)
    {
        if (!item.Animated || item.GifTimer != null) return;
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(item.GifDelays![item.GifIndex]) };
        t.Tick += (_, _) =>
        {
            // Wraps back to frame 0 after the last frame.
            item.GifIndex = (item.GifIndex + 1) % item.GifFrames!.Length;
            if (item.Img != null) item.Img.Source = item.GifFrames[item.GifIndex];
            t.Interval = TimeSpan.FromMilliseconds(item.GifDelays[item.GifIndex]);
        };
        item.GifTimer = t;
        t.Start();
    }

    private static void StopGif(Item item) { item.GifTimer?.Stop(); item.GifTimer = null; }

    private void StartAllGifs() { foreach (var it in _items) if (it.Animated) StartGif(it); }
    private void StopAllGifs() { foreach (var it in _items) StopGif(it); }

    /// <summary>
    /// Composites each frame onto a full logical-screen bitmap, because GIF frames can be partial
    /// rectangles at offsets. Returns null for single-frame or undecodable data.
    /// </summary>
    private static (BitmapSource[] frames, int[] delays)? DecodeGif(byte[] bytes)
    {
        try
        {
            var dec = new GifBitmapDecoder(new MemoryStream(bytes), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            int n = dec.Frames.Count;
            if (n <= 1) return null;

            // The logical screen size comes from metadata. When that is missing or zero, the
            // largest frame's size is used.
            int w = QueryInt(dec.Metadata, "/logscrdesc/Width", 0);
            int h = QueryInt(dec.Metadata, "/logscrdesc/Height", 0);
            if (w <= 0 || h <= 0)
            {
                foreach (var f in dec.Frames) { w = Math.Max(w, f.PixelWidth); h = Math.Max(h, f.PixelHeight); }
            }
            if (w <= 0 || h <= 0) return null;

            var frames = new BitmapSource[n];
            var delays = new int[n];
            BitmapSource? canvasBg = null;
            for (int i = 0; i < n; i++)
            {
                var f = dec.Frames[i];
                var md = f.Metadata as BitmapMetadata;
                int left = QueryInt(md, "/imgdesc/Left", 0);
                int top = QueryInt(md, "/imgdesc/Top", 0);
                int delay = QueryInt(md, "/grctlext/Delay", 0);
                int disposal = QueryInt(md, "/grctlext/Disposal", 0);
                // GIF delays are stored in hundredths of a second. Example: 5 becomes 50 ms, while
                // 0 or 1 becomes 100 ms.
                delays[i] = delay <= 1 ? 100 : delay * 10;

                var prevCanvas = canvasBg;
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    // The previous composite goes down first, then this frame at its (left, top)
                    // offset.
                    if (prevCanvas != null) dc.DrawImage(prevCanvas, new Rect(0, 0, w, h));
                    dc.DrawImage(f, new Rect(left, top, f.PixelWidth, f.PixelHeight));
                }
                var rtb = new RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                rtb.Render(dv);
                rtb.Freeze();
                frames[i] = rtb;

                // For disposal values 2 and 3, the next frame is drawn over the canvas as it was
                // before this frame; for any other value, it builds on this frame.
                canvasBg = (disposal == 2 || disposal == 3) ? prevCanvas : rtb;
            }
            return (frames, delays);
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns def when the metadata is null, the query is absent, or the value cannot be converted
    /// to an int.
    /// </summary>
    private static int QueryInt(BitmapMetadata? md, string query, int def)
    {
        try { var v = md?.GetQuery(query); return v == null ? def : Convert.ToInt32(v); }
        catch { return def; }
    }

    /// <summary>
    /// OnLoad caching reads the whole stream during EndInit, so the MemoryStream is not needed
    /// afterwards. Freezing lets the bitmap leave the pool thread. Returns null on any decode
    /// error.
    /// </summary>
    private static BitmapSource? DecodeFrozen(byte[] bytes)
    {
        try
        {
            var b = new BitmapImage();
            b.BeginInit();
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            b.StreamSource = new MemoryStream(bytes);
            b.EndInit();
            b.Freeze();
            return b;
        }
        catch { return null; }
    }

    /// <summary>
    /// Keeps ext only if it is non-blank, starts with '.', has no invalid file-name characters and
    /// is a single extension. ".tar.gz" fails the GetExtension comparison and becomes ".png". The
    /// name is a 32-hex GUID plus the lowercased extension.
    /// </summary>
    private string SaveBytes(byte[] bytes, string ext)
    {
        if (string.IsNullOrWhiteSpace(ext) || !ext.StartsWith('.')
            || ext.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || !string.Equals(Path.GetExtension(ext), ext, StringComparison.Ordinal)) ext = ".png";
        var file = Guid.NewGuid().ToString("N") + ext.ToLowerInvariant();
        File.WriteAllBytes(Path.Combine(_boardDir, file), bytes);
        return file;
    }

    /// <summary>
    /// Width is the pixel width capped at 400 board units, with a floor of 16, and height follows
    /// the pixel aspect. Example: 1200x800 gives w 400, h 266.7; 10x10 gives w 16.
    /// </summary>
    private void PlaceNewItem(string file, BitmapSource bmp, Point? screenPt)
    {
        double aspect = bmp.PixelWidth > 0 ? (double)bmp.PixelHeight / bmp.PixelWidth : 1.0;
        double w = bmp.PixelWidth > 0 ? Math.Min(bmp.PixelWidth, 400) : 200;
        if (w < 16) w = Math.Max(bmp.PixelWidth, 16);
        double h = w * aspect;

        Point pos;
        if (screenPt is { } sp)
        {
            // A drop point is converted from screen to viewport to board coordinates and the image
            // is centered on it; if conversion fails, it goes to the viewport center.
            try { var vp = _viewport.PointFromScreen(sp); var bp = ToBoard(vp); pos = new Point(bp.X - w / 2, bp.Y - h / 2); }
            catch { pos = ViewportCenterBoard(w, h); }
        }
        else pos = ViewportCenterBoard(w, h);

        // Images no larger than 256 pixels on both sides start with nearest-neighbour scaling.
        bool crisp = bmp.PixelWidth <= 256 && bmp.PixelHeight <= 256;
        // The snapshot is taken before the item is added, so undo removes it.
        PushUndo();
        var item = new Item { File = file, X = pos.X, Y = pos.Y, W = w, Z = ++_maxZ, Crisp = crisp, AspectHW = aspect, Bmp = bmp };
        BuildElement(item);
        _items.Add(item);
        MaybeAnimate(item);
        Select(item);
        UpdateHint();
        MarkDirty();
    }

    /// <summary>
    /// Offsets successive adds by 0-80 px, cycling on item count mod 6, so repeated pastes do not
    /// stack exactly. Example: 7 items gives a 16 px offset. An unmeasured viewport counts as
    /// 300x220.
    /// </summary>
    private Point ViewportCenterBoard(double w, double h)
    {
        double vw = _viewport.ActualWidth > 0 ? _viewport.ActualWidth : 300;
        double vh = _viewport.ActualHeight > 0 ? _viewport.ActualHeight : 220;
        double off = (_items.Count % 6) * 16;
        var b = ToBoard(new Point(vw / 2 + off, vh / 2 + off));
        return new Point(b.X - w / 2, b.Y - h / 2);
    }

    /// <summary>
    /// Inverse of the world transform: subtracts the translation, then divides by Scale.
    /// </summary>
    private Point ToBoard(Point vp) => new((vp.X - Tx) / Scale, (vp.Y - Ty) / Scale);

    /// <summary>
    /// Builds the element tree for an item: a root Border with a move cursor and a center rotation
    /// origin, holding a Grid of image, outline and corner thumb. It positions the root, sets its Z
    /// and wires the item's handlers. Undo calls it again for items it restores.
    /// </summary>
    private void BuildElement(Item item)
    {
        var img = new Image
        {
            Source = item.Bmp,
            Stretch = Stretch.Fill,
            Width = item.W,
            Height = item.W * item.AspectHW,
            SnapsToDevicePixels = true,
        };
        ApplyScaling(img, item.Crisp);

        var outline = new Border
        {
            BorderThickness = new Thickness(2),
            BorderBrush = Brushes.Transparent,
            IsHitTestVisible = false,
        };
        var thumb = new Border
        {
            Width = 14, Height = 14,
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -6, -6),
            Cursor = Cursors.SizeNWSE,
            Visibility = Visibility.Collapsed,
        };
        thumb.SetResourceReference(Border.BackgroundProperty, "Accent");

        var grid = new Grid();
        grid.Children.Add(img);
        grid.Children.Add(outline);
        grid.Children.Add(thumb);

        var root = new Border
        {
            Child = grid,
            Cursor = Cursors.SizeAll,
            RenderTransformOrigin = new Point(0.5, 0.5),
        };
        Canvas.SetLeft(root, item.X);
        Canvas.SetTop(root, item.Y);
        Panel.SetZIndex(root, item.Z);
        _canvas.Children.Add(root);

        item.Root = root;
        item.Img = img;
        item.Outline = outline;
        item.Thumb = thumb;
        ApplyRotation(item);

        root.MouseLeftButtonDown += (s, e) => Item_Down(item, e);
        root.MouseMove += (s, e) => Item_Move(item, e);
        root.MouseLeftButtonUp += (s, e) => Item_Up(item, e);
        // Right-click keeps an existing multi-selection, so menu actions such as Remove and Copy
        // can apply to the whole group.
        root.MouseRightButtonDown += (s, e) => { if (!_sel.Contains(item)) Select(item); ShowItemMenu(item); e.Handled = true; };
        root.LostMouseCapture += (s, e) => ResetDrag();

        thumb.MouseLeftButtonDown += (s, e) => Thumb_Down(item, e);
        thumb.MouseMove += (s, e) => Thumb_Move(item, e);
        thumb.MouseLeftButtonUp += (s, e) => Thumb_Up(item, e);
        thumb.LostMouseCapture += (s, e) => ResetDrag();
    }

    /// <summary>
    /// Clears drag state without releasing capture, since it mostly runs from LostMouseCapture
    /// after capture is already gone.
    /// </summary>
    private void ResetDrag()
    {
        _mode = Mode.None;
        _captured = null;
        _moveGroup = null;
        _scaleGroup = null;
        _rotGroup = null;
        _rotPressItem = null;
        _rubberActive = false;
        if (_rubber != null) _rubber.Visibility = Visibility.Collapsed;
    }

    // ─── Rotation ──────────────────────────────────────────────────────────

    private static void ApplyRotation(Item it)
    {
        if (it.Root == null) return;
        // The rotation turns about the element center through RenderTransformOrigin, while X/Y
        // stay the unrotated top-left. A zero angle clears the transform entirely.
        it.Root.RenderTransform = it.Angle == 0 ? null : new RotateTransform(it.Angle);
    }

    /// <summary>
    /// Axis-aligned bounds of the rotated rectangle around the same center. Example: w 100, h 50 at
    /// 90° gives bw 50 and bh 100, offset by +25 in X and -25 in Y.
    /// </summary>
    private static Rect ItemAabb(Item it)
    {
        double w = it.W, h = it.W * it.AspectHW;
        if (it.Angle == 0) return new Rect(it.X, it.Y, w, h);
        double r = it.Angle * Math.PI / 180;
        double c = Math.Abs(Math.Cos(r)), s = Math.Abs(Math.Sin(r));
        double bw = w * c + h * s, bh = w * s + h * c;
        return new Rect(it.X + w / 2 - bw / 2, it.Y + h / 2 - bh / 2, bw, bh);
    }

    // ─── Le ré sampling ────────────────────────────────────────────

    private static void ApplyScaling(Image img, bool crisp)
    {
        // Crisp items get nearest-neighbour scaling and aliased edges; the others get high-quality
        // resampling.
        RenderOptions.SetBitmapScalingMode(img, crisp ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
        RenderOptions.SetEdgeMode(img, crisp ? EdgeMode.Aliased : EdgeMode.Unspecified);
    }

    /// <summary>
    /// A Ctrl press only enters RotatePending: releasing without a drag toggles selection, and
    /// moving past 4 px rotates instead. A plain press selects the item if needed and drags the
    /// whole selection.
    /// </summary>
    private void Item_Down(Item item, MouseButtonEventArgs e)
    {
        FocusBoard();
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            _mode = Mode.RotatePending;
            _rotPressItem = item;
            _dragStart = e.GetPosition(_viewport);
            item.Root!.CaptureMouse();
            _captured = item.Root;
            e.Handled = true;
            return;
        }
        if (!_sel.Contains(item)) Select(item);
        _selected = item;
        _mode = Mode.Move;
        _dragStart = e.GetPosition(_viewport);
        _itemStartX = item.X; _itemStartY = item.Y;
        // Every selected item moves with the pressed one, each from its own start point.
        _moveGroup = _sel.Select(it => (it, it.X, it.Y)).ToList();
        _preDrag = SnapshotNow();
        item.Root!.CaptureMouse();
        _captured = item.Root;
        e.Handled = true;
    }

    private void Item_Move(Item item, MouseEventArgs e)
    {
        // The 4 px threshold separates a Ctrl-click from a Ctrl-drag rotation.
        if (_mode == Mode.RotatePending && _captured == item.Root
            && (Math.Abs(e.GetPosition(_viewport).X - _dragStart.X) > 4
                || Math.Abs(e.GetPosition(_viewport).Y - _dragStart.Y) > 4))
        {
            if (!_sel.Contains(item)) Select(item);
            StartRotate(ToBoard(e.GetPosition(_viewport)));
            return;
        }
        if (_mode == Mode.Rotate && _captured == item.Root) { RotateMove(e); return; }
        if (_mode != Mode.Move || _captured != item.Root || _moveGroup == null) return;
        var p = e.GetPosition(_viewport);
        var d = p - _dragStart;
        foreach (var (it, ox, oy) in _moveGroup)
        {
            // Dividing by Scale turns viewport pixels into board units. Example: at Scale 2, a 40
            // px drag moves items by 20.
            it.X = ox + d.X / Scale;
            it.Y = oy + d.Y / Scale;
            Canvas.SetLeft(it.Root, it.X);
            Canvas.SetTop(it.Root, it.Y);
        }
        UpdateSelBox();
    }

    private void Item_Up(Item item, MouseButtonEventArgs e)
    {
        // Ctrl press and release without movement toggles the item in or out of the selection.
        if (_mode == Mode.RotatePending && _captured == item.Root)
        {
            _mode = Mode.None;
            item.Root!.ReleaseMouseCapture();
            _captured = null;
            _rotPressItem = null;
            ToggleSelect(item);
            return;
        }
        if (_mode == Mode.Rotate && _captured == item.Root) { FinishRotate(e); return; }
        if (_mode != Mode.Move) return;
        _mode = Mode.None;
        item.Root!.ReleaseMouseCapture();
        _captured = null;
        _moveGroup = null;
        // Only the pressed item's movement is compared, which is enough because the whole group
        // moves by the same delta.
        if (_preDrag != null && (item.X != _itemStartX || item.Y != _itemStartY))
            CommitUndo(_preDrag);
        _preDrag = null;
        MarkDirty();
    }

    private void Thumb_Down(Item item, MouseButtonEventArgs e)
    {
        FocusBoard();
        Select(item);
        _mode = Mode.Resize;
        _dragStart = e.GetPosition(_viewport);
        _resizeStartW = item.W;
        _resizeAspect = item.AspectHW;
        // The snapshot is taken at press so one undo step covers the whole resize.
        _preDrag = SnapshotNow();
        item.Thumb!.CaptureMouse();
        _captured = item.Thumb;
        e.Handled = true;
    }

    private void Thumb_Move(Item item, MouseEventArgs e)
    {
        if (_mode != Mode.Resize || _captured != item.Thumb) return;
        var p = e.GetPosition(_viewport);
        var d = p - _dragStart;
        // Width follows horizontal pointer travel in board units with a floor of 24, and height
        // keeps the aspect captured at press.
        double w = Math.Max(24, _resizeStartW + d.X / Scale);
        item.W = w;
        item.Img!.Width = w;
        item.Img.Height = w * _resizeAspect;
        e.Handled = true;
    }

    private void Thumb_Up(Item item, MouseButtonEventArgs e)
    {
        if (_mode != Mode.Resize) return;
        _mode = Mode.None;
        item.Thumb!.ReleaseMouseCapture();
        _captured = null;
        if (_preDrag != null && item.W != _resizeStartW) CommitUndo(_preDrag);
        _preDrag = null;
        MarkDirty();
    }

    /// <summary>
    /// Item, pad and handle presses mark the event handled, so this starts a rubber band only for
    /// presses that reach the viewport unhandled.
    /// </summary>
    private void Viewport_LeftDown(object sender, MouseButtonEventArgs e)
    {
        FocusBoard();
        _mode = Mode.Rubber;
        _rubberStart = e.GetPosition(_viewport);
        _rubberActive = false;
        _viewport.CaptureMouse();
        _captured = _viewport;
    }

    private void Viewport_LeftUp(object sender, MouseButtonEventArgs e)
    {
        if (_mode != Mode.Rubber) return;
        bool wasDrag = _rubberActive;
        var end = e.GetPosition(_viewport);
        _mode = Mode.None;
        _viewport.ReleaseMouseCapture();
        _captured = null;
        _rubber!.Visibility = Visibility.Collapsed;
        _rubberActive = false;
        // A click on empty space clears the selection.
        if (!wasDrag) { Select(null); return; }
        // The band is converted to board units and tested against each item's rotated bounding
        // box.
        var bp1 = ToBoard(new Point(Math.Min(end.X, _rubberStart.X), Math.Min(end.Y, _rubberStart.Y)));
        var bp2 = ToBoard(new Point(Math.Max(end.X, _rubberStart.X), Math.Max(end.Y, _rubberStart.Y)));
        var band = new Rect(bp1, bp2);
        var hits = _items.Where(it => band.IntersectsWith(ItemAabb(it))).ToList();
        // With Ctrl, hits are added to the selection and nothing already selected is removed.
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            foreach (var it in hits.Where(it => !_sel.Contains(it))) ToggleSelect(it);
        }
        else if (hits.Count > 0) SelectMany(hits);
        else Select(null);
    }

    /// <summary>
    /// The middle button pans; the viewport translation is recorded so panning is absolute from the
    /// press.
    /// </summary>
    private void Viewport_MiddleDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle) return;
        FocusBoard();
        _mode = Mode.Pan;
        _dragStart = e.GetPosition(_viewport);
        _panStartX = Tx; _panStartY = Ty;
        _viewport.CaptureMouse();
        _captured = _viewport;
        e.Handled = true;
    }

    private void Viewport_Move(object sender, MouseEventArgs e)
    {
        if (_mode == Mode.Rubber && _captured == _viewport)
        {
            var p = e.GetPosition(_viewport);
            if (!_rubberActive
                && (Math.Abs(p.X - _rubberStart.X) > 4 || Math.Abs(p.Y - _rubberStart.Y) > 4))
            {
                _rubberActive = true;
                _rubber!.Visibility = Visibility.Visible;
            }
            if (_rubberActive)
            {
                Canvas.SetLeft(_rubber!, Math.Min(p.X, _rubberStart.X));
                Canvas.SetTop(_rubber!, Math.Min(p.Y, _rubberStart.Y));
                _rubber!.Width = Math.Abs(p.X - _rubberStart.X);
                _rubber.Height = Math.Abs(p.Y - _rubberStart.Y);
            }
            return;
        }
        if (_mode != Mode.Pan || _captured != _viewport) return;
        var d = e.GetPosition(_viewport) - _dragStart;
        // Pan is measured in viewport pixels, so no Scale conversion is needed.
        Tx = _panStartX + d.X;
        Ty = _panStartY + d.Y;
        UpdateSelBox();
    }

    private void Viewport_MiddleUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle || _mode != Mode.Pan) return;
        _mode = Mode.None;
        _viewport.ReleaseMouseCapture();
        _captured = null;
        MarkDirtyView();
    }

    /// <summary>
    /// Each wheel notch zooms by 1.15 regardless of delta size. The translation is recomputed so
    /// the board point under the cursor stays under it.
    /// </summary>
    private void Viewport_Wheel(object sender, MouseWheelEventArgs e)
    {
        double factor = e.Delta > 0 ? 1.15 : 1 / 1.15;
        double ns = Math.Clamp(Scale * factor, MinZoom, MaxZoom);
        var mp = e.GetPosition(_viewport);
        var bp = ToBoard(mp);
        Scale = ns;
        Tx = mp.X - bp.X * ns;
        Ty = mp.Y - bp.Y * ns;
        UpdateSelBox();
        e.Handled = true;
        MarkDirtyView();
    }

    /// <summary>
    /// Fits all items' rotated bounds into 92% of the viewport and centers them. Example: items
    /// spanning 1000x500 in a 400x300 viewport give min(0.4, 0.6)*0.92 = 0.368.
    /// </summary>
    private void FitAll()
    {
        if (_items.Count == 0) return;
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var it in _items)
        {
            var a = ItemAabb(it);
            minX = Math.Min(minX, a.Left); minY = Math.Min(minY, a.Top);
            maxX = Math.Max(maxX, a.Right); maxY = Math.Max(maxY, a.Bottom);
        }
        // Extents of at least 1 avoid division by zero when every item collapses to a point.
        double bw = Math.Max(1, maxX - minX), bh = Math.Max(1, maxY - minY);
        double vw = Math.Max(1, _viewport.ActualWidth), vh = Math.Max(1, _viewport.ActualHeight);
        double s = Math.Clamp(Math.Min(vw / bw, vh / bh) * 0.92, MinZoom, MaxZoom);
        Scale = s;
        Tx = vw / 2 - (minX + bw / 2) * s;
        Ty = vh / 2 - (minY + bh / 2) * s;
        UpdateSelBox();
        MarkDirtyView();
    }

    /// <summary>
    /// Focusing only when focus is outside avoids moving focus off a child that already holds it.
    /// </summary>
    private void FocusBoard() { if (!IsKeyboardFocusWithin) Focus(); }

    /// <summary>
    /// The outline shows selection with the accent brush. The corner thumb is kept collapsed in
    /// both states.
    /// </summary>
    private void SetSelVisual(Item it, bool on)
    {
        if (it.Outline != null)
        {
            if (on) it.Outline.SetResourceReference(Border.BorderBrushProperty, "Accent");
            else it.Outline.BorderBrush = Brushes.Transparent;
        }
        if (it.Thumb != null) it.Thumb.Visibility = Visibility.Collapsed;
    }

    private void Select(Item? item)
    {
        // Nothing happens when the requested item is already the sole selection, or when null is
        // requested and nothing is selected.
        if (_selected == item && _sel.Count == (item != null ? 1 : 0)) return;
        foreach (var it in _sel) SetSelVisual(it, false);
        _sel.Clear();
        _selected = item;
        if (item != null) { _sel.Add(item); SetSelVisual(item, true); }
        UpdateSelBox();
    }

    /// <summary>
    /// Removing the focus item moves focus to the most recently added remaining item, or to null.
    /// </summary>
    private void ToggleSelect(Item item)
    {
        if (_sel.Contains(item))
        {
            _sel.Remove(item);
            SetSelVisual(item, false);
            if (_selected == item) _selected = _sel.Count > 0 ? _sel[^1] : null;
        }
        else { _sel.Add(item); SetSelVisual(item, true); _selected = item; }
        UpdateSelBox();
    }

    /// <summary>
    /// Replaces the selection; the last item enumerated becomes the focus.
    /// </summary>
    private void SelectMany(IEnumerable<Item> items)
    {
        Select(null);
        foreach (var it in items) { _sel.Add(it); SetSelVisual(it, true); _selected = it; }
        UpdateSelBox();
    }

    /// <summary>
    /// Union of the selected items' rotated bounds. Callers make sure the selection is non-empty,
    /// because an empty one leaves the origin at double.MaxValue.
    /// </summary>
    private Rect SelAabb()
    {
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var it in _sel)
        {
            var a = ItemAabb(it);
            x0 = Math.Min(x0, a.Left); y0 = Math.Min(y0, a.Top);
            x1 = Math.Max(x1, a.Right); y1 = Math.Max(y1, a.Bottom);
        }
        return new Rect(x0, y0, Math.Max(0, x1 - x0), Math.Max(0, y1 - y0));
    }

    /// <summary>
    /// Maps the selection bounds to viewport coordinates, draws the frame 1 px outside them and
    /// centers the 10 px handles on corners and midpoints. It runs after every view or geometry
    /// change so the overlay follows.
    /// </summary>
    private void UpdateSelBox()
    {
        if (_selBox == null) return;
        if (_sel.Count < 1) { HideSelBox(); return; }
        var a = SelAabb();
        double x0 = a.Left * Scale + Tx;
        double y0 = a.Top * Scale + Ty;
        double bw = a.Width * Scale;
        double bh = a.Height * Scale;
        _selBox.Visibility = Visibility.Visible;
        Canvas.SetLeft(_selBox, x0 - 1);
        Canvas.SetTop(_selBox, y0 - 1);
        _selBox.Width = bw + 2;
        _selBox.Height = bh + 2;
        Span<Point> corners = stackalloc Point[8]
        {
            new(x0, y0), new(x0 + bw, y0), new(x0 + bw, y0 + bh), new(x0, y0 + bh),
            new(x0 + bw / 2, y0), new(x0 + bw, y0 + bh / 2), new(x0 + bw / 2, y0 + bh), new(x0, y0 + bh / 2),
        };
        for (int i = 0; i < 8; i++)
        {
            var h = _selHandles[i];
            if (h == null) continue;
            h.Visibility = Visibility.Visible;
            Canvas.SetLeft(h, corners[i].X - 5);
            Canvas.SetTop(h, corners[i].Y - 5);
        }

        double cx = x0 + bw / 2, cy = y0 + bh / 2;
        // Each pad is pushed 16 px outward along the line from the box center through its corner,
        // then centered by half its 22 px size.
        for (int i = 0; i < 4; i++)
        {
            var pad = _rotPads[i];
            if (pad == null) continue;
            double dx = corners[i].X - cx, dy = corners[i].Y - cy;
            // The length is floored at 1 so a zero-size box does not divide by zero.
            double len = Math.Max(1, Math.Sqrt(dx * dx + dy * dy));
            double px = corners[i].X + dx / len * 16;
            double py = corners[i].Y + dy / len * 16;
            pad.Visibility = Visibility.Visible;
            Canvas.SetLeft(pad, px - 11);
            Canvas.SetTop(pad, py - 11);
        }
    }

    private void HideSelBox()
    {
        _selBox!.Visibility = Visibility.Collapsed;
        foreach (var h in _selHandles) if (h != null) h.Visibility = Visibility.Collapsed;
        foreach (var p in _rotPads) if (p != null) p.Visibility = Visibility.Collapsed;
    }

    private void RotatePad_Down(MouseButtonEventArgs e)
    {
        if (_sel.Count < 1) return;
        FocusBoard();
        var b = ToBoard(e.GetPosition(_viewport));
        StartRotate(b);
        // Capture goes to the pad that was pressed, so its MouseMove and MouseLeftButtonUp keep
        // receiving the drag.
        if (e.OriginalSource is UIElement pad)
        {
            pad.CaptureMouse();
            _captured = pad;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Records the cursor's angle around the selection-box center, plus each item's start angle and
    /// center. RotateMove measures every later angle against these values.
    /// </summary>
    private void StartRotate(Point cursorBoard)
    {
        var a = SelAabb();
        _rotCenter = new Point(a.Left + a.Width / 2, a.Top + a.Height / 2);
        _rotStartAng = Math.Atan2(cursorBoard.Y - _rotCenter.Y, cursorBoard.X - _rotCenter.X) * 180 / Math.PI;
        _rotGroup = _sel.Select(it => (it, it.Angle, it.X + it.W / 2, it.Y + it.W * it.AspectHW / 2)).ToList();
        _preDrag = SnapshotNow();
        _mode = Mode.Rotate;
    }

    /// <summary>
    /// Finds the angle swept since the press and rotates each item's center about the group center
    /// by that amount. It also adds the angle to each item, then puts X/Y back to top-left.
    /// Example: a center at (10, 0) from the pivot becomes (0, 10) after 90°.
    /// </summary>
    private void RotateMove(MouseEventArgs e)
    {
        if (_mode != Mode.Rotate || _rotGroup == null) return;
        var b = ToBoard(e.GetPosition(_viewport));
        double t = Math.Atan2(b.Y - _rotCenter.Y, b.X - _rotCenter.X) * 180 / Math.PI - _rotStartAng;
        double r = t * Math.PI / 180;
        double c = Math.Cos(r), s = Math.Sin(r);
        foreach (var (it, ang, ox, oy) in _rotGroup)
        {
            it.Angle = ang + t;
            double dx = ox - _rotCenter.X, dy = oy - _rotCenter.Y;
            double nx = _rotCenter.X + dx * c - dy * s;
            double ny = _rotCenter.Y + dx * s + dy * c;
            it.X = nx - it.W / 2;
            it.Y = ny - it.W * it.AspectHW / 2;
            Canvas.SetLeft(it.Root, it.X);
            Canvas.SetTop(it.Root, it.Y);
            ApplyRotation(it);
        }
        UpdateSelBox();
        e.Handled = true;
    }

    private void FinishRotate(MouseButtonEventArgs e)
    {
        if (_mode != Mode.Rotate) return;
        // Change is judged by the first item alone, since every item turns by the same angle.
        bool changed = _rotGroup is { Count: > 0 } rg && Math.Abs(rg[0].it.Angle - rg[0].ang) > 0.01;
        var pre = _preDrag;
        _mode = Mode.None;
        (_captured as UIElement)?.ReleaseMouseCapture();
        _captured = null;
        _rotGroup = null;
        if (pre != null && changed) CommitUndo(pre);
        _preDrag = null;
        MarkDirty();
        e.Handled = true;
    }

    /// <summary>
    /// The anchor is the corner opposite the dragged handle, (corner+2)%4; for example TL (0) pairs
    /// with BR (2). Corners are taken from the board-space selection bounds at press time.
    /// </summary>
    private void GroupScale_Down(int corner, MouseButtonEventArgs e)
    {
        if (_sel.Count < 1) return;
        FocusBoard();
        var bb = SelAabb();
        var boxCorners = new Point[4]
        {
            new(bb.Left, bb.Top), new(bb.Right, bb.Top), new(bb.Right, bb.Bottom), new(bb.Left, bb.Bottom)
        };
        _scaleStartCorner = boxCorners[corner];
        _scaleAnchor = boxCorners[(corner + 2) % 4];
        _scaleGroup = _sel.Select(it => (it, it.X, it.Y, it.W)).ToList();
        _preDrag = SnapshotNow();
        _mode = Mode.GroupScale;
        var h = _selHandles[corner]!;
        h.CaptureMouse();
        _captured = h;
        e.Handled = true;
    }

    /// <summary>
    /// Projects the cursor onto the anchor-to-start-corner diagonal to get one uniform factor t,
    /// then scales positions and widths about the anchor. Example: dragging the corner halfway back
    /// along the diagonal gives t 0.5.
    /// </summary>
    private void GroupScale_Move(MouseEventArgs e)
    {
        if (_mode != Mode.GroupScale || _scaleGroup == null) return;
        var bp = ToBoard(e.GetPosition(_viewport));
        double du = _scaleStartCorner.X - _scaleAnchor.X, dv = _scaleStartCorner.Y - _scaleAnchor.Y;
        double den = du * du + dv * dv;
        // A zero-size box has no diagonal to project onto.
        if (den < 1e-9) return;
        double t = ((bp.X - _scaleAnchor.X) * du + (bp.Y - _scaleAnchor.Y) * dv) / den;
        double minW = _scaleGroup.Min(g => g.w);
        // The lower bound keeps the narrowest item at least 16 units wide when it started wider,
        // and never goes below 0.02. Example: minW 160 gives a floor of 0.1.
        t = Math.Clamp(t, Math.Max(0.02, 16 / Math.Max(16, minW)), 100);
        foreach (var (it, x, y, w) in _scaleGroup)
        {
            it.X = _scaleAnchor.X + (x - _scaleAnchor.X) * t;
            it.Y = _scaleAnchor.Y + (y - _scaleAnchor.Y) * t;
            it.W = w * t;
            Canvas.SetLeft(it.Root, it.X);
            Canvas.SetTop(it.Root, it.Y);
            if (it.Img != null) { it.Img.Width = it.W; it.Img.Height = it.W * it.AspectHW; }
        }
        UpdateSelBox();
        e.Handled = true;
    }

    private void GroupScale_Up(MouseButtonEventArgs e)
    {
        if (_mode != Mode.GroupScale) return;
        // Change is judged by the first item's width, since all widths scale by the same factor.
        bool changed = _scaleGroup is { Count: > 0 } sg && Math.Abs(sg[0].it.W - sg[0].w) > 0.001;
        _mode = Mode.None;
        (_captured as UIElement)?.ReleaseMouseCapture();
        _captured = null;
        _scaleGroup = null;
        if (_preDrag != null && changed) CommitUndo(_preDrag);
        _preDrag = null;
        MarkDirty();
    }

    /// <summary>
    /// Delete removes the selection; Ctrl+V pastes, Ctrl+C copies and Ctrl+A selects all. Ctrl+Z
    /// undoes, and Ctrl+Y or Ctrl+Shift+Z redoes, each clearing the selection first. F without Ctrl
    /// fits the view.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        if (e.Key == Key.Delete && _sel.Count > 0) { RemoveSelected(); e.Handled = true; return; }
        if (e.Key == Key.V && ctrl) { Paste(); e.Handled = true; return; }
        if (e.Key == Key.C && ctrl && _sel.Count > 0) { CopySelection(); e.Handled = true; return; }
        if (e.Key == Key.A && ctrl) { SelectMany(_items); e.Handled = true; return; }
        if (e.Key == Key.Z && ctrl && !shift) { Select(null); Undo(); e.Handled = true; return; }
        if ((e.Key == Key.Y && ctrl) || (e.Key == Key.Z && ctrl && shift)) { Select(null); Redo(); e.Handled = true; return; }
        if (e.Key == Key.F && !ctrl) { FitAll(); e.Handled = true; }
    }

    private void ShowItemMenu(Item item)
    {
        var menu = new ContextMenu();
        void add(string key, Action act)
        {
            var mi = new MenuItem { Header = Loc.Instance[key] };
            mi.Click += (_, _) => act();
            menu.Items.Add(mi);
        }
        add("Widget.RefBoard.Front", () => BringToFront(item));
        add("Widget.RefBoard.Back", () => SendToBack(item));
        // The entry is labelled with the opposite of the item's current scaling mode.
        add(item.Crisp ? "Widget.RefBoard.Smooth" : "Widget.RefBoard.Crisp", () => ToggleCrisp(item));
        add("Widget.RefBoard.Copy", () => CopyToClipboard(item));
        add("Widget.RefBoard.Remove", () => Remove(item));
        menu.IsOpen = true;
    }

    /// <summary>
    /// Moves the item above everything by taking a fresh maximum Z.
    /// </summary>
    private void BringToFront(Item item) { PushUndo(); item.Z = ++_maxZ; Panel.SetZIndex(item.Root, item.Z); MarkDirty(); }

    private void SendToBack(Item item)
    {
        PushUndo();
        // Goes one below the current minimum, so Z values can become negative.
        int minZ = _items.Count == 0 ? 0 : _items.Min(i => i.Z);
        item.Z = minZ - 1;
        Panel.SetZIndex(item.Root, item.Z);
        MarkDirty();
    }

    private void ToggleCrisp(Item item)
    {
        PushUndo();
        item.Crisp = !item.Crisp;
        if (item.Img != null) ApplyScaling(item.Img, item.Crisp);
        MarkDirty();
    }

    /// <summary>
    /// Serializes the selection in Z order, reading each image file from disk with its position
    /// relative to the selection's minimum unrotated X/Y. The focus item's bitmap is also set as a
    /// standard image for other applications. Passing true to SetDataObject keeps the data after
    /// the widget closes.
    /// </summary>
    private void CopySelection()
    {
        if (_sel.Count == 0 || string.IsNullOrEmpty(_boardDir)) return;
        try
        {
            double minX = _sel.Min(i => i.X), minY = _sel.Min(i => i.Y);
            var list = new List<ClipItem>();
            foreach (var it in _sel.OrderBy(i => i.Z))
            {
                var path = Path.Combine(_boardDir, it.File);
                if (!File.Exists(path)) continue;
                list.Add(new ClipItem
                {
                    B64 = Convert.ToBase64String(File.ReadAllBytes(path)),
                    Ext = Path.GetExtension(it.File),
                    RX = it.X - minX, RY = it.Y - minY,
                    W = it.W, H = it.W * it.AspectHW, A = it.Angle, Crisp = it.Crisp,
                });
            }
            if (list.Count == 0) return;
            var d = new DataObject();
            d.SetData(ClipFormat, JsonSerializer.Serialize(list));
            if (_selected?.Bmp != null) d.SetImage(_selected.Bmp);
            Clipboard.SetDataObject(d, true);
        }
        catch { }
    }

    private void CopyToClipboard(Item item)
    {
        if (!_sel.Contains(item)) Select(item);
        CopySelection();
    }

    private void Remove(Item item)
    {
        // When the item is part of a multi-selection, the whole selection is removed.
        if (_sel.Count > 1 && _sel.Contains(item)) { RemoveSelected(); return; }
        // Drag state is cleared first so no further move events act on a removed element.
        if (_captured == item.Root || _captured == item.Thumb) ResetDrag();
        PushUndo();
        StopGif(item);
        if (_sel.Contains(item)) Select(null);
        _canvas.Children.Remove(item.Root);
        _items.Remove(item);
        UpdateHint();
        MarkDirty();
    }

    /// <summary>
    /// Removes elements and items, but the image files stay on disk so undo can restore them;
    /// PruneOrphans deletes unreferenced files on the next load.
    /// </summary>
    private void RemoveSelected()
    {
        if (_sel.Count == 0) return;
        ResetDrag();
        PushUndo();
        // Iterates over a copy because the loop changes the collections the selection is drawn
        // from.
        foreach (var it in _sel.ToList())
        {
            StopGif(it);
            _canvas.Children.Remove(it.Root);
            _items.Remove(it);
        }
        Select(null);
        UpdateHint();
        MarkDirty();
    }

    /// <summary>
    /// Reads four bytes as a big-endian signed int and advances p; callers check the bounds
    /// beforehand.
    /// </summary>
    private static int ReadBEInt(byte[] b, ref int p)
    {
        int v = (b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3];
        p += 4;
        return v;
    }

    /// <summary>
    /// Reverses the eight big-endian bytes into the order BitConverter reads on a little-endian
    /// machine.
    /// </summary>
    private static double ReadBEDouble(byte[] b, ref int p)
    {
        Span<byte> le = stackalloc byte[8];
        for (int i = 0; i < 8; i++) le[i] = b[p + 7 - i];
        p += 8;
        return BitConverter.ToDouble(le);
    }

    /// <summary>
    /// Reads a 4-byte big-endian byte count followed by UTF-16BE text. A count of -1 yields an
    /// empty string; negative, odd or overrunning counts yield null.
    /// </summary>
    private static string? ReadQString(byte[] b, ref int p)
    {
        if (p + 4 > b.Length) return null;
        int lenBytes = ReadBEInt(b, ref p);
        if (lenBytes == -1) return "";
        if (lenBytes < 0 || (lenBytes & 1) != 0 || p + lenBytes > b.Length) return null;
        string s = Encoding.BigEndianUnicode.GetString(b, p, lenBytes);
        p += lenBytes;
        return s;
    }

    /// <summary>
    /// Scans the raw "pureref/binary" clipboard bytes for every UTF-16BE "GraphicsImageItem"
    /// marker. After each marker it reads a path string, a type string, one skipped double and nine
    /// transform doubles. Only entries whose path exists on disk are imported.
    /// </summary>
    private bool TryImportPureRef()
    {
        byte[] bytes;
        try
        {
            if (!Clipboard.ContainsData("pureref/binary")) return false;
            var obj = Clipboard.GetData("pureref/binary");
            if (obj is MemoryStream ms) bytes = ms.ToArray();
            else if (obj is byte[] arr) bytes = arr;
            else return false;
        }
        catch { return false; }

        byte[] needle = Encoding.BigEndianUnicode.GetBytes("GraphicsImageItem");
        var found = new List<(string path, double sx, double sy, double scale)>();
        for (int i = 0; i + needle.Length <= bytes.Length; i++)
        {
            bool ok = true;
            for (int j = 0; j < needle.Length; j++) if (bytes[i + j] != needle[j]) { ok = false; break; }
            if (!ok) continue;

            int p = i + needle.Length;
            var path = ReadQString(bytes, ref p);
            var mime = ReadQString(bytes, ref p);
            // Bounds check covering the skipped double plus the nine transform values.
            if (path == null || mime == null || p + 8 + 9 * 8 > bytes.Length) continue;
            ReadBEDouble(bytes, ref p); // zvalue
            var xf = new double[9];
            for (int k = 0; k < 9; k++) xf[k] = ReadBEDouble(bytes, ref p);
            // The seventh and eighth values become the source position and the first becomes the
            // scale; a non-positive scale falls back to 1.
            found.Add((path, xf[6], xf[7], xf[0] <= 0 ? 1.0 : xf[0]));
            // Continues scanning right after the parsed record; the loop's increment brings i back
            // to p.
            i = p - 1;
        }
        var imgs = found.Where(f => !string.IsNullOrWhiteSpace(f.path) && File.Exists(f.path)).ToList();
        if (imgs.Count == 0) return false;

        Point target;
        var mp = Mouse.GetPosition(_viewport);
        // The pointer position is used when it lies inside the viewport, otherwise the board
        // center.
        if (mp.X >= 0 && mp.Y >= 0 && mp.X <= _viewport.ActualWidth && mp.Y <= _viewport.ActualHeight)
            target = ToBoard(mp);
        else { var (cx, cy) = BoardCenter(); target = new Point(cx, cy); }

        double minSx = imgs.Min(f => f.sx), minSy = imgs.Min(f => f.sy);
        double maxSx = imgs.Max(f => f.sx), maxSy = imgs.Max(f => f.sy);
        // The center of the source positions maps onto the target, and each position becomes an
        // item center.
        double cx0 = (minSx + maxSx) / 2, cy0 = (minSy + maxSy) / 2;
        bool any = false;
        var placed = new List<Item>();
        foreach (var f in imgs)
        {
            byte[] data;
            try { data = File.ReadAllBytes(f.path); } catch { continue; }
            var bmp = DecodeFrozen(data);
            if (bmp == null || bmp.PixelWidth <= 0) continue;
            string file;
            try { file = SaveBytes(data, Path.GetExtension(f.path)); } catch { continue; }
            // A single snapshot covers the whole batch, taken only once the first image has
            // actually been saved.
            if (!any) { PushUndo(); any = true; }
            double asp = (double)bmp.PixelHeight / bmp.PixelWidth;
            // Width is the source scale times the pixel width, with a floor of 16.
            double w = Math.Max(16, f.scale * bmp.PixelWidth);
            var item = new Item
            {
                File = file,
                X = target.X + (f.sx - cx0) - w / 2,
                Y = target.Y + (f.sy - cy0) - (w * asp) / 2,
                W = w,
                Z = ++_maxZ,
                Crisp = bmp.PixelWidth <= 256 && bmp.PixelHeight <= 256,
                AspectHW = asp,
                Bmp = bmp
            };
            BuildElement(item);
            _items.Add(item);
            MaybeAnimate(item);
            placed.Add(item);
        }
        if (placed.Count == 0) return false;
        SelectMany(placed);
        UpdateHint();
        MarkDirty();
        return true;
    }

    /// <summary>
    /// Rebuilds copied items around the target, placing the union of their relative rectangles
    /// centered on it. Example: a 300x200 group pasted at (500, 500) starts at (350, 400).
    /// </summary>
    private bool TryPasteItems(string json)
    {
        List<ClipItem>? list = null;
        try { list = JsonSerializer.Deserialize<List<ClipItem>>(json); } catch { }
        if (list == null || list.Count == 0) return false;

        Point target;
        var mp = Mouse.GetPosition(_viewport);
        if (mp.X >= 0 && mp.Y >= 0 && mp.X <= _viewport.ActualWidth && mp.Y <= _viewport.ActualHeight)
            target = ToBoard(mp);
        else { var (cx, cy) = BoardCenter(); target = new Point(cx, cy); }
        // Heights are floored at 1 so a zero stored height still contributes to the extent.
        double bw = list.Max(c => c.RX + c.W), bh = list.Max(c => c.RY + Math.Max(1, c.H));
        var origin = new Point(target.X - bw / 2, target.Y - bh / 2);

        bool any = false;
        var placed = new List<Item>();
        foreach (var c in list)
        {
            byte[] data;
            try { data = Convert.FromBase64String(c.B64); } catch { continue; }
            var bmp = DecodeFrozen(data);
            if (bmp == null || c.W <= 0) continue;
            string file;
            try { file = SaveBytes(data, string.IsNullOrWhiteSpace(c.Ext) ? ".png" : c.Ext); } catch { continue; }
            if (!any) { PushUndo(); any = true; }
            // Aspect is taken from the decoded bitmap rather than the stored H, so the item is not
            // distorted.
            double asp = bmp.PixelWidth > 0 ? (double)bmp.PixelHeight / bmp.PixelWidth : 1.0;
            var item = new Item
            {
                File = file,
                X = origin.X + c.RX, Y = origin.Y + c.RY,
                W = c.W, Angle = c.A, Z = ++_maxZ,
                Crisp = c.Crisp, AspectHW = asp, Bmp = bmp,
            };
            BuildElement(item);
            _items.Add(item);
            MaybeAnimate(item);
            placed.Add(item);
        }
        if (placed.Count == 0) return false;
        SelectMany(placed);
        UpdateHint();
        MarkDirty();
        return true;
    }

    private void UpdateHint()
    {
        _hint.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Tries image files first, then a URL, then raw bitmap data. A file drop that contains no
    /// images falls through to the later checks.
    /// </summary>
    private void OnOleDrop(System.Windows.Forms.DataObject data, Point screenPt)
    {
        try
        {
            if (data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop)
                && data.GetData(System.Windows.Forms.DataFormats.FileDrop) is string[] files)
            {
                bool added = false;
                foreach (var path in files)
                {
                    if (IsImageFile(path)) { AddFromFile(path, screenPt); added = true; }
                }
                if (added) return;
            }

            string? url = ExtractUrl(data);
            if (url != null) { DownloadAsync(url, screenPt); return; }

            // bytes image directement
            if (TryGetDrawingImage(data, out var bytes))
                AddBytesDirect(bytes, ".png", screenPt); // async en interne
        }
        catch { }
    }

    /// <summary>
    /// Tries the private board format, then the foreign binary format, then a bitmap, a file list,
    /// and finally a text URL. The first one that applies wins, and any exception ends the paste
    /// quietly.
    /// </summary>
    private void Paste()
    {
        try
        {
            if (Clipboard.ContainsData(ClipFormat)
                && Clipboard.GetData(ClipFormat) is string json
                && TryPasteItems(json)) return;

            if (TryImportPureRef()) return;

            if (Clipboard.ContainsImage())
            {
                var bs = Clipboard.GetImage();
                if (bs != null) { AddBitmapSource(bs, null); return; }
            }

            if (Clipboard.ContainsFileDropList())
            {
                foreach (var f in Clipboard.GetFileDropList())
                    if (f != null && IsImageFile(f)) AddFromFile(f, null);
                // A file list ends the paste even when none of its files were images.
                return;
            }

            if (Clipboard.ContainsText())
            {
                var t = Clipboard.GetText().Trim();
                if (IsHttpUrl(t)) { DownloadAsync(t, null); return; }
            }
        }
        catch { }
    }

    /// <summary>
    /// Follows up to 4 redirects by hand, re-checking the scheme and every resolved address of the
    /// host on each hop. A chain still redirecting after the fourth hop leaves bytes null, and
    /// nothing is added.
    /// </summary>
    private async void DownloadAsync(string url, Point? screenPt)
    {
        byte[]? bytes = null;
        string finalUrl = url;
        try
        {
            const int maxHops = 4;
            for (int hop = 0; hop < maxHops; hop++)
            {
                if (!Uri.TryCreate(finalUrl, UriKind.Absolute, out var uri)) return;
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return;
                if (!await IsPublicHostAsync(uri.Host)) return;

                using var resp = await Http.GetAsync(finalUrl, HttpCompletionOption.ResponseHeadersRead);
                int code = (int)resp.StatusCode;
                if (code >= 300 && code < 400)
                {
                    var loc = resp.Headers.Location;
                    if (loc == null) return;
                    // A relative Location is resolved against the URI of the current hop.
                    finalUrl = loc.IsAbsoluteUri ? loc.ToString() : new Uri(uri, loc).ToString();
                    continue;
                }
                if (!resp.IsSuccessStatusCode) return;

                long? declared = resp.Content.Headers.ContentLength;
                // Rejects early when the declared length is already too large. ReadCappedAsync
                // enforces the cap again because the header may be missing or wrong.
                if (declared is > MaxDownloadBytes) return;

                bytes = await ReadCappedAsync(resp);
                break;
            }
        }
        catch { return; }
        if (bytes == null || bytes.Length == 0 || _closed) return;

        BitmapSource? bmp;
        try
        {
            bmp = await Task.Run(() => DecodeFrozen(bytes));
        }
        catch { return; }
        if (bmp == null || _closed) return;

        string file;
        try
        {
            // The extension comes from the final URL after redirects, defaulting to .png.
            file = SaveBytes(bytes, ExtFromUrl(finalUrl));
            PlaceNewItem(file, bmp, screenPt);
        }
        catch { }
    }

    /// <summary>
    /// Streams the body in 80 KiB reads and returns null as soon as the running total exceeds
    /// MaxDownloadBytes, without buffering the rest.
    /// </summary>
    private static async Task<byte[]?> ReadCappedAsync(HttpResponseMessage resp)
    {
        await using var stream = await resp.Content.ReadAsStreamAsync();
        using var ms = new MemoryStream();
        var buf = new byte[81920];
        long total = 0;
        int n;
        while ((n = await stream.ReadAsync(buf)) > 0)
        {
            total += n;
            if (total > MaxDownloadBytes) return null;
            ms.Write(buf, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// True only if at least one address was found and every resolved address is public. An IP
    /// literal skips DNS, and a resolution failure counts as false.
    /// </summary>
    private static async Task<bool> IsPublicHostAsync(string host)
    {
        try
        {
            IPAddress[] addrs;
            if (IPAddress.TryParse(host, out var lit)) addrs = new[] { lit };
            else addrs = await Dns.GetHostAddressesAsync(host);
            if (addrs.Length == 0) return false;
            foreach (var ip in addrs) if (!IsPublicIp(ip)) return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Rejects loopback, 10/8, 172.16/12, 192.168/16, 169.254/16, 127/8 and 0/8, plus every first
    /// octet of 224 or more. IPv4-mapped IPv6 addresses are judged as IPv4.
    /// </summary>
    private static bool IsPublicIp(IPAddress ip)
    {
        if (IPAddress.IsLoopback(ip)) return false;
        if (ip.IsIPv4MappedToIPv6) return IsPublicIp(ip.MapToIPv4());
        var b = ip.GetAddressBytes();
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            if (b[0] == 10) return false;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;
            if (b[0] == 192 && b[1] == 168) return false;
            if (b[0] == 169 && b[1] == 254) return false;
            if (b[0] == 127 || b[0] == 0) return false;
            if (b[0] >= 224) return false;
            return true;
        }
        if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast) return false;
        // Covers the IPv6 unique-local range fc00::/7.
        if (b.Length == 16 && (b[0] & 0xFE) == 0xFC) return false;
        return true;
    }

    /// <summary>
    /// Converts Windows Forms Bitmap or DIB data into PNG bytes through System.Drawing, disposing
    /// the image afterwards.
    /// </summary>
    private static bool TryGetDrawingImage(System.Windows.Forms.DataObject data, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        try
        {
            if (!data.GetDataPresent(System.Windows.Forms.DataFormats.Bitmap)
                && !data.GetDataPresent(System.Windows.Forms.DataFormats.Dib))
                return false;
            var img = data.GetImage();
            if (img == null) return false;
            using var _ = img;
            using var ms = new MemoryStream();
            img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            bytes = ms.ToArray();
            return bytes.Length > 0;
        }
        catch { return false; }
    }

    private static string? ExtractUrl(System.Windows.Forms.DataObject data)
    {
        try
        {
            if (data.GetDataPresent("text/x-moz-url")
                && data.GetData("text/x-moz-url") is string moz)
            {
                var first = moz.Split('\n')[0].Trim();
                if (IsHttpUrl(first)) return first;
            }
            foreach (var fmt in new[] { "text/html", System.Windows.Forms.DataFormats.Html })
            {
                if (data.GetDataPresent(fmt) && data.GetData(fmt) is string h)
                {
                    var m = Regex.Match(h, @"<img[^>]+src=[""']([^""']+)[""']", RegexOptions.IgnoreCase);
                    if (m.Success && IsHttpUrl(m.Groups[1].Value)) return m.Groups[1].Value;
                }
            }
            foreach (var fmt in new[] { System.Windows.Forms.DataFormats.UnicodeText, System.Windows.Forms.DataFormats.Text })
            {
                if (data.GetDataPresent(fmt) && data.GetData(fmt) is string t)
                {
                    var v = t.Trim();
                    if (IsHttpUrl(v)) return v;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Encodes one frame as PNG; returns null if encoding throws.
    /// </summary>
    private static byte[]? EncodePng(BitmapSource bs)
    {
        try
        {
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bs));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }
        catch { return null; }
    }

    private static bool IsImageFile(string path)
        => !string.IsNullOrEmpty(path) && ImageExts.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A prefix check only; DownloadAsync parses the URL and checks the scheme and host fully.
    /// </summary>
    private static bool IsHttpUrl(string s)
        => s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
           || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the URL path's extension when it is a known image type, else .png. Example:
    /// ".../a.JPG?x=1" gives ".JPG" because the query is not part of AbsolutePath; SaveBytes then
    /// lowercases it.
    /// </summary>
    private static string ExtFromUrl(string url)
    {
        try
        {
            var path = new Uri(url).AbsolutePath;
            var ext = Path.GetExtension(path);
            return ImageExts.Contains(ext, StringComparer.OrdinalIgnoreCase) ? ext : ".png";
        }
        catch { return ".png"; }
    }

    private string BoardJsonPath => Path.Combine(_boardDir, "board.json");

    /// <summary>
    /// Debounces saves: each call restarts a 450 ms timer, so a burst of edits produces one write
    /// after the last one. It does nothing after close.
    /// </summary>
    private void MarkDirty()
    {
        if (_closed) return;
        _dirty = true;
        _saveTimer ??= CreateSaveTimer();
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>
    /// View changes such as pan, zoom and fit go through the same debounced save.
    /// </summary>
    private void MarkDirtyView() => MarkDirty();

    private DispatcherTimer CreateSaveTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        t.Tick += (_, _) => { t.Stop(); FlushSave(); };
        return t;
    }

    /// <summary>
    /// Skipped until loaded, without a folder, or while loads are pending; _dirty then stays true,
    /// and LoadItemAsync flushes after the last load. Cx/Cy are written only when the viewport has
    /// a size, so LoadBoard can recenter for a different viewport.
    /// </summary>
    private void FlushSave()
    {
        _saveTimer?.Stop();
        if (!_loaded || string.IsNullOrEmpty(_boardDir)) return;
        if (_pendingLoads > 0) return;
        try
        {
            var d = new BoardData { Scale = Scale, Tx = Tx, Ty = Ty, Minimal = _minimal };
            if (_viewport.ActualWidth > 0 && _viewport.ActualHeight > 0)
            {
                var (cx, cy) = BoardCenter();
                d.Cx = cx;
                d.Cy = cy;
            }
            foreach (var it in _items.OrderBy(i => i.Z))
                d.Images.Add(new ItemData { File = it.File, X = it.X, Y = it.Y, W = it.W, A = it.Angle, Z = it.Z, Crisp = it.Crisp });
            File.WriteAllText(BoardJsonPath, JsonSerializer.Serialize(d));
            _dirty = false;
        }
        catch { }
    }

    /// <summary>
    /// Restores the view, then starts one async decode per entry whose file exists. Items appear in
    /// completion order but keep their saved Z. _pendingLoads is set before any decode starts so
    /// that early completions count down correctly.
    /// </summary>
    private void LoadBoard()
    {
        BoardData? d = null;
        try
        {
            if (File.Exists(BoardJsonPath)) d = JsonSerializer.Deserialize<BoardData>(File.ReadAllText(BoardJsonPath));
        }
        catch { d = null; }
        if (d == null)
        {
            UpdateHint();
            return;
        }

        // A non-positive saved scale falls back to 1.
        Scale = d.Scale <= 0 ? 1.0 : d.Scale;
        Tx = d.Tx;
        Ty = d.Ty;
        if (d.Cx is { } cx && d.Cy is { } cy)
        {
            // A saved center takes priority over Tx/Ty; it waits in _pendingCenter if the viewport
            // has not been measured yet.
            if (_viewport.ActualWidth > 0 && _viewport.ActualHeight > 0) CenterOn(cx, cy);
            else _pendingCenter = (cx, cy);
        }

        _minimal = d.Minimal;
        // Applied only when true, since false is already the starting state.
        if (_minimal) ApplyMinimal();

        var valid = d.Images.Where(it => File.Exists(Path.Combine(_boardDir, it.File))).ToList();
        if (valid.Count > 0) _maxZ = Math.Max(_maxZ, valid.Max(it => it.Z));
        _pendingLoads = valid.Count;

        // Receives every saved entry, including missing ones, so nothing referenced by board.json
        // is deleted.
        PruneOrphans(d.Images);

        foreach (var it in valid) _ = LoadItemAsync(it, Path.Combine(_boardDir, it.File));
        UpdateHint();
    }

    /// <summary>
    /// Deletes image-extension files in the folder that board.json does not name, comparing
    /// case-insensitively. board.json and files with other extensions are left alone.
    /// </summary>
    private void PruneOrphans(List<ItemData> referenced)
    {
        try
        {
            var keep = new HashSet<string>(referenced.Select(i => i.File), StringComparer.OrdinalIgnoreCase);
            foreach (var f in Directory.GetFiles(_boardDir))
            {
                string name = Path.GetFileName(f);
                if (name.Equals("board.json", StringComparison.OrdinalIgnoreCase)) continue;
                if (!ImageExts.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase)) continue;
                if (!keep.Contains(name)) File.Delete(f);
            }
        }
        catch { }
    }

    /// <summary>
    /// Decodes off the UI thread and builds the item when the widget is still open. A non-positive
    /// saved width falls back to the pixel width, at least 32. The counter is decremented whether
    /// or not decoding succeeded, so it always reaches zero.
    /// </summary>
    private async Task LoadItemAsync(ItemData d, string path)
    {
        BitmapSource? bmp = null;
        try { bmp = await Task.Run(() => DecodeFrozen(File.ReadAllBytes(path))); } catch { }
        if (!_closed && bmp != null)
        {
            double aspect = bmp.PixelWidth > 0 ? (double)bmp.PixelHeight / bmp.PixelWidth : 1.0;
            var item = new Item
            {
                File = d.File, X = d.X, Y = d.Y,
                W = d.W <= 0 ? Math.Max(bmp.PixelWidth, 32) : d.W,
                Angle = d.A, Z = d.Z, Crisp = d.Crisp,
                AspectHW = aspect, Bmp = bmp,
            };
            _maxZ = Math.Max(_maxZ, item.Z);
            BuildElement(item);
            _items.Add(item);
            MaybeAnimate(item);
            UpdateHint();
        }
        if (--_pendingLoads <= 0)
        {
            _pendingLoads = 0;
            // Edits made while loading were held back by FlushSave, so they are written now.
            if (_dirty && !_closed) FlushSave();
        }
    }

    /// <summary>
    /// Records references to the Item objects themselves, along with their geometry. Undoing a
    /// removal reuses the same Item, bitmap included.
    /// </summary>
    private List<SnapItem> SnapshotNow()
        => _items.Select(it => new SnapItem
        {
            Item = it, X = it.X, Y = it.Y, W = it.W, A = it.Angle, Z = it.Z, Crisp = it.Crisp
        }).ToList();

    /// <summary>
    /// Snapshots the state before an edit that has not happened yet, and clears redo.
    /// </summary>
    private void PushUndo()
    {
        _undo.Add(SnapshotNow());
        if (_undo.Count > MaxUndo) _undo.RemoveAt(0);
        _redo.Clear();
    }

    /// <summary>
    /// Pushes a snapshot taken earlier, at the press, once the drag turns out to have changed
    /// something.
    /// </summary>
    private void CommitUndo(List<SnapItem> pre)
    {
        _undo.Add(pre);
        if (_undo.Count > MaxUndo) _undo.RemoveAt(0);
        _redo.Clear();
    }

    /// <summary>
    /// Moves the current state onto redo before restoring the latest undo snapshot.
    /// </summary>
    private void Undo()
    {
        if (_undo.Count == 0) return;
        var snap = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        _redo.Add(SnapshotNow());
        ApplySnapshot(snap);
    }

    /// <summary>
    /// Mirror of Undo: the current state goes to undo, then the latest redo snapshot is applied.
    /// </summary>
    private void Redo()
    {
        if (_redo.Count == 0) return;
        var snap = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        _undo.Add(SnapshotNow());
        ApplySnapshot(snap);
    }

    /// <summary>
    /// Removes items missing from the snapshot and rebuilds elements for snapshot items no longer
    /// on the board. It reloads their bitmaps if they were unloaded and pushes saved geometry onto
    /// the rest. The result is saved immediately instead of debounced.
    /// </summary>
    private void ApplySnapshot(List<SnapItem> snap)
    {
        var keep = new HashSet<Item>(snap.Select(s => s.Item));
        foreach (var it in _items.ToList())
        {
            if (!keep.Contains(it))
            {
                StopGif(it);
                _canvas.Children.Remove(it.Root);
                _items.Remove(it);
            }
        }
        foreach (var s in snap)
        {
            var it = s.Item;
            it.X = s.X; it.Y = s.Y; it.W = s.W; it.Angle = s.A; it.Z = s.Z; it.Crisp = s.Crisp;
            if (!_items.Contains(it))
            {
                BuildElement(it);
                _items.Add(it);
                if (it.Bmp == null) _ = ReloadItemAsync(it);
                else MaybeAnimate(it);
            }
            else if (it.Root != null)
            {
                Canvas.SetLeft(it.Root, it.X);
                Canvas.SetTop(it.Root, it.Y);
                Panel.SetZIndex(it.Root, it.Z);
                ApplyRotation(it);
                if (it.Img != null) { it.Img.Width = it.W; it.Img.Height = it.W * it.AspectHW; ApplyScaling(it.Img, it.Crisp); }
            }
            // _maxZ only grows, so items added later still go on top.
            _maxZ = Math.Max(_maxZ, it.Z);
        }
        Select(null);
        UpdateHint();
        FlushSave();
    }

    /// <summary>
    /// Shape of board.json. Cx/Cy are null when the board was saved without a measured viewport.
    /// </summary>
    private sealed class BoardData
    {
        public double Scale { get; set; } = 1.0;
        public double Tx { get; set; }
        public double Ty { get; set; }
        public bool Minimal { get; set; }
        public double? Cx { get; set; }
        public double? Cy { get; set; }
        public List<ItemData> Images { get; set; } = new();
    }
    /// <summary>
    /// File is a name relative to the board folder, and A is the angle in degrees.
    /// </summary>
    private sealed class ItemData
    {
        public string File { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public double W { get; set; }
        public double A { get; set; }
        public int Z { get; set; }
        public bool Crisp { get; set; }
    }

    /// <summary>
    /// Runtime state of one image: its saved geometry (height is W*AspectHW), its WPF elements, its
    /// decoded bitmap and its GIF playback state.
    /// </summary>
    private sealed class Item
    {
        public string File = "";
        public double X, Y, W;
        public double AspectHW = 1.0;
        public double Angle;               // rotation (degrés)
        public int Z;
        public bool Crisp;
        public BitmapSource? Bmp;
        public Border? Root;
        public Image? Img;
        public Border? Outline;
        public Border? Thumb;
        public BitmapSource[]? GifFrames;
        public int[]? GifDelays;
        public int GifIndex;
        public DispatcherTimer? GifTimer;
        public bool GifChecked;
        public bool Reloading;
        /// <summary>
        /// Only multi-frame GIFs get a timer.
        /// </summary>
        public bool Animated => GifFrames is { Length: > 1 };
    }

    /// <summary>
    /// Geometry of one item at snapshot time, bound to the live Item it belongs to.
    /// </summary>
    private sealed class SnapItem
    {
        public Item Item = null!;
        public double X, Y, W, A;
        public int Z;
        public bool Crisp;
    }

    /// <summary>
    /// RotatePending covers a Ctrl press on an item before the pointer has moved past the drag
    /// threshold.
    /// </summary>
    private enum Mode { None, Pan, Move, Resize, Rubber, GroupScale, Rotate, RotatePending }
}
