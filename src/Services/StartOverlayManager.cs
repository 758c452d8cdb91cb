using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using SimpleStart.Snap;

namespace SimpleStart.Services;

/// <summary>
/// Lays one invisible window over the Start button of every taskbar, so a click there reaches
/// this app instead of the Windows Start menu. The windows follow the buttons on a timer
/// (centred taskbars move the button as apps open and close); the UI Automation reads of each
/// tick run off the UI thread.
/// </summary>
public sealed class StartOverlayManager : IDisposable
{
    static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);
    static readonly TimeSpan HoverDelay = TimeSpan.FromMilliseconds(150);

    public event Action? Clicked;
    public event Action? ExitRequested;
    public event Action? NativeStartRequested;
    /// <summary>The pointer rests on a Start button: a click is likely to follow.</summary>
    public event Action? HoverIntent;

    readonly DispatcherTimer _tick;
    readonly DispatcherTimer _hover;
    readonly Dictionary<nint, Window> _windows = new(); // by taskbar HWND
    ContextMenu? _menu;
    bool _enabled, _polling, _disposed;
    int _generation;      // bumped by Reset, SetEnabled(false) and Dispose: a poll begun earlier is dropped
    long _suspendedUntil; // Environment.TickCount64

    public StartOverlayManager()
    {
        _tick = new DispatcherTimer { Interval = TickInterval };
        _tick.Tick += (_, _) => Poll();
        _hover = new DispatcherTimer { Interval = HoverDelay };
        _hover.Tick += (_, _) => { _hover.Stop(); HoverIntent?.Invoke(); };
    }

    /// <summary>Shows the overlays and starts following the buttons, or hides them all.</summary>
    public void SetEnabled(bool enabled)
    {
        if (_disposed || enabled == _enabled) return;
        _enabled = enabled;
        if (enabled)
        {
            _tick.Start();
            Poll();
            return;
        }
        _tick.Stop();
        _hover.Stop();
        _generation++;
        if (_menu != null) _menu.IsOpen = false;
        foreach (var w in _windows.Values) w.Hide();
    }

    /// <summary>After a display change: drops every overlay and cached button and finds them again.</summary>
    public void Reset()
    {
        if (_disposed) return;
        _generation++;
        CloseAll();
        TaskbarLocator.PruneCache(Array.Empty<nint>());
        Poll();
    }

    /// <summary>Skips the ticks for a while (the panel is appearing).</summary>
    public void SuspendTicks(TimeSpan time) =>
        _suspendedUntil = Math.Max(_suspendedUntil, Environment.TickCount64 + (long)time.TotalMilliseconds);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _enabled = false;
        _generation++;
        _tick.Stop();
        _hover.Stop();
        if (_menu != null) _menu.IsOpen = false;
        CloseAll();
    }

    async void Poll()
    {
        // While the menu is open the overlays stay as they are, so none is raised above it.
        if (_polling || !_enabled || _menu?.IsOpen == true || Environment.TickCount64 < _suspendedUntil) return;
        _polling = true;
        int gen = _generation;
        List<(nint Hwnd, TaskbarLocator.TaskbarLayout Layout)>? found = null;
        try
        {
            found = await Task.Run(() =>
            {
                var taskbars = TaskbarLocator.EnumerateTaskbars();
                TaskbarLocator.PruneCache(taskbars);
                return taskbars.Select(h => (h, TaskbarLocator.GetFor(h))).ToList();
            });
        }
        catch { /* next tick */ }
        finally { _polling = false; }

        if (gen != _generation)
        {
            // A Reset came meanwhile: look again at once instead of on the next tick.
            Poll();
            return;
        }
        if (found != null) Apply(found);
    }

    void Apply(List<(nint Hwnd, TaskbarLocator.TaskbarLayout Layout)> found)
    {
        // Taskbars that are gone (a monitor unplugged, Explorer restarted) lose their overlay.
        foreach (var gone in _windows.Keys.Where(k => !found.Any(f => f.Hwnd == k)).ToList())
        {
            _windows[gone].Close();
            _windows.Remove(gone);
        }

        foreach (var (hwnd, layout) in found)
        {
            _windows.TryGetValue(hwnd, out var w);
            if (!layout.Found)
            {
                w?.Hide(); // the button cannot be read now; the window waits for a later tick
                continue;
            }
            if (w == null) _windows[hwnd] = w = CreateOverlay();
            if (!w.IsVisible) w.Show();

            // UI Automation gives the button in device pixels, as SetBounds takes them.
            var b = layout.StartButton;
            int x = (int)Math.Round(b.X), y = (int)Math.Round(b.Y);
            int cx = (int)Math.Round(b.Width), cy = (int)Math.Round(b.Height);
            var h = new WindowInteropHelper(w).Handle;
            // Also puts back the size WPF applies when the window lands on a monitor of another DPI.
            if (!Native.GetWindowRect(h, out var r) || r.Left != x || r.Top != y || r.Right - r.Left != cx || r.Bottom - r.Top != cy)
                Native.SetBounds(h, x, y, cx, cy);
            // A click on the taskbar raises it above the overlay.
            Native.KeepTopmost(h);
        }
    }

    Window CreateOverlay()
    {
        var w = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            // Nearly clear rather than clear: a fully transparent pixel lets the click through.
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
            ResizeMode = ResizeMode.NoResize,
            ShowActivated = false,
            ShowInTaskbar = false,
            Topmost = true,
            // Off screen and tiny until the first SetBounds places it.
            Left = -32000, Top = -32000, Width = 1, Height = 1,
        };
        w.SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(w).Handle;
            SnapNative.SetWindowLong(h, SnapNative.GWL_EXSTYLE,
                SnapNative.GetWindowLong(h, SnapNative.GWL_EXSTYLE) | SnapNative.WS_EX_NOACTIVATE | SnapNative.WS_EX_TOOLWINDOW);
        };
        w.MouseEnter += (_, _) => _hover.Start();
        w.MouseLeave += (_, _) => _hover.Stop();
        w.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            _hover.Stop();
            Clicked?.Invoke();
        };
        w.MouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            _hover.Stop();
            if (SettingsService.Instance.Current.RightClickNativeStart) NativeStartRequested?.Invoke();
            else ShowMenu(w);
        };
        return w;
    }

    void ShowMenu(Window over)
    {
        if (_menu == null)
        {
            var exit = new MenuItem();
            exit.SetBinding(HeaderedItemsControl.HeaderProperty, new Binding("[Tray.Quit]") { Source = Loc.Instance });
            exit.Click += (_, _) => ExitRequested?.Invoke();
            _menu = new ContextMenu { Placement = PlacementMode.MousePoint };
            _menu.Items.Add(exit);
        }
        _menu.PlacementTarget = over;
        _menu.IsOpen = true;
    }

    void CloseAll()
    {
        foreach (var w in _windows.Values) w.Close();
        _windows.Clear();
    }
}
