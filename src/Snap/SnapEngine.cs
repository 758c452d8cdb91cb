/*
 * Lets the user snap other programs' top-level windows into regions computed from the active split
 * layout of each monitor. A system hook reports when a move or resize starts and ends, and a 25 ms
 * timer polls the dragged window to tell a move from a resize. While a move is under way and the
 * trigger is active, an overlay shows the regions of the monitor under the cursor and highlights
 * the one being hovered; releasing over a region places the window there. Ctrl+Alt+arrow hotkeys,
 * received on a message-only window, move the foreground window to the nearest region in that
 * direction. Apply installs or removes the hook and hotkeys, and Dispose releases them.
 */
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using SimpleStart.Models;
using SimpleStart.Services;
using static SimpleStart.Services.Native;

namespace SimpleStart.Snap;

public sealed class SnapEngine : IDisposable
{
    // Diagnóstico opt-in: setear SIMPLESTART_SNAPDEBUG=1 antes de lanzar y las
    // decisiones del snap se escriben a snap-debug.log en Profiles.RootDir.
    private static readonly bool DebugLog = Environment.GetEnvironmentVariable("SIMPLESTART_SNAPDEBUG") == "1";

    /// <summary>
    /// Exceptions are swallowed, so a logging failure can never interrupt a drag; each line is
    /// prefixed with the local time to the millisecond.
    /// </summary>
    private static void Log(string msg)
    {
        if (!DebugLog) return;
        try
        {
            var dir = Profiles.RootDir;
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "snap-debug.log"),
                $"{DateTime.Now:HH:mm:ss.fff} {msg}\n");
        }
        catch { }
    }

    /// <summary>
    /// Unknown lasts from the start event until the polled rect differs from the start rect; Resize
    /// is final for that drag.
    /// </summary>
    private enum DragKind { None, Unknown, Move, Resize }

    /// <summary>
    /// Kept in a field so the delegate passed to the native hook stays reachable and is not garbage
    /// collected while the hook is installed.
    /// </summary>
    private readonly SnapNative.WinEventDelegate _winEventProc;
    private IntPtr _hook;
    private bool _hookInstalled;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(25) };
    /// <summary>
    /// Destroys the overlay after 20 s without a snap drag; until then it is only hidden and
    /// reused.
    /// </summary>
    private readonly DispatcherTimer _releaseTimer = new() { Interval = TimeSpan.FromSeconds(20) };
    private SnapOverlayWindow? _overlay;

    private SnapTrigger _trigger = SnapTrigger.Shift;

    private DragKind _kind = DragKind.None;
    private IntPtr _dragHwnd = IntPtr.Zero;
    private RECT _startRect;
    /// <summary>
    /// Cached monitor handle, so regions are recomputed only when the cursor crosses to another
    /// monitor or after the overlay is hidden.
    /// </summary>
    private IntPtr _curMon = IntPtr.Zero;
    private RECT _work;
    private List<RegionRect> _regions = new();
    private int _hover = -1;

    public SnapEngine()
    {
        _winEventProc = OnWinEvent;
        _timer.Tick += (_, _) => OnTick();
        _releaseTimer.Tick += (_, _) =>
        {
            // During a drag the timer keeps running, so the check repeats 20 s later.
            if (_kind != DragKind.None) return;
            _releaseTimer.Stop();
            _overlay?.Close();
            _overlay = null;
        };
    }

    /// <summary>
    /// Only acts when the wanted state differs from the current one, so repeated calls are
    /// harmless. If SetWinEventHook returns zero, _hookInstalled stays false and the next Apply
    /// tries again.
    /// </summary>
    public void Apply(AppSettings s)
    {
        _trigger = s.SnapTrigger;
        var use = s.SnapEnabled;
        if (use && !_hookInstalled)
        {
            _hook = SnapNative.SetWinEventHook(
                SnapNative.EVENT_SYSTEM_MOVESIZESTART,
                SnapNative.EVENT_SYSTEM_MOVESIZEEND,
                IntPtr.Zero, _winEventProc, 0, 0,
                SnapNative.WINEVENT_OUTOFCONTEXT);
            _hookInstalled = _hook != IntPtr.Zero;
        }
        else if (!use && _hookInstalled)
        {
            SnapNative.UnhookWinEvent(_hook);
            _hook = IntPtr.Zero;
            _hookInstalled = false;
            // Stops the poll timer and hides the overlay of any drag in progress, since its end
            // event will no longer arrive.
            AbortDrag();
        }

        // Hotkeys also depend on SnapEnabled, so turning snapping off removes them too.
        var wantHk = s.SnapEnabled && s.SnapHotkeys;
        if (wantHk && !_hotkeysRegistered) RegisterHotkeys();
        else if (!wantHk && _hotkeysRegistered) UnregisterHotkeys();

        Log($"Apply: enabled={s.SnapEnabled} trigger={s.SnapTrigger} hotkeys={s.SnapHotkeys} " +
            $"hook={_hookInstalled} hk={_hotkeysRegistered}");
    }

    // ---------- hotkeys globales (Ctrl+Alt+flechas) ----------

    private const int HkLeft = 0xA110, HkUp = 0xA111, HkRight = 0xA112, HkDown = 0xA113;
    private HwndSource? _msgWnd;
    private bool _hotkeysRegistered;

    private void RegisterHotkeys()
    {
        // Ventana de mensajes creada al vuelo (invisible, HWND_MESSAGE).
        if (_msgWnd == null)
        {
            var p = new HwndSourceParameters("SimpleStart.SnapHotkeys")
            {
                Width = 0, Height = 0, ParentWindow = new IntPtr(-3) // HWND_MESSAGE
            };
            _msgWnd = new HwndSource(p);
            _msgWnd.AddHook(WndProc);
        }
        // MOD_NOREPEAT keeps a held chord from firing repeatedly.
        var mods = SnapNative.MOD_CONTROL | SnapNative.MOD_ALT | SnapNative.MOD_NOREPEAT;
        var hwnd = _msgWnd.Handle;
        var l = SnapNative.RegisterHotKey(hwnd, HkLeft, mods, SnapNative.VK_LEFT);
        var u = SnapNative.RegisterHotKey(hwnd, HkUp, mods, SnapNative.VK_UP);
        var r = SnapNative.RegisterHotKey(hwnd, HkRight, mods, SnapNative.VK_RIGHT);
        var d = SnapNative.RegisterHotKey(hwnd, HkDown, mods, SnapNative.VK_DOWN);
        Log($"RegisterHotkeys hwnd={hwnd}: left={l} up={u} right={r} down={d}");
        // Set regardless of the four results, which are only logged.
        _hotkeysRegistered = true;
    }

    private void UnregisterHotkeys()
    {
        if (_msgWnd != null)
        {
            var hwnd = _msgWnd.Handle;
            SnapNative.UnregisterHotKey(hwnd, HkLeft);
            SnapNative.UnregisterHotKey(hwnd, HkUp);
            SnapNative.UnregisterHotKey(hwnd, HkRight);
            SnapNative.UnregisterHotKey(hwnd, HkDown);
        }
        _hotkeysRegistered = false;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == SnapNative.WM_HOTKEY)
        {
            switch (wParam.ToInt32())
            {
                case HkLeft: OnHotkey(Direction.Left); handled = true; break;
                case HkUp: OnHotkey(Direction.Up); handled = true; break;
                case HkRight: OnHotkey(Direction.Right); handled = true; break;
                case HkDown: OnHotkey(Direction.Down); handled = true; break;
            }
        }
        return IntPtr.Zero;
    }

    private enum Direction { Left, Up, Right, Down }

    /// <summary>
    /// Picks the region whose centre lies in the requested direction, preferring alignment. Example
    /// moving Right from centre (500,500): a region at (1500,500) scores 1000 and one at (1100,900)
    /// scores 600 + 3·400 = 1800, so the first wins. The ±1 thresholds ignore centres that differ
    /// only by rounding.
    /// </summary>
    private void OnHotkey(Direction dir)
    {
        // Ancestro raíz de la ventana en foreground (lo que devuelve el
        // foreground puede ser la popup/child en apps no-DWM como WPF).
        var fg = SnapNative.GetAncestor(SnapNative.GetForegroundWindow(), SnapNative.GA_ROOT);
        if (fg == IntPtr.Zero || !IsSnappable(fg) || SnapNative.IsIconic(fg))
        {
            Log($"Hotkey {dir}: foreground {fg} no snappeable → no-op");
            return;
        }

        var mon = SnapNative.FromWindow(fg);
        if (mon == null) return;
        var regions = RegionsFor(mon);
        Log($"Hotkey {dir}: hwnd={fg} monitor={mon.Key} regiones={regions.Count}");
        if (regions.Count == 0) return;

        var frame = SnapNative.GetExtendedFrame(fg);

        // región actual = mayor intersección visual
        int cur = -1; long best = 0;
        for (int i = 0; i < regions.Count; i++)
        {
            var area = IntersectionArea(regions[i], frame);
            if (area > best) { best = area; cur = i; }
        }
        if (cur < 0) return;
        var cr = regions[cur];

        int dest = -1; double bestScore = double.MaxValue;
        for (int i = 0; i < regions.Count; i++)
        {
            if (i == cur) continue;
            var p = regions[i];
            int dx = p.CenterX - cr.CenterX, dy = p.CenterY - cr.CenterY;
            bool ok = dir switch
            {
                Direction.Left => dx < -1,
                Direction.Right => dx > 1,
                Direction.Up => dy < -1,
                _ => dy > 1
            };
            if (!ok) continue;
            bool horiz = dir is Direction.Left or Direction.Right;
            double score = horiz ? Math.Abs(dx) + 3 * Math.Abs(dy) : Math.Abs(dy) + 3 * Math.Abs(dx);
            if (score < bestScore) { bestScore = score; dest = i; }
        }
        Log($"Hotkey {dir}: región actual={cur} destino={dest}");
        if (dest >= 0) SnapTo(fg, regions[dest]);
    }

    /// <summary>
    /// Computed in long so large rects can't overflow int. Example: region (0,0,1000,800) and
    /// window Left=500, Right=1500, Top=0, Bottom=400 give 500·400 = 200000.
    /// </summary>
    private static long IntersectionArea(RegionRect r, RECT w)
    {
        long ix = Math.Min(r.X + r.W, (long)w.Right) - Math.Max(r.X, (long)w.Left);
        long iy = Math.Min(r.Y + r.H, (long)w.Bottom) - Math.Max(r.Y, (long)w.Top);
        if (ix <= 0 || iy <= 0) return 0;
        return ix * iy;
    }

    private void OnWinEvent(IntPtr hookHandle, uint eventType, IntPtr hwnd,
        int idObject, int idChild, uint thread, uint time)
    {
        // Keeps only events about the window object itself, not about its child elements.
        if (hwnd == IntPtr.Zero || idObject != SnapNative.OBJID_WINDOW || idChild != 0) return;
        if (eventType == SnapNative.EVENT_SYSTEM_MOVESIZESTART) OnMoveSizeStart(hwnd);
        else if (eventType == SnapNative.EVENT_SYSTEM_MOVESIZEEND && hwnd == _dragHwnd) OnMoveSizeEnd(hwnd);
    }

    private void OnMoveSizeStart(IntPtr hwnd)
    {
        if (!IsSnappable(hwnd)) return;
        // Baseline for both the resize check and the move check in OnTick.
        if (!Native.GetWindowRect(hwnd, out _startRect)) return;
        _dragHwnd = hwnd;
        _kind = DragKind.Unknown;
        _curMon = IntPtr.Zero;
        _hover = -1;
        _timer.Start();
    }

    private void OnTick()
    {
        // The timer stops itself once there is nothing left to track.
        if (_kind == DragKind.None || _kind == DragKind.Resize) { _timer.Stop(); return; }
        if (!SnapNative.IsWindowVisible(_dragHwnd) || !Native.GetWindowRect(_dragHwnd, out var cur))
        { AbortDrag(); return; }

        var sw = _startRect.Right - _startRect.Left;
        var sh = _startRect.Bottom - _startRect.Top;
        // Any size change marks the drag as a resize and ends tracking, so a resize never shows
        // the overlay.
        if (cur.Right - cur.Left != sw || cur.Bottom - cur.Top != sh)
        { _kind = DragKind.Resize; HideOverlay(); _timer.Stop(); return; }

        if (_kind == DragKind.Unknown &&
            (cur.Left != _startRect.Left || cur.Top != _startRect.Top))
            _kind = DragKind.Move;

        // Releasing the trigger mid-drag hides the overlay; pressing it again shows it on the next
        // tick.
        if (_kind != DragKind.Move || !TriggerActive())
        { HideOverlay(); return; }

        // The monitor is chosen from the cursor, not from the window position.
        if (!SnapNative.GetCursorPos(out var pt)) return;
        var mon = SnapNative.FromPoint(pt.X, pt.Y);
        if (mon == null) { HideOverlay(); return; }
        if (mon.HMon != _curMon)
        {
            _curMon = mon.HMon;
            _work = mon.Work;
            _regions = RegionsFor(mon);
            _hover = -1;
        }

        int hover = -1;
        for (int i = 0; i < _regions.Count; i++)
            if (_regions[i].Contains(pt.X, pt.Y)) { hover = i; break; }
        _hover = hover;

        // Created lazily and reused; stopping the release timer keeps it from being destroyed
        // while visible.
        var ov = _overlay ??= new SnapOverlayWindow();
        _releaseTimer.Stop();
        ov.ShowFor(_work);
        ov.SetRegions(_regions, _hover);
    }

    private void OnMoveSizeEnd(IntPtr hwnd)
    {
        _timer.Stop();
        // Read before the reset, because HideOverlay and the return paths below rely on the
        // cleared state.
        var wasMove = _kind == DragKind.Move;
        _kind = DragKind.None;
        _dragHwnd = IntPtr.Zero;
        HideOverlay();

        // The trigger is checked at release, so letting go of Shift before the mouse cancels the
        // snap.
        if (!wasMove || !TriggerActive()) return;
        if (!SnapNative.GetCursorPos(out var pt)) return;
        var mon = SnapNative.FromPoint(pt.X, pt.Y);
        if (mon == null) return;
        foreach (var r in RegionsFor(mon))
            if (r.Contains(pt.X, pt.Y)) { SnapTo(hwnd, r); break; }
    }

    /// <summary>
    /// Fetches or creates the monitor's active layout, sized to its work area, and returns the leaf
    /// rects in screen coordinates.
    /// </summary>
    private static List<RegionRect> RegionsFor(SnapNative.MonitorInfo mon)
    {
        var layout = SnapStore.Instance.GetOrCreateActive(mon.Key,
            mon.Work.Right - mon.Work.Left, mon.Work.Bottom - mon.Work.Top);
        return SnapLayout.ComputeRegions(layout.Root, mon.Work);
    }

    private bool TriggerActive() => _trigger == SnapTrigger.Always || ShiftDown();

    /// <summary>
    /// The high bit of GetAsyncKeyState means the key is down right now.
    /// </summary>
    private static bool ShiftDown() => (SnapNative.GetAsyncKeyState(SnapNative.VK_SHIFT) & 0x8000) != 0;

    /// <summary>
    /// Accepts only visible, resizable root windows that are not tool windows, not cloaked and not
    /// owned by this process, which also excludes the overlay.
    /// </summary>
    private static bool IsSnappable(IntPtr hwnd)
    {
        if (SnapNative.GetAncestor(hwnd, SnapNative.GA_ROOT) != hwnd) return false;
        if (!SnapNative.IsWindowVisible(hwnd)) return false;
        int style = SnapNative.GetWindowLong(hwnd, SnapNative.GWL_STYLE);
        if ((style & SnapNative.WS_THICKFRAME) == 0) return false;
        int ex = SnapNative.GetWindowLong(hwnd, SnapNative.GWL_EXSTYLE);
        if ((ex & SnapNative.WS_EX_TOOLWINDOW) != 0) return false;
        if (SnapNative.IsCloaked(hwnd)) return false;
        SnapNative.GetWindowThreadProcessId(hwnd, out var pid);
        if ((int)pid == Environment.ProcessId) return false;
        return true;
    }

    /// <summary>Coloca la ventana en la región (restaura si estaba maximizada y
    /// corrige el resultado midiendo el frame extendido DWM, que excluye las
    /// sombras invisibles de Win10/11).</summary>
    internal static void SnapTo(IntPtr hwnd, RegionRect r)
    {
        // Restores first so the bounds apply to a normal window rather than a maximized one.
        if (SnapNative.IsZoomed(hwnd))
            SnapNative.ShowWindow(hwnd, SnapNative.SW_RESTORE);
        ApplyBounds(hwnd, r);
        var frame = SnapNative.GetExtendedFrame(hwnd);
        // A second pass runs when the visible frame is more than 2 px off, since the margins
        // measured in the first pass can change once the window has been moved or restored.
        if (Math.Abs(frame.Left - r.X) > 2 || Math.Abs(frame.Top - r.Y) > 2 ||
            Math.Abs(frame.Right - (r.X + r.W)) > 2 || Math.Abs(frame.Bottom - (r.Y + r.H)) > 2)
            ApplyBounds(hwnd, r);
    }

    /// <summary>
    /// Enlarges the region by the gap between the window rect and its visible frame. Example: rect
    /// Left=100, Right=1100 and frame Left=107, Right=1093 give L=R=7, so region X=0, W=960 becomes
    /// x=-7, width 974.
    /// </summary>
    private static void ApplyBounds(IntPtr hwnd, RegionRect r)
    {
        if (!Native.GetWindowRect(hwnd, out var frame)) return;
        var ext = SnapNative.GetExtendedFrame(hwnd);
        var L = ext.Left - frame.Left;
        var T = ext.Top - frame.Top;
        var R = frame.Right - ext.Right;
        var B = frame.Bottom - ext.Bottom;
        SnapNative.SetWindowPos(hwnd, IntPtr.Zero, r.X - L, r.Y - T, r.W + L + R, r.H + T + B,
            SnapNative.SWP_NOZORDER | SnapNative.SWP_NOACTIVATE | SnapNative.SWP_NOOWNERZORDER);
    }

    private void HideOverlay()
    {
        _hover = -1;
        // Clearing the monitor forces the regions to be rebuilt when the overlay is shown again.
        _curMon = IntPtr.Zero;
        if (_overlay == null) return;
        _overlay.HideOverlay();
        // Starts the countdown only if it isn't already running, so repeated hides don't restart
        // it.
        if (!_releaseTimer.IsEnabled) _releaseTimer.Start();
    }

    private void AbortDrag()
    {
        _timer.Stop();
        _kind = DragKind.None;
        _dragHwnd = IntPtr.Zero;
        HideOverlay();
    }

    public void Dispose()
    {
        if (_hookInstalled)
        {
            SnapNative.UnhookWinEvent(_hook);
            _hook = IntPtr.Zero;
            _hookInstalled = false;
        }
        // Runs before the message window is disposed because it needs that window's handle.
        UnregisterHotkeys();
        _msgWnd?.Dispose();
        _msgWnd = null;
        AbortDrag();
        _releaseTimer.Stop();
        _overlay?.Close();      // destruye la ventana
        _overlay = null;
    }
}
