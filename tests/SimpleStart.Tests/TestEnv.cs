using System.Runtime.CompilerServices;

namespace SimpleStart.Tests;

/// <summary>
/// Points the program's data folder (%APPDATA% is XDG_CONFIG_HOME here) at a fresh temporary
/// folder before any test touches Profiles, SettingsService or SnapStore.
/// </summary>
public static class TestEnv
{
    public static string ConfigHome { get; private set; } = "";

    /// <summary>The repository root, from this file's own path at build time.</summary>
    public static string RepoRoot { get; } = Path.GetFullPath(Path.Combine(ThisDir(), "..", ".."));

    private static string ThisDir([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;

    [ModuleInitializer]
    public static void Init()
    {
        ConfigHome = Path.Combine(Path.GetTempPath(), "simplestart-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(ConfigHome, recursive: true); } catch { }
        };
    }
}

/// <summary>The program's singletons are shared: every test class runs in this one collection.</summary>
[CollectionDefinition("Serial", DisableParallelization = true)]
public sealed class SerialCollection { }
