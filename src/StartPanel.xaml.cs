using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using SimpleStart.Models;
using SimpleStart.Services;
using SimpleStart.Snap;
using SimpleStart.ViewModels;

namespace SimpleStart;

/// <summary>
/// The start panel: search, the tile grid with its folders and shortcuts, quick links, profiles
/// and power. It is never closed while the app runs: it hides, and App shows it again at the
/// Start button of the monitor under the cursor.
/// </summary>
public partial class StartPanel : Window
{
    private const string TileFormat = "SimpleStart.Tile";
    private const double OffScreen = -32000;

    private readonly StartPanelViewModel _vm = new();
    private Point _downAt;
    private TileItem? _downTile;
    private FolderEntry? _dragFolder;      // the folder an app is being dragged out of
    private Action<string>? _askDone;

    /// <summary>Shown unseen for one frame so the first real show is fast; counts as hidden.</summary>
    public bool IsPrewarming { get; private set; }

    /// <summary>False when the installed-app scan came up empty (App rebuilds the panel later).</summary>
    public bool CatalogReady => _vm.CatalogReady;

    /// <summary>Set by App before Close; otherwise closing only hides the panel.</summary>
    public bool AllowClose { get; set; }

    /// <summary>Environment.TickCount64 when the panel last hid.</summary>
    public long LastHiddenTick { get; private set; }

    public StartPanel()
    {
        InitializeComponent();
        DataContext = _vm;
        _vm.RequestHide += RequestClose;
        // Focus settles after the event: by then a widget or its dialog may hold it.
        Deactivated += (_, _) => Dispatcher.BeginInvoke(HideIfFocusLeft, DispatcherPriority.Background);
        App.Widgets.WidgetDeactivated += OnWidgetDeactivated;
        Closed += (_, _) => App.Widgets.WidgetDeactivated -= OnWidgetDeactivated;
    }

    /// <summary>
    /// Creates the window and renders it once, unseen, then hides it again. Definitive (the
    /// pointer rests on a Start button) renders it at that button, so the monitor's DPI and the
    /// size are settled before the click. A no-op on a shown panel.
    /// </summary>
    public void Prewarm(bool definitive = false)
    {
        if (IsVisible) return;
        IsPrewarming = true;
        ShowActivated = false;
        Opacity = 0;
        Left = Top = OffScreen;
        Show();
        if (definitive) Place();
        UpdateLayout();
        Dispatcher.BeginInvoke(() =>
        {
            // A show in between took the panel over.
            if (!IsPrewarming) return;
            IsPrewarming = false;
            Hide();
        }, DispatcherPriority.ContextIdle);
    }

    /// <summary>Shows the panel at the Start button of the monitor under the cursor, with the widgets.</summary>
    public void ShowNear()
    {
        IsPrewarming = false;
        _vm.RefreshUpdateStatus();
        _vm.RetryMissingIcons();
        App.Widgets.PrepareShow();
        ShowActivated = true;
        Opacity = 0;                 // placed unseen, then revealed
        Show();
        Place();
        Opacity = SettingsService.Instance.Current.PanelOpacity;
        App.Widgets.ShowAll();
        Activate();
        if (_vm.ShowSearch) SearchBox.Focus();
    }

    /// <summary>Hides the panel (it is never closed here); App waits on IsVisibleChanged.</summary>
    public void RequestClose()
    {
        if (!IsVisible || IsPrewarming) return;
        FolderPopup.IsOpen = ProfilePopup.IsOpen = PowerPopup.IsOpen = false;
        CloseAsk();
        _vm.SearchText = "";
        LastHiddenTick = Environment.TickCount64;
        Hide();
        App.Widgets.HideAll();
        ((App)Application.Current).ScheduleIdleTrim();
    }

    public bool IsOnMonitorUnderCursor
    {
        get
        {
            SnapNative.GetCursorPos(out var p);
            var here = SnapNative.FromWindow(new WindowInteropHelper(this).Handle);
            return here != null && here.Key == SnapNative.FromPoint(p.X, p.Y)?.Key;
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Only App tears the panel down; anything else (Alt+F4) hides it.
        if (!AllowClose) { e.Cancel = true; RequestClose(); }
        base.OnClosing(e);
    }

    /// <summary>
    /// Moves the shown panel next to the Start button of the monitor under the cursor. Bounds are
    /// device pixels; the panel's size is DIPs at that monitor's DPI.
    /// </summary>
    private void Place()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        SnapNative.GetCursorPos(out var cur);
        var mon = SnapNative.FromPoint(cur.X, cur.Y);
        if (mon == null) return;
        var work = mon.Work;
        // First onto that monitor, so a DPI change resizes the panel before it is measured.
        Native.GetWindowRect(hwnd, out var r);
        Native.SetBounds(hwnd, work.Left, work.Top, r.Right - r.Left, r.Bottom - r.Top);
        UpdateLayout();
        var dpi = VisualTreeHelper.GetDpi(this);
        int w = (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX), h = (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY);
        int gap = (int)(12 * dpi.DpiScaleX);

        var bar = TaskbarLocator.EnumerateTaskbars()
            .Where(t => SnapNative.FromWindow(t)?.Key == mon.Key)
            .Select(TaskbarLocator.GetFor)
            .FirstOrDefault(l => l.Found);
        double x, y;
        if (bar.Found)
        {
            var tb = bar.Taskbar;
            var sb = bar.StartButton;
            var full = mon.Full;
            if (tb.Width >= tb.Height)
            {
                // Bottom or top taskbar: centred on the button, above or below the bar.
                x = sb.Left + sb.Width / 2 - w / 2.0;
                y = tb.Top > (full.Top + full.Bottom) / 2 ? work.Bottom - h - gap : work.Top + gap;
            }
            else
            {
                // Left or right taskbar: level with the button, beside the bar.
                y = sb.Top;
                x = tb.Left > (full.Left + full.Right) / 2 ? work.Right - w - gap : work.Left + gap;
            }
        }
        else
        {
            x = (work.Left + work.Right - w) / 2.0;
            y = work.Bottom - h - gap;
        }
        x = Math.Max(work.Left + gap, Math.Min(x, work.Right - w - gap));
        y = Math.Max(work.Top + gap, Math.Min(y, work.Bottom - h - gap));
        Native.SetBounds(hwnd, (int)x, (int)y, w, h);
    }

    // ------------------------------------------------------------ hiding

    private void OnWidgetDeactivated() => Dispatcher.BeginInvoke(HideIfFocusLeft, DispatcherPriority.Background);

    /// <summary>Hides once neither the panel nor a widget holds focus, unless a launcher dialog is open.</summary>
    private void HideIfFocusLeft()
    {
        if (!IsVisible || IsPrewarming || IsActive || App.Widgets.ModalOpen) return;
        var active = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        if (App.Widgets.IsWidgetWindow(active) || App.Widgets.IsWidgetHwnd(SnapNative.GetForegroundWindow())) return;
        RequestClose();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        RequestClose();
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // While searching (no reordering) Enter launches the first result.
        if (e.Key == Key.Enter && !_vm.CanReorder && _vm.VisibleTiles.FirstOrDefault() is AppEntry first)
            _vm.LaunchCommand.Execute(first);
    }

    // ------------------------------------------------------------ tiles

    private static TileItem? TileOf(object sender) => (sender as FrameworkElement)?.DataContext as TileItem;

    private void TogglePin_Click(object sender, RoutedEventArgs e)
    {
        if (TileOf(sender) is not AppEntry a) return;
        _vm.TogglePin(a);
        // Unpinning the last but one app of the open folder dissolved it.
        if (FolderPopup.DataContext is FolderEntry f && !_vm.Pinned.Contains(f)) FolderPopup.IsOpen = false;
    }

    private void Folder_Click(object sender, RoutedEventArgs e)
    {
        if (TileOf(sender) is not FolderEntry f) return;
        _vm.EnsureIcons(f.Items.Skip(4));   // the mosaic loaded the first four
        FolderPopup.DataContext = f;
        FolderPopup.IsOpen = true;
    }

    // Keeps a name edited in the popup.
    private void FolderPopup_Closed(object? sender, EventArgs e) => _vm.Save();

    private void Tile_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _downTile = TileOf(sender);
        _downAt = e.GetPosition(this);
    }

    private void Tile_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_downTile == null || e.LeftButton != MouseButtonState.Pressed || TileOf(sender) != _downTile) return;
        var d = e.GetPosition(this) - _downAt;
        if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var tile = _downTile;
        _downTile = null;
        if (!_vm.CanReorder) return;
        var btn = (Button)sender;
        btn.ReleaseMouseCapture();          // no click once it is a drag
        // An app dragged out of the open folder: the popup closes so the grid takes the drop.
        _dragFolder = FolderPopup.IsOpen && FolderPopup.DataContext is FolderEntry f
                      && tile is AppEntry a && f.Items.Contains(a) ? f : null;
        if (_dragFolder != null) FolderPopup.IsOpen = false;
        DragDrop.DoDragDrop(btn, new DataObject(TileFormat, tile), DragDropEffects.Move | DragDropEffects.Copy);
        _dragFolder = null;
    }

    /// <summary>The grid slot under the pointer (-1 off the grid), and whether that is the middle half of its cell.</summary>
    private int SlotAt(DragEventArgs e, out bool isCenter)
    {
        var p = e.GetPosition(Tiles);
        int col = (int)(p.X / _vm.CellW), row = (int)(p.Y / _vm.CellH);
        double fx = p.X / _vm.CellW - col, fy = p.Y / _vm.CellH - row;
        isCenter = fx is > 0.25 and < 0.75 && fy is > 0.25 and < 0.75;
        return p.X < 0 || p.Y < 0 || col >= _vm.Cols ? -1 : row * _vm.Cols + col;
    }

    private void Tiles_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(TileFormat) is TileItem tile)
        {
            int slot = SlotAt(e, out bool center);
            // "+" over the middle of an app or a folder: the drop makes or fills a folder.
            e.Effects = slot < 0 ? DragDropEffects.None
                : _dragFolder == null && center && tile is AppEntry && _vm.TileAtSlot(slot, tile) is AppEntry or FolderEntry
                    ? DragDropEffects.Copy
                    : DragDropEffects.Move;
        }
        else e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Link : DragDropEffects.None;
        e.Handled = true;
    }

    private void Tiles_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(TileFormat) is TileItem tile)
        {
            int slot = SlotAt(e, out bool center);
            if (slot < 0) return;
            if (_dragFolder != null && tile is AppEntry app) _vm.ExtractFromFolder(_dragFolder, app, slot);
            else _vm.HandleDrop(tile, slot, center);   // edges move or swap
        }
        else if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            // Folders dropped from Explorer become folder shortcuts.
            foreach (var path in paths.Where(Directory.Exists)) _vm.AddFolderShortcut(path);
        }
    }

    // ------------------------------------------------------------ folder shortcuts

    private void Shortcut_Click(object sender, RoutedEventArgs e)
    {
        if (TileOf(sender) is FolderShortcut fs) _vm.OpenShortcut(fs);
    }

    private void AddShortcut_Click(object sender, RoutedEventArgs e)
    {
        if (PickFolder(null) is { } path) _vm.AddFolderShortcut(path);
    }

    private void RenameShortcut_Click(object sender, RoutedEventArgs e)
    {
        if (TileOf(sender) is FolderShortcut fs) Ask(Loc.Instance["Start.RenamePrompt"], fs.Name, n => _vm.RenameShortcut(fs, n));
    }

    private void ChangeShortcutPath_Click(object sender, RoutedEventArgs e)
    {
        if (TileOf(sender) is FolderShortcut fs && PickFolder(fs.Path) is { } path) _vm.ChangeShortcutPath(fs, path);
    }

    private void RemoveShortcut_Click(object sender, RoutedEventArgs e)
    {
        if (TileOf(sender) is FolderShortcut fs) _vm.RemoveShortcut(fs);
    }

    /// <summary>A folder picker; the panel stays up while it has focus.</summary>
    private string? PickFolder(string? start)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog();
        if (start != null && Directory.Exists(start)) dlg.InitialDirectory = start;
        App.Widgets.ModalOpen = true;
        try { return dlg.ShowDialog(this) == true ? dlg.FolderName : null; }
        finally
        {
            App.Widgets.ModalOpen = false;
            Activate();
        }
    }

    // ------------------------------------------------------------ profiles and power

    private void Profile_Click(object sender, RoutedEventArgs e) => ProfilePopup.IsOpen = true;

    private void NewProfile_Click(object sender, RoutedEventArgs e) =>
        Ask(Loc.Instance["Start.NewProfilePrompt"], "", n =>
        {
            if (!string.IsNullOrWhiteSpace(n)) _vm.CreateProfileAndSwitch(n);
        });

    private void RenameProfile_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is ProfileVm p)
            Ask(Loc.Instance["Start.RenamePrompt"], p.Name, n => _vm.RenameProfile(p.Id, n));
    }

    private void DeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is ProfileVm p)
            Ask(string.Format(Loc.Instance["Start.DeleteProfilePrompt"], p.Name), null, _ => _vm.DeleteProfile(p.Id));
    }

    private void Power_Click(object sender, RoutedEventArgs e) => PowerPopup.IsOpen = true;

    // ------------------------------------------------------------ name box

    /// <summary>Asks for a name (or, with a null text, only for a yes) inside the panel.</summary>
    private void Ask(string prompt, string? text, Action<string> done)
    {
        ProfilePopup.IsOpen = false;
        AskPrompt.Text = prompt;
        AskText.Text = text ?? "";
        AskText.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        _askDone = done;
        AskBox.Visibility = Visibility.Visible;
        if (text == null) AskOk.Focus();
        else { AskText.Focus(); AskText.SelectAll(); }
    }

    private void AskText_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) AskOk_Click(sender, e);
    }

    private void AskOk_Click(object sender, RoutedEventArgs e)
    {
        var done = _askDone;
        CloseAsk();
        done?.Invoke(AskText.Text);
    }

    private void AskCancel_Click(object sender, RoutedEventArgs e) => CloseAsk();

    private void CloseAsk()
    {
        _askDone = null;
        AskBox.Visibility = Visibility.Collapsed;
    }
}
