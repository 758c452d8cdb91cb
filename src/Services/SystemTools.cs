using System.IO;

namespace SimpleStart.Services;

/// <summary>
/// Windows tools the installed-app catalog may lack, so search finds them by name or keyword.
/// Ids are full paths, which <see cref="AppCatalog.Launch"/> starts through the shell.
/// </summary>
public static class SystemTools
{
    public static IEnumerable<(string Name, string AppId, string Keywords)> Enumerate()
    {
        string sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
        string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Tools the catalog already lists under the same name are left out.
        var known = CatalogNames();
        var tools = new (string Key, string Path, string Keywords)[]
        {
            ("Sys.ControlPanel", Path.Combine(sys, "control.exe"), "control settings"),
            ("Sys.TaskManager", Path.Combine(sys, "Taskmgr.exe"), "taskmgr processes performance"),
            ("Sys.RegistryEditor", Path.Combine(win, "regedit.exe"), "regedit registry"),
            ("Sys.CommandPrompt", Path.Combine(sys, "cmd.exe"), "cmd terminal console shell"),
            ("Sys.PowerShell", Path.Combine(sys, "WindowsPowerShell", "v1.0", "powershell.exe"), "powershell terminal console shell"),
            ("Sys.DeviceManager", Path.Combine(sys, "devmgmt.msc"), "devmgmt devices drivers hardware"),
            ("Sys.DiskManagement", Path.Combine(sys, "diskmgmt.msc"), "diskmgmt disks partitions drives"),
            ("Sys.Services", Path.Combine(sys, "services.msc"), "services.msc"),
            ("Sys.EventViewer", Path.Combine(sys, "eventvwr.msc"), "eventvwr events logs"),
        };
        foreach (var (key, path, kw) in tools)
        {
            string name = Loc.Instance[key];
            if (!known.Contains(name)) yield return (name, path, kw);
        }
    }

    /// <summary>The names the installed-app scan found; none when the scan fails.</summary>
    internal static HashSet<string> CatalogNames()
    {
        try { return new(AppCatalog.EnumerateCached().Select(a => a.Name), StringComparer.OrdinalIgnoreCase); }
        catch { return new(StringComparer.OrdinalIgnoreCase); }
    }
}
