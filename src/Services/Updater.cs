using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace SimpleStart.Services;

public static class Updater
{
    // SIMPLESTART_UPDATE_URL, when set, points the check at another server (e.g. stubs/update-server).
    private static string VersionEndpoint =>
        Environment.GetEnvironmentVariable("SIMPLESTART_UPDATE_URL") ?? "https://updates.example/api/version";

    public sealed record UpdateInfo(string Version, string Url, string Sha256, long Size);

    private static readonly HttpClient _http = CreateClient();

    /// <summary>
    /// Last newer version found by a check, kept for the lifetime of the process.
    /// Cleared when a check reports that the running build is current.
    /// </summary>
    public static UpdateInfo? Pending { get; private set; }

    /// <summary>Raised after a check finds a newer version than the running build.</summary>
    public static event Action<UpdateInfo>? UpdateFound;

    public static Version Current
    {
        get
        {
            var v = typeof(Updater).Assembly.GetName().Version;
            return v == null ? new Version(0, 0, 0) : new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
        }
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"SpartanMenu-Updater/{Current.ToString(3)} (Windows NT 10.0)");
        return client;
    }

    /// <summary>Queries version metadata. Raises <see cref="UpdateFound"/> and
    /// returns the info when a newer version exists; otherwise returns null.</summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        // Network errors, bad JSON and a missing "version" or "url" property all throw to the
        // caller.
        using var doc = JsonDocument.Parse(await _http.GetStringAsync(VersionEndpoint, ct));
        var root = doc.RootElement;
        var version = root.GetProperty("version").GetString() ?? "";
        var url = root.GetProperty("url").GetString() ?? "";
        var sha = root.TryGetProperty("sha256", out var s) ? s.GetString() ?? "" : "";
        // sha256 and size are optional; an empty hash skips verification in DownloadAsync, and
        // size 0 means unknown.
        var size = root.TryGetProperty("size", out var z) ? z.GetInt64() : 0L;
        // Unusable metadata returns null and leaves Pending unchanged.
        if (!Version.TryParse(version, out var latest) || string.IsNullOrEmpty(url))
            return null;
        if (latest <= Current)
        {
            // An up-to-date answer clears a pending update from an earlier check.
            Pending = null;
            return null;
        }
        var info = new UpdateInfo(version, url, sha, size);
        Pending = info;
        UpdateFound?.Invoke(info);
        return info;
    }

    /// <summary>Downloads the installer with SHA-256 verification.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var dest = Path.Combine(Path.GetTempPath(), $"SpartanMenu-Setup-{info.Version}.exe");
        using (var resp = await _http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();

            // Content-Length is preferred, then the metadata size; if both are 0, no progress is
            // reported.
            var total = resp.Content.Headers.ContentLength ?? info.Size;
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);

            var buffer = new byte[65536];
            long done = 0;
            int read;
            while ((read = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                // Clamped at 1.0 in case more bytes arrive than were declared.
                if (total > 0) progress?.Report(Math.Min(1.0, (double)done / total));
            }
        } // streams closed before the file is hashed

        if (!string.IsNullOrEmpty(info.Sha256))
        {
            await using var f = File.OpenRead(dest);
            // ToHexString yields uppercase, hence the case-insensitive comparison.
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(f, ct));
            if (!string.Equals(actual, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // A mismatched file is removed so it cannot be run later.
                try { File.Delete(dest); } catch { }
                throw new InvalidOperationException("SHA-256 mismatch");
            }
        }

        return dest;
    }

    private static string SplashExePath =>
        Path.Combine(Path.GetTempPath(), "SpartanMenuUpdater.exe");

    /// <summary>
    /// Copies the running executable to %TEMP% as the update splash (reused while
    /// the size still matches), starts it in <c>--update-run</c> mode and quits.
    /// Falls back to an in-process download and install when that fails.
    /// </summary>
    public static void BeginUpdate(UpdateInfo info)
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (exe != null)
            {
                var src = new FileInfo(exe);
                var tmpFi = new FileInfo(SplashExePath);
                // Reuse is decided by file length alone.
                if (!tmpFi.Exists || tmpFi.Length != src.Length)
                    File.Copy(exe, SplashExePath, overwrite: true);
                var psi = new ProcessStartInfo(SplashExePath) { UseShellExecute = true };
                // The order of these arguments is positional for --update-run; keep it in step
                // with the code that reads them.
                psi.ArgumentList.Add("--update-run");
                psi.ArgumentList.Add(exe);
                psi.ArgumentList.Add(info.Version ?? "");
                psi.ArgumentList.Add(info.Url ?? "");
                psi.ArgumentList.Add(info.Sha256 ?? "");
                psi.ArgumentList.Add(info.Size.ToString());
                Process.Start(psi);
                if (Application.Current is App app) app.QuitForUpdate();
                else Application.Current?.Shutdown();
                return;
            }
        }
        catch { }
        // Runs when there is no process path or when copying or starting the splash throws;
        // failures inside are reported through a notification.
        _ = FallbackInlineUpdate(info);
    }

    private static async Task FallbackInlineUpdate(UpdateInfo info)
    {
        try
        {
            var path = await DownloadAsync(info);
            InstallAndRestart(path);
        }
        catch { App.Notify(Loc.Instance["App.Title"], Loc.Instance["Settings.About.UpdateFailed"]); }
    }

    /// <summary>Runs the installer silently and quits the app.</summary>
    public static void InstallAndRestart(string installerPath)
    {
        Process.Start(new ProcessStartInfo(installerPath,
            "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /RELAUNCH=1")
        { UseShellExecute = true });
        if (Application.Current is App app) app.QuitForUpdate();
        else Application.Current?.Shutdown();
    }

    public static void CleanupSplash()
    {
        try { File.Delete(SplashExePath); } catch { }
    }
}
