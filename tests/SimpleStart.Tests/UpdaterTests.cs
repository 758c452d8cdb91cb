/*
 * Checks the update check and download against a local UpdateServer on a free loopback port. Each
 * test gets a temporary installer of 200,000 random bytes. Serve points SIMPLESTART_UPDATE_URL at
 * a freshly started server, and Dispose stops it, clears the variable and deletes the file. The
 * Serial collection keeps these tests from running alongside others that share Updater's static
 * state and the process-wide environment variable.
 */
using System.Net;
using System.Net.Sockets;
using SimpleStart.Services;
using SimpleStart.Stubs;

namespace SimpleStart.Tests;

/// <summary>
/// Update check and download through Updater.cs against the stand-in update server
/// (stubs/update-server) on 127.0.0.1; Updater reads SIMPLESTART_UPDATE_URL at each check.
/// </summary>
[Collection("Serial")]
public class UpdaterTests : IDisposable
{
    private readonly string _installer = Path.Combine(Path.GetTempPath(), $"simplestart-setup-{Guid.NewGuid():N}.exe");
    private readonly byte[] _bytes = new byte[200_000];
    private UpdateServer? _server;

    public UpdaterTests()
    {
        Random.Shared.NextBytes(_bytes);
        File.WriteAllBytes(_installer, _bytes);
    }

    /// <summary>
    /// Bumps only the build component, so a Current of 1.4.7 gives "1.4.8"; ToString(3) keeps three
    /// parts, so it can be compared as a string with info.Version.
    /// </summary>
    private static string Newer => new Version(Updater.Current.Major, Updater.Current.Minor, Updater.Current.Build + 1).ToString(3);

    /// <summary>Starts the stand-in on a free port serving the installer as <paramref name="version"/>.</summary>
    private void Serve(string version)
    {
        // Lets a test call Serve again mid-test to switch the served version.
        _server?.Dispose();
        // Port 0 makes the OS choose a free port; the listener is stopped straight away so
        // UpdateServer can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = UpdateServer.Start(_installer, version, port);
        Environment.SetEnvironmentVariable("SIMPLESTART_UPDATE_URL", _server.VersionUrl);
    }

    public void Dispose()
    {
        _server?.Dispose();
        Environment.SetEnvironmentVariable("SIMPLESTART_UPDATE_URL", null);
        File.Delete(_installer);
    }

    [Fact]
    public async Task Newer_version_sets_Pending_and_raises_UpdateFound()
    {
        Serve(Newer);
        Updater.UpdateInfo? raised = null;
        void OnFound(Updater.UpdateInfo i) => raised = i;
        // UpdateFound is static, so the handler is removed in finally; if it stayed, it would keep
        // capturing results from later checks.
        Updater.UpdateFound += OnFound;
        try
        {
            var info = await Updater.CheckAsync();

            Assert.NotNull(info);
            Assert.Equal(Newer, info.Version);
            Assert.Equal(_bytes.Length, info.Size);
            Assert.Same(info, Updater.Pending);
            Assert.Same(info, raised);
        }
        finally { Updater.UpdateFound -= OnFound; }
    }

    [Fact]
    public async Task Running_version_returns_null_and_clears_Pending()
    {
        Serve(Newer);
        await Updater.CheckAsync();
        Assert.NotNull(Updater.Pending);

        // The second server reports the running version, so the next check must reset Pending to
        // null rather than leave the earlier result in place.
        Serve(Updater.Current.ToString(3));

        Assert.Null(await Updater.CheckAsync());
        Assert.Null(Updater.Pending);
    }

    [Fact]
    public async Task Download_writes_the_file_with_progress_and_a_wrong_sha256_throws_and_deletes_it()
    {
        Serve(Newer);
        var info = (await Updater.CheckAsync())!;
        var reports = new List<double>();

        // SyncProgress makes every report land in the list before the await returns.
        var path = await Updater.DownloadAsync(info, new SyncProgress(reports.Add));

        try
        {
            Assert.Equal(_bytes, File.ReadAllBytes(path));
            Assert.True(reports.Count > 1);
            // Comparing with a sorted copy requires progress values that never decrease.
            Assert.Equal(reports.Order(), reports);
            Assert.Equal(1.0, reports[^1]);

            await Assert.ThrowsAsync<InvalidOperationException>(
                () => Updater.DownloadAsync(info with { Sha256 = new string('0', 64) }));
            // The mismatched hash must also delete the file at path, so the earlier good download
            // does not survive either.
            Assert.False(File.Exists(path));
        }
        finally { File.Delete(path); }
    }

    /// <summary>Progress&lt;T&gt; posts its reports later; this one records them as they come.</summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
