using System.Windows;
using System.Windows.Automation;

namespace SimpleStart.Services;

/// <summary>
/// Locates the Start (Windows) button via UI Automation.
/// </summary>
public static class TaskbarLocator
{
    /// <summary>
    /// Every shell taskbar currently on screen: the primary (`Shell_TrayWnd`)
    /// plus one `Shell_SecondaryTrayWnd` per additional monitor.
    /// </summary>
    public static List<nint> EnumerateTaskbars()
    {
        var taskbars = new List<nint>();
        // Zero when no primary taskbar window exists, so the returned list can be empty.
        var primary = Native.FindWindow("Shell_TrayWnd", null);
        if (primary != nint.Zero) taskbars.Add(primary);

        var secondary = nint.Zero;
        // Passing the last handle found as the child-after argument continues the search past it,
        // so each secondary taskbar is added once and the loop ends when zero comes back.
        while ((secondary = Native.FindWindowEx(nint.Zero, secondary, "Shell_SecondaryTrayWnd", null)) != nint.Zero)
            taskbars.Add(secondary);

        return taskbars;
    }

    public struct TaskbarLayout
    {
        public bool Found;
        /// <summary>Start button bounds in physical screen pixels.</summary>
        public Rect StartButton;
        /// <summary>Taskbar window bounds in physical screen pixels.</summary>
        public Rect Taskbar;
        /// <summary>DPI scale of the taskbar's monitor (1.0 = 100%).</summary>
        public double Scale;
    }

    // UIA element per taskbar HWND, cached across calls.
    private static readonly Dictionary<nint, AutomationElement> _cache = new();

    /// <summary>Layout of the primary taskbar.</summary>
    public static TaskbarLayout Get() => GetFor(Native.FindWindow("Shell_TrayWnd", null));

    /// <summary>Layout of a specific taskbar (primary or secondary monitor).</summary>
    public static TaskbarLayout GetFor(nint taskbarHwnd)
    {
        // Scale starts at 1.0 so callers always get a usable factor, even for a zero handle or a
        // failed DPI query.
        var layout = new TaskbarLayout { Scale = 1.0 };
        if (taskbarHwnd == nint.Zero) return layout;

        if (Native.GetWindowRect(taskbarHwnd, out var r))
            layout.Taskbar = new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);

        var dpi = Native.GetDpiForWindow(taskbarHwnd);
        // 96 DPI is 100%; for example, 144 DPI gives a scale of 1.5.
        if (dpi > 0) layout.Scale = dpi / 96.0;

        var start = ReadStartRect(taskbarHwnd);
        // Rect.Empty has negative-infinity width, so a failed lookup never sets Found.
        if (start.Width > 0 && start.Height > 0)
        {
            layout.StartButton = start;
            layout.Found = true;
        }

        return layout;
    }

    /// <summary>Drops cached elements for taskbars that are no longer alive.</summary>
    public static void PruneCache(IReadOnlyCollection<nint> alive)
    {
        lock (_cache)
        {
            if (_cache.Count == 0) return;
            // The keys are copied with ToList first because a Dictionary cannot be changed while
            // it is being enumerated.
            foreach (var k in _cache.Keys.Where(k => !alive.Contains(k)).ToList())
                _cache.Remove(k);
        }
    }

    private static Rect ReadStartRect(nint taskbarHwnd)
    {
        AutomationElement? btn;
        // Only the lookup is locked; the slow UI Automation calls below run outside the lock.
        lock (_cache) _cache.TryGetValue(taskbarHwnd, out btn);

        if (btn != null)
        {
            try
            {
                var r = btn.Current.BoundingRectangle;
                // A zero-size rect from a cached element falls through to a fresh search instead
                // of being returned.
                if (r.Width > 0 && r.Height > 0) return r;
            }
            catch { lock (_cache) _cache.Remove(taskbarHwnd); }
        }

        try
        {
            var root = AutomationElement.FromHandle(taskbarHwnd);
            if (root == null) return Rect.Empty;

            // Primary taskbar: AutomationId "StartButton" (Name "Start");
            // ES/localized shells use Name "Inicio".
            var found = root.FindFirst(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.AutomationIdProperty, "StartButton"));
            // The name search runs only when no element has the AutomationId.
            found ??= root.FindFirst(TreeScope.Descendants, new OrCondition(
                new PropertyCondition(AutomationElement.NameProperty, "Start"),
                new PropertyCondition(AutomationElement.NameProperty, "Inicio")));

            if (found != null)
            {
                // Only successful finds are cached, so a missing button is searched for again on
                // every call.
                lock (_cache) _cache[taskbarHwnd] = found;
                return found.Current.BoundingRectangle;
            }
        }
        catch { /* leave unlocatable */ }
        return Rect.Empty;
    }
}
