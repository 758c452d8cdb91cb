using System.Diagnostics;
using System.IO;

namespace SimpleStart.Services;

/// <summary>The panel's quick links and folder shortcuts: known folders, File Explorer and Settings.</summary>
public static class QuickLaunch
{
    /// <summary>Opens a quick link by its key (FileExplorer, Documents, Downloads, Pictures, Music, Videos, Settings).</summary>
    public static void Open(string key)
    {
        string? folder = key switch
        {
            "Documents" => "shell:Personal",
            "Downloads" => "shell:Downloads",
            "Pictures" => "shell:My Pictures",
            "Music" => "shell:My Music",
            "Videos" => "shell:My Video",
            _ => null
        };
        try
        {
            if (key == "Settings") Process.Start(new ProcessStartInfo("ms-settings:") { UseShellExecute = true });
            else if (key == "FileExplorer") Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true });
            else if (folder != null) Explore(folder);
        }
        catch { /* not launchable here */ }
    }

    /// <summary>A folder opens in Explorer; a file opens with its default app.</summary>
    public static void OpenPath(string path)
    {
        try
        {
            if (Directory.Exists(path)) Explore(path);
            else Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch { /* missing or not launchable */ }
    }

    // The folder is its own argument, so a path with spaces or commas needs no quoting.
    private static void Explore(string folder) =>
        Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true, ArgumentList = { folder } });
}
