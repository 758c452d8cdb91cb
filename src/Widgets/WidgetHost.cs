/*
 * Hosts one WidgetBase in a borderless, transparent WPF window. The constructor builds a layered
 * tree: an animated outer border carrying scale and slide transforms, a margin border, and a grid
 * that stacks the chrome, a texture bound to AppearanceState, and the content (header bar, widget,
 * resize grip). The header bar drags the window and the grip resizes it, raising GeometryChanged
 * on release; pin clicks, maximize toggles and deactivation are raised as events for the owner to
 * act on. Minimal mode fades the chrome layers until hover. PlayOpen and PlayClose share the
 * _closing flag so that an open cancels a pending close.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using SimpleStart.Services;
using SimpleStart.Snap;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using ShapePath = System.Windows.Shapes.Path;

namespace SimpleStart.Widgets;

/// <summary>
/// Owns the borderless, transparent window a widget lives in: no taskbar
/// button, and it is not activated when first shown.
/// </summary>
public sealed class WidgetHost : Window
{
    /// <summary>
    /// The hosted content; it also supplies the title, the optional header content, the id and the
    /// add-instance and turn-off actions.
    /// </summary>
    private readonly WidgetBase _widget;
    /// <summary>
    /// Its 14-DIP margin leaves a transparent band between the window edge and the rounded chrome.
    /// </summary>
    private readonly Border _root;
    private readonly Border _animHost;             // animated layer: open/close scale+fade
    /// <summary>
    /// Set by PlayClose and cleared by PlayOpen or by the close's Finish step, which does nothing
    /// once the flag is cleared.
    /// </summary>
    private bool _closing;
    // Motion state: a scale plus a slide along +Y, animated on the anim host.
    // Beats: open 240 ms, close 160 ms.
    private ScaleTransform _scale = null!;
    /// <summary>
    /// Added after the scale in the TransformGroup, so the 18-DIP slide is applied after scaling
    /// and is not itself scaled.
    /// </summary>
    private TranslateTransform _translate = null!;
    private Button? _pinButton;
    private bool _dragging;
    /// <summary>
    /// A window-relative point. Because the window follows the cursor, the cursor returns to this
    /// point after each move. For example, a press at (50,10) followed by a move to (55,10) adds 5
    /// to Left, after which the cursor is at (50,10) again.
    /// </summary>
    private Point _dragStart;
    private bool _resizing;
    /// <summary>
    /// Press position and starting size, used by Grip_MouseMove. Starting at 300×200 with a press
    /// at (290,190), moving to (330,210) gives 340×220.
    /// </summary>
    private Point _resizeStart;
    private Size _resizeStartSize;
    /// <summary>
    /// The header bar, the chrome layer, the texture and the grip are the four layers ApplyChrome
    /// fades in minimal mode.
    /// </summary>
    private Border _bar = null!;
    private Border _chromeLayer = null!;
    private Border _texture = null!;
    private ShapePath _grip = null!;
    private System.Windows.Media.Effects.DropShadowEffect _shadow = null!;

    /// <summary>
    /// Changed only through SetPinned; the pin button itself only raises PinRequested.
    /// </summary>
    public bool IsPinned { get; private set; }
    public bool IsMinimal => _minimal;
    public bool IsMaximized => _maximized;
    public bool IsClosing => _closing;
    public string WidgetId => _widget.WidgetId;
    public WidgetBase Widget => _widget;

    /// <summary>
    /// Raised once per finished drag or resize, not on every mouse move. Maximize changes raise
    /// MaximizeChanged instead.
    /// </summary>
    public event Action? GeometryChanged;
    public event Action? PinRequested;
    public event Action? MaximizeChanged;
    public event Action? WidgetDeactivated;

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        WidgetDeactivated?.Invoke();
    }

    public WidgetHost(WidgetBase widget)
    {
        _widget = widget;

        // WPF requires WindowStyle.None whenever AllowsTransparency is true, so these two settings
        // go together.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        // The native resize border is disabled; the only way to resize is the grip, handled below.
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Manual;
        UseLayoutRounding = true;
        FontFamily = new FontFamily("Segoe UI Variable, Segoe UI");
        ShowActivated = false; // not activated when first shown

        _root = new Border { Margin = new Thickness(14) };
        _shadow = new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 22, ShadowDepth = 4, Opacity = .4, Color = Colors.Black
        };
        // The chrome is painted in its own layer, BELOW the content, so the
        // texture (which sits in the content layer above it) blends against
        // continuous chrome rather than leaving two separate surfaces.
        _chromeLayer = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Effect = _shadow
        };
        // Resource references let a theme switch repaint the chrome live until RefreshTheme
        // replaces them with fixed brushes.
        _chromeLayer.SetResourceReference(Border.BackgroundProperty, "Panel.Bg");
        _chromeLayer.SetResourceReference(Border.BorderBrushProperty, "Panel.Border");

        _scale = new ScaleTransform(1, 1);
        _translate = new TranslateTransform(0, 0);
        var tg = new TransformGroup();
        tg.Children.Add(_scale);
        tg.Children.Add(_translate);
        // A centred origin makes the open/close scale shrink toward the middle instead of the
        // top-left corner.
        _animHost = new Border { RenderTransformOrigin = new Point(.5, .5), RenderTransform = tg, Child = _root };

        var grid = new Grid();
        // Row 0 is sized by the header bar; row 1 takes the rest for the widget and the grip.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // A transparent background, not a null one, makes the whole bar hit-testable, so it can be
        // grabbed in its empty areas.
        _bar = new Border
        {
            Background = Brushes.Transparent,
            MinHeight = 30,
            CornerRadius = new CornerRadius(12, 12, 0, 0)
        };
        _bar.MouseLeftButtonDown += Bar_MouseLeftButtonDown;
        _bar.MouseMove += Bar_MouseMove;
        _bar.MouseLeftButtonUp += Bar_MouseLeftButtonUp;

        var barGrid = new Grid { Margin = new Thickness(10, 4, 8, 0) };
        // Columns: pin, title, star-sized header content, add button.
        barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Header corners:
        //   Left  — pin.
        //   Right — add another instance of this same widget kind.
        _pinButton = new Button
        {
            Style = (Style)Application.Current.FindResource("WidgetToolButton"),
            FontFamily = WidgetKit.IconFont, FontSize = 13,
            Width = 24, Height = 22,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 6, 3)
        };
        // Only raises the event; the pinned state changes when the owner calls SetPinned.
        _pinButton.Click += (_, _) => PinRequested?.Invoke();
        Grid.SetColumn(_pinButton, 0);
        barGrid.Children.Add(_pinButton);
        UpdatePinVisual();

        var title = new TextBlock
        {
            Text = _widget.Title,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 4),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        Grid.SetColumn(title, 1);
        barGrid.Children.Add(title);

        var headerContent = _widget.HeaderContent;
        if (headerContent != null)
        {
            // Header content is aligned to the bottom to match the pin and add buttons.
            if (headerContent is FrameworkElement headerFe)
            {
                headerFe.VerticalAlignment = VerticalAlignment.Bottom;
            }
            Grid.SetColumn(headerContent, 2);
            barGrid.Children.Add(headerContent);
        }

        // The add button exists only for widget kinds that allow several instances.
        if (_widget.AllowsMultiple)
        {
            var addButton = new Button
            {
                Style = (Style)Application.Current.FindResource("WidgetToolButton"),
                FontFamily = WidgetKit.IconFont,
                Content = WidgetKit.Glyph(0xE710), // add
                FontSize = 13,
                Width = 24, Height = 22,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(2, 0, 0, 3),
                ToolTip = SimpleStart.Services.Loc.Instance["Widget.AddAnother"]
            };
            addButton.Click += (_, _) => _widget.RequestAddInstance();
            Grid.SetColumn(addButton, 3);
            barGrid.Children.Add(addButton);
        }

        _bar.Child = barGrid;
        Grid.SetRow(_bar, 0);
        grid.Children.Add(_bar);

        // No top margin, because the header bar sits directly above.
        _widget.Margin = new Thickness(14, 0, 14, 14);
        Grid.SetRow(_widget, 1);
        grid.Children.Add(_widget);

        // A right-angled triangle filling the bottom-right half of a 12×12 box.
        _grip = new ShapePath
        {
            Data = Geometry.Parse("M 12,0 L 12,12 L 0,12 Z"),
            Width = 12,
            Height = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 3, 3),
            Opacity = 0.6,
            Cursor = Cursors.SizeNWSE
        };
        _grip.SetResourceReference(ShapePath.FillProperty, "Text.Tertiary");
        // Shares row 1 with the widget and is added after it, so it draws on top and receives the
        // mouse first.
        Grid.SetRow(_grip, 1);
        _grip.MouseLeftButtonDown += Grip_MouseLeftButtonDown;
        _grip.MouseMove += Grip_MouseMove;
        _grip.MouseLeftButtonUp += Grip_MouseLeftButtonUp;
        grid.Children.Add(_grip);

        // The wallpaper texture: its own continuous surface, sitting BELOW the
        // content and above the chrome, which it blends over.
        _texture = new Border { CornerRadius = new CornerRadius(12), IsHitTestVisible = false };
        _texture.SetBinding(Border.BackgroundProperty,
            new System.Windows.Data.Binding("TextureBrush") { Source = AppearanceState.Instance });
        _texture.SetBinding(Border.VisibilityProperty,
            new System.Windows.Data.Binding("TextureVisibility") { Source = AppearanceState.Instance });

        // Chrome first, then the TEXTURE, then the content: the texture has to
        // sit above the border-and-shadow chrome (it blends over it) and below
        // the content.
        var rootGrid = new Grid();
        // Insertion order is the z-order: chrome at the bottom, texture in the middle, content on
        // top.
        rootGrid.Children.Add(_chromeLayer);
        rootGrid.Children.Add(_texture);
        rootGrid.Children.Add(grid);
        _root.Child = rootGrid;

        var menu = new ContextMenu();
        var turnOff = new MenuItem { Header = SimpleStart.Services.Loc.Instance["Widget.TurnOff"] };
        turnOff.Click += (_, _) => _widget.PerformTurnOff();
        menu.Items.Add(turnOff);
        _root.ContextMenu = menu;

        Content = _animHost;

        // Auto-hide reveal: while minimal, the chrome stays fully out of the
        // way until the cursor reaches the widget.
        MouseEnter += (_, _) =>
        {
            // Hovering reveals the chrome only in minimal mode, and only when it is not already
            // revealed.
            if (_minimal && !_revealed) { _revealed = true; ApplyChrome(); }
        };
        MouseLeave += (_, _) =>
        {
            if (_minimal && _revealed) { _revealed = false; ApplyChrome(); }
        };
    }

    // ---------- minimal / auto-hide ----------
    private bool _minimal;
    private bool _revealed;

    /// <summary>
    /// Minimal widget: every bit of chrome (background, border, shadow,
    /// texture, header, grip) fades out and the content shows on its own.
    /// Hovering brings the chrome back.
    /// </summary>
    public void SetMinimal(bool on)
    {
        if (_minimal == on) { return; }
        _minimal = on;
        // Resetting the reveal hides the chrome even if the cursor is already over the window; it
        // comes back on the next MouseEnter.
        _revealed = false;
        ApplyChrome();
    }

    private void ApplyChrome()
    {
        // Only minimal-and-not-hovered gives 0; every other state gives 1. Opacity 0 leaves the
        // elements hit-testable, so the bar and grip still respond.
        var to = _minimal && !_revealed ? 0.0 : 1.0;
        FadeTo(_chromeLayer, to);
        FadeTo(_texture, to);
        FadeTo(_bar, to);
        FadeTo(_grip, to);
    }

    private static void FadeTo(UIElement el, double to)
    {
        // Without a From value, the animation starts at the current animated opacity, so a quick
        // enter then leave reverses smoothly.
        el.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(to, TimeSpan.FromMilliseconds(140))
        {
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        });
    }

    // ---------- maximized ----------
    private bool _maximized;
    /// <summary>
    /// The bounds from before maximizing, restored on the next toggle.
    /// </summary>
    private Rect _restoreBounds;

    /// <summary>
    /// Toggle a maximized widget — the whole work area of its monitor — while
    /// staying borderless and transparent.
    /// </summary>
    public void ToggleMaximize()
    {
        if (!_maximized)
        {
            var mon = SnapNative.FromWindow(new WindowInteropHelper(this).Handle);
            // If no monitor is found, nothing changes and MaximizeChanged is not raised.
            if (mon == null) { return; }
            // Saved before Left, Top, Width and Height are overwritten below.
            _restoreBounds = new Rect(Left, Top, Width, Height);
            var dpi = VisualTreeHelper.GetDpi(this);
            _maximized = true;
            // The work area is in physical pixels; divide by the dpi scale to
            // get DIPs.
            Left = mon.Work.Left / dpi.DpiScaleX;
            // For example, a work area of 0,0–2560,1400 at scale 1.25 gives 2048×1120 DIPs.
            Top = mon.Work.Top / dpi.DpiScaleY;
            Width = (mon.Work.Right - mon.Work.Left) / dpi.DpiScaleX;
            Height = (mon.Work.Bottom - mon.Work.Top) / dpi.DpiScaleY;
        }
        else
        {
            _maximized = false;
            Left = _restoreBounds.Left;
            Top = _restoreBounds.Top;
            Width = _restoreBounds.Width;
            Height = _restoreBounds.Height;
        }
        // Raised both when maximizing and when restoring.
        MaximizeChanged?.Invoke();
    }

    private static SolidColorBrush Brush(string key) => WidgetKit.Brush(key);

    private void Bar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Dragging is blocked while maximized; the drag flag stays false, so the move and up
        // handlers do nothing.
        if (_maximized) { return; } // nothing to grab — it fills its work area
        _dragging = true;
        _dragStart = e.GetPosition(this);
        ((UIElement)sender).CaptureMouse();
    }

    private void Bar_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) { return; }
        var now = e.GetPosition(this);
        Left += now.X - _dragStart.X;
        Top += now.Y - _dragStart.Y;
    }

    private void Bar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) { return; }
        _dragging = false;
        ((UIElement)sender).ReleaseMouseCapture();
        GeometryChanged?.Invoke();
    }

    private void Grip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The press is marked handled even when maximized, so it does not bubble further up the
        // tree.
        if (_maximized) { e.Handled = true; return; }
        _resizing = true;
        _resizeStart = e.GetPosition(this);
        _resizeStartSize = new Size(Width, Height);
        ((UIElement)sender).CaptureMouse();
        e.Handled = true;
    }

    private void Grip_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_resizing) { return; }
        var now = e.GetPosition(this);
        // Size is the starting size plus the cursor offset, never below MinWidth or MinHeight.
        Width = Math.Max(MinWidth, _resizeStartSize.Width + (now.X - _resizeStart.X));
        Height = Math.Max(MinHeight, _resizeStartSize.Height + (now.Y - _resizeStart.Y));
    }

    private void Grip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_resizing) { return; }
        _resizing = false;
        ((UIElement)sender).ReleaseMouseCapture();
        GeometryChanged?.Invoke();
    }

    public void RefreshTheme()
    {
        // Replaces the live resource references with brushes looked up now; a missing key gives
        // gray.
        _chromeLayer.Background = Brush("Panel.Bg");
        _chromeLayer.BorderBrush = Brush("Panel.Border");
    }

    /// <summary>
    /// Keep the widget above other app windows.
    /// </summary>
    public void SetPinned(bool pinned)
    {
        IsPinned = pinned;
        Topmost = true;
        UpdatePinVisual();
    }

    private void UpdatePinVisual()
    {
        if (_pinButton == null) { return; }
        // The glyph is the same in both states; pinned versus unpinned is shown by the colours and
        // the tooltip.
        _pinButton.Content = WidgetKit.Glyph(0xE840); // pin
        _pinButton.ToolTip = SimpleStart.Services.Loc.Instance[IsPinned ? "Widget.Unpin" : "Widget.Pin"];
        if (IsPinned)
        {
            _pinButton.SetResourceReference(Control.BackgroundProperty, "Accent");
            _pinButton.Foreground = Brushes.White;
        }
        else
        {
            // Setting a local value here replaces any accent resource reference left from the
            // pinned state.
            _pinButton.Background = Brushes.Transparent;
            _pinButton.SetResourceReference(Control.ForegroundProperty, "Text.Secondary");
        }
    }

    // ---------- animations ----------
    private void SetAnimCache(bool on)
    {
        // Turning the cache off removes it outright, whatever state it was in.
        if (!on) { _animHost.CacheMode = null; return; }
        // An already-cached host keeps its cache.
        if (_animHost.CacheMode != null) { return; }
        // The bitmap is rendered at the monitor's DPI scale so it matches physical pixels;
        // ClearType is off because the cached layer is scaled.
        _animHost.CacheMode = new BitmapCache
        {
            RenderAtScale = VisualTreeHelper.GetDpi(this).DpiScaleX,
            EnableClearType = false
        };
    }

    /// <summary>
    /// Open: ease-out quint (fast then gentle) so it feels responsive; the
    /// cache is dropped as soon as it finishes.
    /// </summary>
    public void PlayOpen()
    {
        var ease = new System.Windows.Media.Animation.QuinticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        const int ms = WidgetKit.OpenAnimMs;
        _closing = false;
        SetAnimCache(true);
        // Base values are set to the start state, and the animations then hold the end values.
        // These base values return if the animations are ever removed.
        _scale.ScaleX = .85; _scale.ScaleY = .85;
        _animHost.Opacity = 0;
        _translate.Y = 18; // slides up into place
        var anim = Anim(.85, 1, TimeSpan.FromMilliseconds(ms), ease);
        // The cache is kept if a close has started since, because the close still needs it.
        anim.Completed += (_, _) => { if (!_closing) { SetAnimCache(false); } };
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, Anim(.85, 1, TimeSpan.FromMilliseconds(ms), ease));
        _translate.BeginAnimation(TranslateTransform.YProperty, Anim(18, 0, TimeSpan.FromMilliseconds(ms), ease));
        // Opacity reaches full at 150 ms, before the 240-ms scale and slide finish.
        _animHost.BeginAnimation(OpacityProperty,
            Anim(0, 1, TimeSpan.FromMilliseconds(150), ease));
    }

    /// <summary>
    /// Close: brief shrink+fade with a small slide down (ease-in cubic). Once
    /// the animation finishes, the transforms are reset and
    /// <paramref name="onDone"/> is called, then the cache is dropped.
    /// </summary>
    public void PlayClose(Action onDone)
    {
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn };
        const int ms = WidgetKit.CloseAnimMs;
        _closing = true;
        SetAnimCache(true);
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, Anim(1, .85, TimeSpan.FromMilliseconds(ms), ease));
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, Anim(1, .85, TimeSpan.FromMilliseconds(ms), ease));
        _translate.BeginAnimation(TranslateTransform.YProperty, Anim(0, 18, TimeSpan.FromMilliseconds(ms), ease));
        // Only the opacity animation has a completion handler, so Finish runs once, when the fade
        // ends.
        var anim = Anim(1, 0, TimeSpan.FromMilliseconds(ms), ease);

        void Finish()
        {
            // A PlayOpen started meanwhile has cleared the flag; the close is then cancelled.
            if (!_closing) return;
            // Removing the animations would expose the base values PlayOpen left (0.85 scale, 18
            // slide, 0 opacity), so the explicit reset follows.
            _scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            _scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            _translate.BeginAnimation(TranslateTransform.YProperty, null);
            _animHost.BeginAnimation(OpacityProperty, null);
            _scale.ScaleX = 1; _scale.ScaleY = 1; _translate.Y = 0; _animHost.Opacity = 1;
            // onDone runs while the cache is still on and _closing is still true.
            onDone();
            SetAnimCache(false);
            _closing = false;
        }
        anim.Completed += (_, _) => Finish();
        _animHost.BeginAnimation(OpacityProperty, anim);
    }

    /// <summary>
    /// Builds a From/To animation with the given easing; each property gets its own instance.
    /// </summary>
    private static System.Windows.Media.Animation.DoubleAnimation Anim(double from, double to, TimeSpan dur, System.Windows.Media.Animation.IEasingFunction ease)
        => new(from, to, dur) { EasingFunction = ease };
}
