using System.IO;

namespace SimpleStart.Services;

/// <summary>
/// Turns a typed search into a place to open: an existing file or folder path or a shell:
/// folder. The target is what <see cref="AppCatalog.Launch"/> opens.
/// </summary>
public static class ShellTargets
{
    public static bool TryResolve(string q, out string title, out string target)
    {
        title = target = "";
        // Explorer's "Copy as path" wraps the path in quotes.
        string t = (q ?? "").Trim().Trim('"').Trim();
        if (t.Length == 0) return false;

        if (t.StartsWith("shell:", StringComparison.OrdinalIgnoreCase) && t.Length > "shell:".Length)
        {
            title = target = t;
            return true;
        }

        string path;
        try { path = Environment.ExpandEnvironmentVariables(t); }
        catch { return false; }
        // Only local drive paths: a network path could stall the search while it times out, and
        // Launch starts only what AppCatalog.IsFilePath accepts.
        if (!AppCatalog.IsFilePath(path) || !Path.IsPathFullyQualified(path)) return false;
        try
        {
            if (!File.Exists(path) && !Directory.Exists(path)) return false;
        }
        catch { return false; }
        string trimmed = path.TrimEnd('\\', '/');
        string name = Path.GetFileName(trimmed);
        title = name.Length > 0 ? name : trimmed;
        target = path;
        return true;
    }
}
