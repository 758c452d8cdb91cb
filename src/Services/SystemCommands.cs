namespace SimpleStart.Services;

/// <summary>
/// Shell commands the installed-app catalog lacks: shell folders, Control Panel applets and Settings
/// pages. Ids are shell: paths, .cpl names and ms-settings: URIs, which
/// <see cref="AppCatalog.Launch"/> hands to the shell as they are.
/// </summary>
public static class SystemCommands
{
    public static IEnumerable<(string Name, string AppId, string Keywords)> Enumerate()
    {
        var known = SystemTools.CatalogNames();
        var commands = new (string Key, string Id, string Keywords)[]
        {
            ("Sys.Run", "shell:::{2559a1f3-21d7-11d4-bdaf-00c04f60b9f0}", "run command execute"),
            ("Sys.ThisPC", "shell:MyComputerFolder", "computer drives"),
            ("Sys.RecycleBin", "shell:RecycleBinFolder", "trash deleted"),
            ("Sys.Startup", "shell:startup", "autostart"),
            ("Sys.NetworkConnections", "ncpa.cpl", "ncpa network adapters wifi ethernet"),
            ("Sys.ProgramsFeatures", "appwiz.cpl", "appwiz uninstall programs"),
            ("Sys.SoundDevices", "mmsys.cpl", "mmsys audio playback recording"),
            ("Sys.SystemProperties", "sysdm.cpl", "sysdm environment variables computer name"),
            ("Sys.WindowsUpdate", "ms-settings:windowsupdate", "update patches"),
            ("Sys.Display", "ms-settings:display", "screen resolution scale monitor"),
            ("Sys.Bluetooth", "ms-settings:bluetooth", "bluetooth devices"),
        };
        foreach (var (key, id, kw) in commands)
        {
            string name = Loc.Instance[key];
            if (!known.Contains(name)) yield return (name, id, kw);
        }
    }
}
