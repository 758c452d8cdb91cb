// Stand-in of the maker's update server (not the real service), written from the calls in
// src/Services/Updater.cs, for running the update check and download locally and in tests.
// GET /api/version answers {"version","url","sha256","size"} for the installer file it was given;
// GET of that url returns the file. Listens on 127.0.0.1 only.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SimpleStart.Stubs;

public sealed class UpdateServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _installerPath;
    private readonly string _downloadPath;
    private readonly byte[] _versionJson;

    /// <summary>The address to put in SIMPLESTART_UPDATE_URL.</summary>
    public string VersionUrl { get; }

    private UpdateServer(string installerPath, string version, int port)
    {
        _installerPath = Path.GetFullPath(installerPath);
        var prefix = $"http://127.0.0.1:{port}/";
        VersionUrl = prefix + "api/version";
        var url = prefix + "download/" + Uri.EscapeDataString(Path.GetFileName(_installerPath));
        _downloadPath = new Uri(url).AbsolutePath;

        string sha;
        using (var f = File.OpenRead(_installerPath))
            sha = Convert.ToHexString(SHA256.HashData(f));
        var size = new FileInfo(_installerPath).Length;
        _versionJson = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { version, url, sha256 = sha, size }));

        _listener.Prefixes.Add(prefix);
    }

    /// <summary>Serves <paramref name="installerPath"/> as <paramref name="version"/> on
    /// 127.0.0.1:<paramref name="port"/> until disposed.</summary>
    public static UpdateServer Start(string installerPath, string version, int port = 5080)
    {
        var server = new UpdateServer(installerPath, version, port);
        server._listener.Start();
        _ = server.AcceptLoop();
        return server;
    }

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; } // listener closed
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            var path = ctx.Request.Url?.AbsolutePath;
            if (ctx.Request.HttpMethod != "GET")
                res.StatusCode = 405;
            else if (path == "/api/version")
            {
                res.ContentType = "application/json";
                res.ContentLength64 = _versionJson.Length;
                res.OutputStream.Write(_versionJson);
            }
            else if (path == _downloadPath)
            {
                using var f = File.OpenRead(_installerPath);
                res.ContentType = "application/octet-stream";
                res.ContentLength64 = f.Length;
                f.CopyTo(res.OutputStream);
            }
            else
                res.StatusCode = 404;
        }
        catch { } // client went away or the server was stopped
        finally
        {
            try { res.Close(); } catch { }
        }
    }

    public void Dispose() => _listener.Close();
}
