// Stand-in for the game portal server, which can't be had here. It serves, over HTTPS on
// 127.0.0.1, what the launcher reads from the portal, all computed at start from a data folder:
//   content/            the game client's files: a v1 torrent of them at /launcher/release.torrent,
//                       and the files themselves as its web seed under /content/client/
//   release.json        ReleaseId, GameVersion, DeletePaths: the signed release at /launcher/launcher.json
//   update/version.txt and update/ObleLor.Launcher.exe (optional): the signed launcher update at
//                       /launcher/launcher-update.json, and the file at /launcher/ObleLor.Launcher.exe
//   news.json, realm_status.json: served as given at /api/launcher_news.php and /api/realm_status.php
// Manifests are signed with the development key pair whose public half the launcher embeds.
// Usage: ObleLor.Portal DATA_FOLDER PORT [PRIVATE_KEY_PEM_FILE]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;
using ObleLor.Shared;

namespace ObleLor.Portal;

public static class PortalServer
{
    private const string CertificateSubject = "CN=ObleLor Portal stand-in";
    private static readonly Lazy<X509Certificate2> Certificate = new(CreateTrustedCertificate);

    public static async Task Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: ObleLor.Portal DATA_FOLDER PORT [PRIVATE_KEY_PEM_FILE]");
            Environment.Exit(2);
        }
        await using var app = await StartAsync(args[0], int.Parse(args[1]), args.Length > 2 ? File.ReadAllText(args[2]) : null);
        Console.WriteLine($"Portal stand-in for {Path.GetFullPath(args[0])} on https://127.0.0.1:{args[1]}/");
        await app.WaitForShutdownAsync();
    }

    public static async Task<WebApplication> StartAsync(string dataFolder, int port, string? privateKeyPem = null)
    {
        privateKeyPem ??= File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "publisher-dev-private.pem"));
        var host = $"https://127.0.0.1:{port}";
        var content = Path.GetFullPath(Path.Combine(dataFolder, "content"));

        var (torrent, infoHash, contentSize) = BuildTorrent(content, host + "/content/");
        var release = JsonSerializer.Deserialize<TorrentReleasePayload>(
            File.ReadAllText(Path.Combine(dataFolder, "release.json")), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        release.TorrentUrl = host + "/launcher/release.torrent";
        release.InfoHash = infoHash;
        release.MagnetUri = $"magnet:?xt=urn:btih:{infoHash}&dn=client";
        release.TorrentSha256 = Convert.ToHexString(SHA256.HashData(torrent)).ToLowerInvariant();
        release.ContentSize = contentSize;
        release.PublishedAt = DateTimeOffset.UtcNow;
        var releaseEnvelope = new TorrentReleaseEnvelope { Payload = release, Signature = ReleaseSignature.Sign(release, privateKeyPem) };

        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(Certificate.Value)));
        var app = builder.Build();
        app.MapGet("/launcher/launcher.json", () => Results.Json(releaseEnvelope));
        app.MapGet("/launcher/release.torrent", () => Results.Bytes(torrent, "application/x-bittorrent"));
        app.MapGet("/api/launcher_news.php", () => Results.File(Path.GetFullPath(Path.Combine(dataFolder, "news.json")), "application/json"));
        app.MapGet("/api/realm_status.php", () => Results.File(Path.GetFullPath(Path.Combine(dataFolder, "realm_status.json")), "application/json"));

        var launcherFile = Path.GetFullPath(Path.Combine(dataFolder, "update", "ObleLor.Launcher.exe"));
        if (File.Exists(launcherFile))
        {
            var update = new LauncherUpdatePayload
            {
                Version = File.ReadAllText(Path.Combine(dataFolder, "update", "version.txt")).Trim(),
                DownloadUrl = host + "/launcher/ObleLor.Launcher.exe",
                Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(launcherFile))).ToLowerInvariant(),
                Size = new FileInfo(launcherFile).Length,
                PublishedAt = DateTimeOffset.UtcNow,
            };
            var updateEnvelope = new LauncherUpdateEnvelope { Payload = update, Signature = LauncherUpdateSignature.Sign(update, privateKeyPem) };
            app.MapGet("/launcher/launcher-update.json", () => Results.Json(updateEnvelope));
            // Read at each request, so the file served is whatever is on disk then.
            app.MapGet("/launcher/ObleLor.Launcher.exe", () => Results.File(launcherFile, "application/octet-stream"));
        }

        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(content),
            RequestPath = "/content/client",
            ServeUnknownFileTypes = true,
        });
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// A multi-file v1 torrent named "client" of every file below the folder, with the web seed as
    /// its url-list. Pieces start at 16 KiB and double until there are at most 2000 of them.
    /// </summary>
    private static (byte[] Torrent, string InfoHash, long Size) BuildTorrent(string folder, string webSeed)
    {
        var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(path => (Path: path, Parts: Path.GetRelativePath(folder, path).Split(Path.DirectorySeparatorChar)))
            .OrderBy(file => string.Join('/', file.Parts), StringComparer.Ordinal)
            .ToList();
        var size = files.Sum(file => new FileInfo(file.Path).Length);
        long pieceLength = 16384;
        while (size / pieceLength > 2000) pieceLength *= 2;

        using var pieces = new MemoryStream();
        var buffer = new byte[pieceLength];
        var filled = 0;
        foreach (var file in files)
        {
            using var stream = File.OpenRead(file.Path);
            int read;
            while ((read = stream.Read(buffer, filled, buffer.Length - filled)) > 0)
            {
                filled += read;
                if (filled == buffer.Length)
                {
                    pieces.Write(SHA1.HashData(buffer));
                    filled = 0;
                }
            }
        }
        if (filled > 0) pieces.Write(SHA1.HashData(buffer.AsSpan(0, filled)));

        var info = new SortedDictionary<string, object>(StringComparer.Ordinal)
        {
            ["files"] = files.Select(file => (object)new SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                ["length"] = new FileInfo(file.Path).Length,
                ["path"] = file.Parts.Cast<object>().ToList(),
            }).ToList(),
            ["name"] = "client",
            ["piece length"] = pieceLength,
            ["pieces"] = pieces.ToArray(),
        };
        var infoBytes = Encode(info);
        using var torrent = new MemoryStream();
        torrent.Write("d4:info"u8);
        torrent.Write(infoBytes);
        torrent.Write(Encode("url-list"));
        torrent.Write(Encode(webSeed));
        torrent.WriteByte((byte)'e');
        return (torrent.ToArray(), Convert.ToHexString(SHA1.HashData(infoBytes)).ToLowerInvariant(), size);
    }

    private static byte[] Encode(object value)
    {
        using var output = new MemoryStream();
        void Write(object item)
        {
            switch (item)
            {
                case long number: output.Write(Encoding.ASCII.GetBytes($"i{number}e")); break;
                case string text: Write(Encoding.UTF8.GetBytes(text)); break;
                case byte[] bytes: output.Write(Encoding.ASCII.GetBytes($"{bytes.Length}:")); output.Write(bytes); break;
                case SortedDictionary<string, object> dictionary:
                    output.WriteByte((byte)'d');
                    foreach (var (key, entry) in dictionary) { Write(key); Write(entry); }
                    output.WriteByte((byte)'e');
                    break;
                case List<object> list:
                    output.WriteByte((byte)'l');
                    foreach (var entry in list) Write(entry);
                    output.WriteByte((byte)'e');
                    break;
            }
        }
        Write(value);
        return output.ToArray();
    }

    /// <summary>
    /// A self-signed certificate for 127.0.0.1 and localhost, kept with its key in the current
    /// user's root store so that HttpClient on this machine trusts it, and used again until it
    /// nears its end. Each has a subject of its own, so that a chain never picks a wrong one.
    /// </summary>
    private static X509Certificate2 CreateTrustedCertificate()
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        var ours = store.Certificates.Where(certificate => certificate.Subject.StartsWith(CertificateSubject)).ToList();
        foreach (var old in ours.Where(certificate => certificate.NotAfter < DateTime.Now.AddDays(1)))
            store.Remove(old);
        var kept = ours.FirstOrDefault(certificate => certificate.NotAfter >= DateTime.Now.AddDays(1) && certificate.HasPrivateKey);
        if (kept is not null) return kept;

        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"{CertificateSubject} {Guid.NewGuid():N}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
        store.Add(created);
        return created;
    }
}
