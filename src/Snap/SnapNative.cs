/*
 * P/Invoke declarations and small helpers used by the snap layer for WinEvent hooks, monitor
 * lookup, DWM frame and cloak queries, window styles, window placement and global hotkeys.
 * FromPoint and FromWindow first resolve a monitor handle with nearest-monitor fallback and then
 * pass it to FromHandle. FromHandle fills a MONITORINFOEXW and packs it into a MonitorInfo record,
 * and GetMonitors runs the same step for each monitor the OS reports. The class keeps no state, so
 * the helpers can be called in any order.
 */
using System;
using System.Runtime.InteropServices;

namespace SimpleStart.Snap;

/// <summary>P/Invoke surface for snapping. Kept separate from
/// the existing <c>SimpleStart.Services.Native</c> so the snap layer reads on its own.</summary>
public static class SnapNative
{
    // ---- event hook constants ----
    public const uint EVENT_SYSTEM_MOVESIZESTART = 0x000A;
    public const uint EVENT_SYSTEM_MOVESIZEEND   = 0x000B;
    public const uint WINEVENT_OUTOFCONTEXT      = 0x0000;
    public const int OBJID_WINDOW                = 0;

    // ---- monitor constants ----
    public const uint MONITOR_DEFAULTTONEAREST = 0x00000002;

    // ---- DWM ----
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    /// <summary>
    /// Read by IsCloaked; the attribute comes back as an int, and any nonzero value counts as
    /// cloaked.
    /// </summary>
    private const int DWMWA_CLOAKED               = 14;

    // ---- window style ----
    public const int GWL_STYLE          = -16;
    public const int GWL_EXSTYLE        = -20;
    public const int WS_THICKFRAME      = 0x00040000;
    public const int WS_EX_TOOLWINDOW   = 0x00000080;
    public const int WS_EX_TRANSPARENT  = 0x00000020;
    public const int WS_EX_NOACTIVATE   = 0x08000000;
    public const int WS_EX_TOPMOST      = 0x00000008;

    // ---- misc ----
    public const uint GA_ROOT     = 2;
    public const int  SW_RESTORE  = 9;
    public const int  VK_SHIFT    = 0x10;

    // ---- SetWindowPos ----
    public const uint SWP_NOZORDER     = 0x0004;
    public const uint SWP_NOACTIVATE   = 0x0010;
    public const uint SWP_NOOWNERZORDER = 0x0200;

    // ---- global hotkeys ----
    public const uint MOD_ALT      = 0x0001;
    public const uint MOD_CONTROL  = 0x0002;
    public const uint MOD_NOREPEAT = 0x4000;
    public const int  WM_HOTKEY    = 0x0312;

    // Virtual-key codes.
    public const uint VK_LEFT  = 0x25;
    public const uint VK_UP    = 0x26;
    public const uint VK_RIGHT = 0x27;
    public const uint VK_DOWN  = 0x28;
    // ---- delegates ----
    public delegate void WinEventDelegate(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject,
        int idChild, uint dwEventThread, uint dwmsEventTime);

    /// <summary>
    /// Returning true asks the OS to keep enumerating; GetMonitors always returns true, so it
    /// visits every monitor.
    /// </summary>
    public delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdc, ref Services.Native.RECT rect, IntPtr data);

    /// <summary>
    /// CharSet.Unicode makes szDevice marshal as a fixed 32-character UTF-16 buffer, matching the W
    /// entry point below. cbSize must hold the struct size before the call, which FromHandle sets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEXW
    {
        public int cbSize;
        public Services.Native.RECT rcMonitor;
        public Services.Native.RECT rcWork;
        public uint dwFlags;
        /// <summary>
        /// The device name becomes MonitorInfo.Key, which identifies a monitor across lookups.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }

    /// <summary>
    /// Work is filled from rcWork and Full from rcMonitor, in device pixels; the constructor order
    /// is work first, then full.
    /// </summary>
    public sealed record MonitorInfo(IntPtr HMon, string Key, Services.Native.RECT Work, Services.Native.RECT Full);

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    // ---- hook ----
    [DllImport("user32.dll")]
    public static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax,
        IntPtr hmodWinEventProc, WinEventDelegate pfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

    /// <summary>
    /// Pairs with SetWinEventHook. The delegate given there must stay referenced by the caller
    /// until this runs, because the native side keeps only a function pointer.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool UnhookWinEvent(IntPtr hWinEventHook);

    [DllImport("user32.dll")]
    public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool GetMonitorInfoW(IntPtr hMonitor, ref MONITORINFOEXW info);

    [DllImport("user32.dll")]
    public static extern IntPtr MonitorFromPoint(POINT pt, uint flags);

    [DllImport("user32.dll")]
    public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT pt);

    // ---- DWM ----
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out Services.Native.RECT value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out int value, int size);

    // ---- window style / query ----
    [DllImport("user32.dll")]
    public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int value);

    [DllImport("user32.dll")]
    public static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll")]
    public static extern bool IsZoomed(IntPtr hwnd);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(IntPtr hwnd);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr hwnd, int cmd);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    /// <summary>
    /// A negative result (high bit set) means the key is down at the moment of the call.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(IntPtr hWnd, IntPtr after,
        int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// mods is a bitwise OR of the MOD_ flags above, and MOD_NOREPEAT stops held keys from firing
    /// again. Each press posts WM_HOTKEY with this id to hWnd.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    // ---- helpers ----
    public static MonitorInfo? FromHandle(IntPtr hMonitor)
    {
        // A zero handle yields null without calling into user32.
        if (hMonitor == IntPtr.Zero) return null;
        // GetMonitorInfoW reads cbSize to tell which struct layout it is filling, so it has to be
        // set first.
        var mi = new MONITORINFOEXW { cbSize = Marshal.SizeOf<MONITORINFOEXW>() };
        return GetMonitorInfoW(hMonitor, ref mi)
            ? new MonitorInfo(hMonitor, mi.szDevice, mi.rcWork, mi.rcMonitor)
            : null;
    }

    /// <summary>Look up the monitor nearest a point (usually the cursor).</summary>
    public static MonitorInfo? FromPoint(int x, int y)
        => FromHandle(MonitorFromPoint(new POINT { X = x, Y = y }, MONITOR_DEFAULTTONEAREST));

    /// <summary>Look up the monitor nearest a window — typically the window being dragged.</summary>
    public static MonitorInfo? FromWindow(IntPtr hwnd)
        => FromHandle(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST));

    /// <summary>Enumerate every physical monitor in the OS's enumeration order.</summary>
    public static List<MonitorInfo> GetMonitors()
    {
        var list = new List<MonitorInfo>();
        // The lambda only needs to live for this synchronous call. Monitors whose info lookup
        // fails are skipped, so the list can be shorter than the monitor count.
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr hm, IntPtr hdc, ref Services.Native.RECT r, IntPtr d) =>
        {
            var mi = FromHandle(hm);
            if (mi != null) list.Add(mi);
            return true;
        }, IntPtr.Zero);
        return list;
    }

    /// <summary>Visible extended-frame bounds (the real visible border, not invisible resize margins).</summary>
    public static Services.Native.RECT GetExtendedFrame(IntPtr hwnd)
    {
        // A zero HRESULT means DWM filled r. Any other result falls back to GetWindowRect, whose
        // bounds can be larger than the visible frame.
        if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out Services.Native.RECT r, Marshal.SizeOf<Services.Native.RECT>()) == 0)
            return r;
        Services.Native.GetWindowRect(hwnd, out var f);
        return f;
    }

    /// <summary>
    /// Returns false both when the query fails and when the window is not cloaked.
    /// </summary>
    public static bool IsCloaked(IntPtr hwnd)
        => DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0;

    /// <summary>Mark a window click-through, no-activation, tool — the overlay stays inert.</summary>
    public static void MakeClickThroughOverlay(IntPtr hwnd)
    {
        // Read-modify-write keeps every existing extended style and only adds bits, so it needs a
        // live handle; SnapOverlayWindow calls it from OnSourceInitialized.
        var ex = GetWindowLong(hwnd, GWL_EXSTYLE);
        // Transparent lets mouse input pass through to the window being dragged. Noactivate and
        // toolwindow keep the overlay out of focus and the taskbar, and topmost keeps it above
        // other windows.
        ex |= WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOPMOST;
        SetWindowLong(hwnd, GWL_EXSTYLE, ex);
    }
}
