using System.Diagnostics;
using SimpleStart.Services;

namespace SimpleStart.Services;

/// <summary>
/// Enumerates installed/available apps via Shell.Application COM (namespace ::{4234d49b-0245-4df3-b780-3893943456e1}),
/// so users can pick any app from the list.
/// </summary>
public static class AppCatalog
{
    private const string AppsFolderNamespace = "shell:::{4234d49b-0245-4df3-b780-3893943456e1}";

    // Shell.Application enumeration is synchronous and expensive.
    // The result is cached and filled on a background STA thread; callers then
    // read the cache synchronously. A cached read older than 5 s starts a
    // background refresh.
    private static volatile List<(string Name, string AppId)>? _cache;
    /// <summary>
    /// Read and written without the lock. A torn or stale value only shifts when the next refresh
    /// starts.
    /// </summary>
    private static long _lastFillTick;

    // Single-flight: parallel callers await ONE enumeration rather than each
    // spawning their own.
    private static readonly object _fillLock = new();
    private static System.Threading.Tasks.Task? _fillTask;

    /// <summary>Synchronous read of the most recent enumeration. Waits for an in-flight fill,
    /// otherwise enumerates directly when the cache is empty.</summary>
    public static List<(string Name, string AppId)> EnumerateCached()
    {
        var c = _cache;
        if (c is { Count: > 0 })
        {
            // Background refresh; the next read sees any newly-installed apps.
            if (Environment.TickCount64 - _lastFillTick > 5000)
                StartFill();
            return c;
        }

        // Cold cache: share the in-flight background fill rather than racing our own enumeration.
        System.Threading.Tasks.Task? inFlight;
        lock (_fillLock) inFlight = _fillTask;
        if (inFlight is not null)
        {
            // Blocks the caller until the fill ends. Errors are ignored because the cache is
            // rechecked right after.
            try { inFlight.Wait(); } catch { }
            c = _cache;
            if (c is { Count: > 0 }) return c;
        }

        var fresh = Enumerate();
        // An empty result is not cached, so the next call enumerates again.
        if (fresh.Count > 0)
        {
            _cache = fresh;
            _lastFillTick = Environment.TickCount64;
        }
        return fresh;
    }

    /// <summary>Awaitable single-flight fill for callers that can wait — every consumer
    /// shares one enumeration.</summary>
    public static async System.Threading.Tasks.Task<int> PrimeAsync()
    {
        var cur = _cache;
        if (cur is { Count: > 0 }) return cur.Count;
        await StartFill().ConfigureAwait(true);  // resume on the calling context
        return _cache?.Count ?? 0;
    }

    private static System.Threading.Tasks.Task StartFill()
    {
        lock (_fillLock)
        {
            if (_fillTask is not null) return _fillTask;
            var tcs = new System.Threading.Tasks.TaskCompletionSource(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            _fillTask = tcs.Task;
            var t = new Thread(() =>
            {
                try
                {
                    var fresh = Enumerate();
                    if (fresh.Count > 0)
                    {
                        _cache = fresh;
                        _lastFillTick = Environment.TickCount64;
                    }
                }
                catch { }
                finally
                {
                    // The task is cleared before completion, so a woken caller that calls
                    // StartFill gets a new fill, not the finished one.
                    lock (_fillLock) _fillTask = null;
                    tcs.SetResult();
                }
            })
            {
                IsBackground = true,
                Name = "AppCatalog",
            };
            // The Shell.Application COM object needs an STA thread.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return tcs.Task;
        }
    }

    public static List<(string Name, string AppId)> Enumerate()
    {
        var result = new List<(string Name, string AppId)>();

        // Late-bound COM keeps the build free of a shell interop assembly.
        var shell = ComLate.Create("Shell.Application");
        if (shell == null) return result;
        object? nsFolder = null;
        object? items = null;
        try
        {
            // Shell.NameSpace(path), routed through ComLate.
            nsFolder = ComLate.Call(shell, "NameSpace", AppsFolderNamespace);
            if (nsFolder == null) return result;
            items = ComLate.Call(nsFolder, "Items");
            if (items is not System.Collections.IEnumerable enumerable) return result;
            foreach (var item in enumerable)
            {
                if (item == null) continue;
                try
                {
                    var name = Convert.ToString(ComLate.Get(item, "Name")) ?? "";
                    var path = Convert.ToString(ComLate.Get(item, "Path")) ?? "";
                    if (name.Length > 0 && path.Length > 0)
                        result.Add((name, path));
                }
                finally { ComLate.Release(item); }
            }
        }
        finally
        {
            ComLate.Release(items);
            ComLate.Release(nsFolder);
            ComLate.Release(shell);
        }
        return result;
    }

    /// <summary>Launch an enumerated id: a shell path goes through ShellExecute so any installed app can be
    /// launched, otherwise it is treated as an AUMID/AppsFolder id.</summary>
    public static void Launch(string appId)
    {
        // File paths are checked first. Anything not matching either test goes through AppsFolder.
        if (IsFilePath(appId) || IsShellCommand(appId))
        {
            // Win32 path, or a Control Panel command (control.exe / control.exe /name X or .cpl):
            // ShellExecute resolves control's App Paths entry itself, so no cmd wrapper is needed.
            // A control.exe command hands its arguments on apart from the file name.
            var psi = appId.StartsWith("control.exe ", StringComparison.OrdinalIgnoreCase)
                ? new ProcessStartInfo("control.exe", appId[12..]) : new ProcessStartInfo(appId);
            psi.UseShellExecute = true;
            Process.Start(psi);
            return;
        }
        Process.Start(new ProcessStartInfo("explorer.exe")
        {
            UseShellExecute = true,
            ArgumentList = { "shell:AppsFolder\\" + appId },
        });
    }

    /// <summary>
    /// Requires a drive-letter colon at index 1 plus a separator, e.g. "C:\a" (length 4).
    /// </summary>
    public static bool IsFilePath(string appId)
        => appId.Length > 3 && appId[1] == ':' && (appId.Contains('\\') || appId.Contains('/'));

    /// <summary>start: URI, shell GUID path, .cpl file, or control.exe command.</summary>
    public static bool IsShellCommand(string appId)
        => appId.IndexOf(':') > 1 || appId.EndsWith(".cpl", StringComparison.OrdinalIgnoreCase)
           || appId.StartsWith("control.exe", StringComparison.OrdinalIgnoreCase);
}
