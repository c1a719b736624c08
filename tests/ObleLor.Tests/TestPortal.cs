using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using ObleLor.Portal;

namespace ObleLor.Tests;

/// <summary>
/// The portal stand-in, started on a free loopback port over a temporary data folder that the
/// test fills first.
/// </summary>
internal sealed class TestPortal : IAsyncDisposable
{
    public string Data { get; } = Directory.CreateTempSubdirectory("oblelor-portal-").FullName;
    public string Url { get; private set; } = "";
    private WebApplication? _app;

    public TestPortal()
    {
        Write("content/Wow.exe", new byte[1000]);
        Write("release.json", """{"releaseId":"r1","gameVersion":"3.3.5a (12340)","deletePaths":[]}""");
    }

    public void Write(string path, byte[] bytes)
    {
        var full = Path.Combine(Data, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, bytes);
    }

    public void Write(string path, string text) => Write(path, System.Text.Encoding.UTF8.GetBytes(text));

    public async Task<TestPortal> StartAsync(string? privateKeyPem = null)
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _app = await PortalServer.StartAsync(Data, port, privateKeyPem);
        Url = $"https://127.0.0.1:{port}";
        return this;
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
        Directory.Delete(Data, true);
    }
}

/// <summary>
/// Reports on the caller's thread, so the last report seen is the last one made.
/// </summary>
internal sealed class ListProgress<T> : List<T>, IProgress<T>
{
    public void Report(T value) { lock (this) Add(value); }
}
