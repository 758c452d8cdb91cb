using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Application = System.Windows.Application;
using Border = System.Windows.Controls.Border;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using MediaColor = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;

namespace SimpleStart.Snap;

/// <summary>
/// The whole-monitor snap preview. One overlay window, transparent, topmost,
/// click-through (WS_EX_TRANSPARENT) so it never steals a drag.
/// </summary>
public partial class SnapOverlayWindow : Window
{
    // The per-region borders inside RegionCanvas. SetRegions only rebuilds them when the count
    // changes; otherwise it just repositions, so the tree isn't torn down on every mouse move.
    private readonly List<Border> _cells = new();
    private SimpleStart.Services.Native.RECT _work;
    private bool _placed;              // first ShowFor already applied native bounds
    private bool _needLayout = true;   // work area / DPI changed → re-place borders
    private bool _reasserting;
    private double _scale = 1.0;       // device px per DIP — monitors differ, so it's per-overlay
    private List<RegionRect> _regions = new();
    private int _hover = -1;

    public SnapOverlayWindow()
    {
        InitializeComponent();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        SnapNative.MakeClickThroughOverlay(
            new System.Windows.Interop.WindowInteropHelper(this).Handle);
    }

    /// <summary>Cover exactly this monitor's work area, given in device pixels. Idempotent — only
    /// touches native bounds when the work area actually changed.</summary>
    public void ShowFor(Services.Native.RECT work)
    {
        var helper = new System.Windows.Interop.WindowInteropHelper(this);
        helper.EnsureHandle();
        // A window that was hidden is re-placed even if the rect matches, because _placed is
        // reset.
        if (!IsVisible) { Show(); _placed = false; }   // fresh window must get one real placement
        if (_placed && work.Left == _work.Left && work.Top == _work.Top
            && work.Right == _work.Right && work.Bottom == _work.Bottom)
            return;
        _work = work;
        // Bounds are set natively in device pixels, because WPF Left/Top are DIPs and depend on
        // the DPI.
        Services.Native.SetBounds(helper.Handle, work.Left, work.Top,
            work.Right - work.Left, work.Bottom - work.Top);
        _placed = true;
        _needLayout = true;
        // After the move the window may sit on a monitor with another DPI, so the scale is
        // re-read.
        RefreshScale();
    }

    /// <summary>Update the highlight shown on this monitor. Only re-positions when the region list
    /// or count changed; a pure hover-toggle just flips the existing borders' fill, so the
    /// per-mouse-move path is allocation-free and never touches the layout pass.</summary>
    public void SetRegions(List<RegionRect> regions, int hover)
    {
        // Matching is by list reference. Mutating the same list in place with the same count only
        // updates hover, not positions.
        if (ReferenceEquals(regions, _regions) && _cells.Count == regions.Count && !_needLayout)
        {
            if (hover == _hover) return;
            EnsureBrushes();
            // Bounds checks let -1 (no hover) and stale indexes pass harmlessly.
            if (_hover >= 0 && _hover < _cells.Count) _cells[_hover].Background = _fill!;
            if (hover >= 0 && hover < _cells.Count) _cells[hover].Background = _hoverFill!;
            _hover = hover;
            return;
        }
        _regions = regions;
        _hover = hover;
        if (_cells.Count != regions.Count) RebuildCells(regions.Count);
        Relayout();
        _needLayout = false;
    }

    public void HideOverlay()
    {
        if (IsVisible) Hide();
    }

    private void RebuildCells(int count)
    {
        RegionCanvas.Children.Clear();
        _cells.Clear();
        for (int k = 0; k < count; k++)
        {
            var border = new Border { BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(6) };
            border.SetResourceReference(Border.BorderBrushProperty, "Accent.Border");
            _cells.Add(border);
            RegionCanvas.Children.Add(border);
        }
    }

    private Brush? _fill;
    private Brush? _hoverFill;
    private MediaColor _brushAccent;

    private void EnsureBrushes()
    {
        var accent = TryFindResource("Accent") as SolidColorBrush;
        // Fallback colour when the Accent resource is missing or is not a solid brush.
        var a = accent?.Color ?? Color.FromRgb(0x0E, 0x63, 0x9C);
        if (_fill != null && _hoverFill != null && a == _brushAccent) return;
        _brushAccent = a;
        // Alpha 32 of 255 is about 12.5% for the fill and 89 is about 35% for hover. Frozen
        // brushes are immutable and shareable.
        _fill = new SolidColorBrush(Color.FromArgb(32, a.R, a.G, a.B)); _fill.Freeze();
        _hoverFill = new SolidColorBrush(Color.FromArgb(89, a.R, a.G, a.B)); _hoverFill.Freeze();
    }

    private void Relayout()
    {
        EnsureBrushes();
        // Regions are screen rects in device pixels; divide by DPI scale so the canvas
        // child sizes match the WPF units it assigns.
        for (int i = 0; i < _cells.Count && i < _regions.Count; i++)
        {
            var r = _regions[i];
            var border = _cells[i];
            // Example: X=2020, work.Left=1920, scale 1.5 gives (2020-1920)/1.5 ≈ 66.7 DIPs.
            Canvas.SetLeft(border, (r.X - _work.Left) / _scale);
            Canvas.SetTop(border, (r.Y - _work.Top) / _scale);
            border.Width = Math.Max(0, r.W / _scale);
            border.Height = Math.Max(0, r.H / _scale);
            border.Background = i == _hover ? _hoverFill : _fill;
        }
    }

    private void RefreshScale()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        _scale = dpi.DpiScaleX <= 0 ? 1 : dpi.DpiScaleX;
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        _scale = newDpi.DpiScaleX <= 0 ? 1 : newDpi.DpiScaleX;
        _needLayout = true;          // regions are in device px — re-place at the new scale
        // The flag blocks re-entry, since reapplying bounds can raise another DPI change. Before
        // the first placement there is nothing to reassert.
        if (_reasserting || !_placed) return;
        _reasserting = true;
        // Deferred at Background priority so WPF's own DPI resize runs first, then the exact
        // device-pixel bounds are reapplied.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (h != IntPtr.Zero)
                    Services.Native.SetBounds(h, _work.Left, _work.Top,
                        _work.Right - _work.Left, _work.Bottom - _work.Top);
                Relayout();
            }
            finally { _reasserting = false; }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }
}
