/*
 * Fetches a signed release description, checks it against a public key embedded in the assembly,
 * then brings a game folder up to date through an in-process MonoTorrent session. UpdateAsync
 * stops any earlier session and downloads the .torrent file. It checks that file against the
 * signed SHA-256, info hash and magnet link, then starts the engine and polls progress every 500
 * ms until the torrent is complete. The engine and manager live in instance fields shared with
 * StopAsync, SetSeedingEnabledAsync and DisposeAsync, so a finished download can keep seeding
 * until one of those stops it.
 */
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using MonoTorrent;
using MonoTorrent.BEncoding;
using MonoTorrent.Client;
using ObleLor.Launcher.Models;
using ObleLor.Shared;

namespace ObleLor.Launcher.Services;

/// <summary>
/// Embedded BitTorrent client that downloads and verifies game client updates in-process.
/// </summary>
public sealed partial class TorrentUpdateService(LauncherApiClient api)
{
    public async Task<TorrentReleasePayload> LoadReleaseAsync(string releaseUrl, CancellationToken cancellationToken)
    {
        var envelope = await api.GetReleaseAsync(releaseUrl, cancellationToken)
            ?? throw new InvalidDataException("Сервер вернул пустую конфигурацию клиента.");
        // The signature is checked before the payload is returned, so callers never receive an
        // unverified TorrentUrl, hashes or DeletePaths.
        var publicKey = await ReadPublicKeyAsync(cancellationToken);
        if (!ReleaseSignature.Verify(envelope, publicKey))
            throw new CryptographicException("Подпись конфигурации клиента недействительна.");
        return envelope.Payload;
    }

    public async Task UpdateAsync(
        string gamePath,
        TorrentReleasePayload release,
        bool fullVerify,
        bool seedAfterDownload,
        IProgress<UpdateProgress> progress,
        CancellationToken cancellationToken)
    {
        // Clears any session left from an earlier call, so the engine and manager fields are only
        // ever replaced after the old ones are stopped and disposed.
        await StopAsync();
        Directory.CreateDirectory(gamePath);
        progress.Report(new UpdateProgress("Получение torrent-метаданных...", "", 0, release.ContentSize, 0, 0));

        var torrent = await DownloadTorrentAsync(release, cancellationToken);
        EnsureAvailableSpace(gamePath, torrent);

        var cacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObleLor", "Launcher", "TorrentCache");
        Directory.CreateDirectory(cacheDirectory);
        var engineSettings = new EngineSettingsBuilder
        {
            AllowPortForwarding = true,
            AllowLocalPeerDiscovery = true,
            AutoSaveLoadDhtCache = true,
            AutoSaveLoadFastResume = true,
            AutoSaveLoadMagnetLinkMetadata = true,
            CacheDirectory = cacheDirectory,
            FastResumeMode = FastResumeMode.Accurate,
            MaximumConnections = 180,
        }.ToSettings();
        var torrentSettings = new TorrentSettingsBuilder
        {
            AllowDht = true,
            AllowPeerExchange = true,
            CreateContainingDirectory = false,
            MaximumConnections = 120,
            UploadSlots = 8,
        }.ToSettings();

        try
        {
            _engine = new ClientEngine(engineSettings);
            _manager = await _engine.AddAsync(torrent, gamePath, torrentSettings);
            // Marking the torrent for a hash check must happen before StartAsync, so every
            // existing file on disk is rehashed rather than trusted from fast-resume data.
            if (fullVerify)
                await _manager.SetNeedsHashCheckAsync();
            await _manager.StartAsync();

            while (!_manager.Complete)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // An errored manager never becomes Complete, so without this check the loop would
                // poll forever.
                if (_manager.State == TorrentState.Error)
                    throw new IOException(_manager.Error?.Exception?.Message ?? "Ошибка BitTorrent-клиента.");
                var phase = _manager.State switch
                {
                    TorrentState.Metadata => "Поиск метаданных торрента...",
                    TorrentState.Hashing or TorrentState.FetchingHashes => "Проверка файлов клиента...",
                    TorrentState.Starting => "Подключение к пирам...",
                    _ when _manager.OpenConnections == 0 => "Ожидание пиров...",
                    _ => "Загрузка обновлений...",
                };
                // Progress is a percentage from 0 to 100; with ContentSize 2,000,000,000 and
                // Progress 37.5 this reports 750,000,000 bytes.
                var done = (long)(release.ContentSize * (_manager.Progress / 100d));
                progress.Report(new UpdateProgress(phase, "", done, release.ContentSize,
                    _manager.Monitor.DownloadRate, _manager.OpenConnections));
                // Cancellation during the delay throws, so the catch below stops the session
                // rather than leaving it running.
                await Task.Delay(500, cancellationToken);
            }

            // Runs only after the torrent is complete, and before seeding is optionally stopped.
            DeleteObsoleteFiles(gamePath, release.DeletePaths);
            if (!seedAfterDownload)
                await _manager.StopAsync(TimeSpan.FromSeconds(10));
            progress.Report(new UpdateProgress("Клиент готов к игре", "", release.ContentSize, release.ContentSize,
                0, _manager.OpenConnections));
        }
        catch
        {
            // Any failure, including cancellation, tears down the engine so the next UpdateAsync
            // starts clean, and the original exception is rethrown.
            await StopAsync();
            throw;
        }
    }

    public async Task SetSeedingEnabledAsync(bool enabled)
    {
        // Does nothing until an update has finished, so seeding can't start on a partial download.
        if (_manager is not { Complete: true }) return;
        if (enabled && _manager.State == TorrentState.Stopped)
            await _manager.StartAsync();
        else if (!enabled && _manager.State != TorrentState.Stopped)
            await _manager.StopAsync(TimeSpan.FromSeconds(10));
    }

    public async Task StopAsync()
    {
        // Taking both fields atomically means overlapping calls each get either the live objects
        // or null, so the manager is stopped and the engine disposed at most once.
        var manager = Interlocked.Exchange(ref _manager, null);
        var engine = Interlocked.Exchange(ref _engine, null);
        if (manager is not null)
        {
            // Stop errors are ignored so that the engine is still disposed.
            try { await manager.StopAsync(TimeSpan.FromSeconds(10)); } catch { }
        }
        engine?.Dispose();
    }

    public static void WriteRealmlist(string gamePath, string address)
    {
        var dataDirectory = Path.Combine(gamePath, "Data");
        if (!Directory.Exists(dataDirectory)) return;

        // A subfolder of Data counts as a locale folder if it holds locale-<folder name>.MPQ or
        // already has a realmlist.wtf.
        var localeDirectories = Directory.EnumerateDirectories(dataDirectory)
            .Where(path =>
                File.Exists(Path.Combine(path, $"locale-{Path.GetFileName(path)}.MPQ")) ||
                File.Exists(Path.Combine(path, "realmlist.wtf")))
            .ToList();
        // When no locale folder is found, ruRU is created so the realmlist still gets written
        // somewhere.
        if (localeDirectories.Count == 0)
        {
            var localeDirectory = Path.Combine(dataDirectory, "ruRU");
            Directory.CreateDirectory(localeDirectory);
            localeDirectories.Add(localeDirectory);
        }

        foreach (var localeDirectory in localeDirectories)
            File.WriteAllText(Path.Combine(localeDirectory, "realmlist.wtf"), $"set realmlist {address}\r\n", Encoding.ASCII);
    }

    private async Task<Torrent> DownloadTorrentAsync(TorrentReleasePayload release, CancellationToken cancellationToken)
    {
        using var response = await api.Http.GetAsync(release.TorrentUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A declared size over the limit fails before any body is read; a missing Content-Length
        // passes here and is bounded by ReadBoundedAsync instead.
        if (response.Content.Headers.ContentLength is > 32_000_000)
            throw new InvalidDataException("Torrent-файл превышает допустимый размер.");

        var bytes = await ReadBoundedAsync(response.Content, 32_000_000, cancellationToken);
        if (bytes.Length == 0)
            throw new InvalidDataException("Некорректный размер torrent-файла.");
        // The digest is hashed from the exact downloaded bytes, before any parsing, so a tampered
        // file is rejected before MonoTorrent reads it.
        var actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (!actual.Equals(release.TorrentSha256, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Хэш torrent-файла не совпадает с подписанной конфигурацией.");

        var torrent = Torrent.Load(bytes);
        var actualHash = torrent.InfoHashes.V1OrV2.ToHex();
        if (!actualHash.Equals(release.InfoHash, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("InfoHash torrent-файла не совпадает с подписанной конфигурацией.");
        // All three identifiers, the file, the signed info hash and the magnet link, must name the
        // same torrent.
        if (!MagnetLink.TryParse(release.MagnetUri, out var magnet) ||
            magnet.InfoHashes.V1OrV2 != torrent.InfoHashes.V1OrV2)
            throw new CryptographicException("Magnet-ссылка не соответствует torrent-файлу.");
        return torrent;
    }

    private static async Task<string> ReadPublicKeyAsync(CancellationToken cancellationToken)
    {
        await using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("ObleLor.PublisherPublicKey")
            ?? throw new InvalidOperationException("Публичный ключ издателя не найден.");
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync(cancellationToken);
    }

    private static void DeleteObsoleteFiles(string gamePath, IEnumerable<string> paths)
    {
        // The trailing separator stops a sibling such as C:\Game2 from passing the prefix check
        // for C:\Game.
        var root = Path.GetFullPath(gamePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var item in paths)
        {
            // Forward slashes in entries are converted, then GetFullPath resolves ".." so an entry
            // like "../x" lands outside root and is rejected.
            var path = Path.GetFullPath(Path.Combine(root, item.Replace('/', Path.DirectorySeparatorChar)));
            // The exception stops the loop, but files deleted by earlier entries stay deleted.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Путь удаления выходит за пределы клиента.");
            // Only files are removed; missing files and directories are skipped without error.
            if (File.Exists(path)) File.Delete(path);
        }
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, int maximumBytes, CancellationToken cancellationToken)
    {
        await using var stream = await content.ReadAsStreamAsync(cancellationToken);
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var read = await stream.ReadAsync(buffer, cancellationToken);
            if (read == 0) break;
            // The check runs before writing, so exactly maximumBytes is accepted; with 31,990,000
            // bytes buffered, a 65,536-byte read gives 32,055,536 and throws.
            if (output.Length + read > maximumBytes)
                throw new InvalidDataException("Torrent-файл превышает допустимый размер.");
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
        return output.ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        // Stopping twice is harmless here, since StopAsync finds both fields null on a second
        // call.
        await StopAsync();
    }
}
