/*
 * Checks a signed launcher update manifest, downloads a newer launcher build next to the running
 * executable, and starts a separate updater process. PrepareUpdateAsync gets the envelope through
 * the API client, verifies its signature with a public key embedded in the assembly, and continues
 * only when the signed version is strictly newer. The download is streamed to a ".part" file and
 * checked against the signed size and SHA-256. The updater executable is then extracted, and the
 * part file is renamed to its final name. StartUpdater takes the returned PreparedLauncherUpdate
 * and passes this process id and both paths to the updater.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Reflection;
using ObleLor.Launcher.Models;
using ObleLor.Shared;

namespace ObleLor.Launcher.Services;

public sealed class LauncherSelfUpdateService : IDisposable
{
    public static Version CurrentVersion { get; } =
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);

    public static string DisplayVersion => CurrentVersion.Revision > 0
        ? $"{CurrentVersion.Major}.{CurrentVersion.Minor}.{Math.Max(0, CurrentVersion.Build)}.{CurrentVersion.Revision}"
        : $"{CurrentVersion.Major}.{CurrentVersion.Minor}.{Math.Max(0, CurrentVersion.Build)}";

    private LauncherApiClient _api;
    private readonly HttpClient _downloadHttp;

    public LauncherSelfUpdateService(LauncherApiClient api)
    {
        _api = api;
        _downloadHttp = CreateDownloadClient();
    }

    public async Task<PreparedLauncherUpdate?> PrepareUpdateAsync(
        string manifestUrl, IProgress<LauncherUpdateProgress> progress, CancellationToken cancellationToken)
    {
        LauncherUpdateEnvelope envelope = await _api.GetLauncherUpdateAsync(manifestUrl, cancellationToken)
            ?? throw new InvalidDataException("Сервер вернул пустую конфигурацию обновления лаунчера.");

        string publicKey = await ReadPublicKeyAsync(cancellationToken);
        // The signature is checked before any payload field is read, so the version, URL, size and
        // hash used below all come from the signed payload.
        if (!LauncherUpdateSignature.Verify(envelope, publicKey))
            throw new CryptographicException("Подпись обновления лаунчера недействительна.");

        if (!Version.TryParse(envelope.Payload.Version, out Version? remoteVersion))
            throw new InvalidDataException("Сервер указал некорректную версию лаунчера.");
        // An equal or older remote version returns null, so no update is prepared and no downgrade
        // happens.
        if (remoteVersion <= CurrentVersion) return null;

        string targetPath = Environment.ProcessPath ?? "";
        if (string.IsNullOrWhiteSpace(targetPath) || !File.Exists(targetPath))
            throw new InvalidOperationException("Не удалось определить путь текущего лаунчера.");
        targetPath = Path.GetFullPath(targetPath);

        string installDirectory = Path.GetDirectoryName(targetPath)!;
        // The download goes into the launcher's own directory under a version-specific hidden
        // name, e.g. ".ObleLor.Launcher-1.2.3.4.update".
        string sourcePath = Path.Combine(installDirectory, $".ObleLor.Launcher-{remoteVersion}.update");
        string temporaryPath = sourcePath + ".part", updaterPath = "";
        try
        {
            // Leftovers from an earlier attempt must go, because DownloadAndVerifyAsync opens the
            // part file with CreateNew, which fails if the file already exists.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            if (File.Exists(sourcePath)) File.Delete(sourcePath);
            await DownloadAndVerifyAsync(envelope.Payload, temporaryPath, progress, cancellationToken);

            updaterPath = await ExtractUpdaterAsync(cancellationToken);
            // The rename happens only after the hash checks and updater extraction succeed. A file
            // at sourcePath therefore comes only from a fully checked download.
            File.Move(temporaryPath, sourcePath, overwrite: true);

            return new PreparedLauncherUpdate(
                sourcePath, targetPath, updaterPath, envelope.Payload.Sha256, envelope.Payload.Version);
        }
        catch
        {
            // Any failure, including cancellation, removes the part file and any extracted updater
            // before rethrowing. A failed updater delete is ignored so the original exception
            // still reaches the caller.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            if (updaterPath != "") { try { File.Delete(updaterPath); } catch { } }
            throw;
        }
    }

    public static void StartUpdater(PreparedLauncherUpdate update)
    {
        // ArgumentList quotes each value separately, so paths containing spaces reach the updater
        // as single arguments.
        ProcessStartInfo info = new() {
            FileName = update.UpdaterPath,
            WorkingDirectory = Path.GetDirectoryName(update.TargetPath)!,
            UseShellExecute = true,
            ArgumentList = { "--pid", Environment.ProcessId.ToString(),
                "--source", update.SourcePath, "--target", update.TargetPath,
                "--sha256", update.Sha256 }
        };
        if (Process.Start(info) == null)
            throw new InvalidOperationException("Не удалось запустить модуль обновления лаунчера.");
    }

    private async Task DownloadAndVerifyAsync(LauncherUpdatePayload payload, string destinationPath,
        IProgress<LauncherUpdateProgress> progress, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _downloadHttp.GetAsync(
            payload.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A Content-Length that disagrees with the signed size fails before reading the body. When
        // the header is absent, the read loop still enforces the size.
        if (response.Content.Headers.ContentLength is long contentLength && contentLength != payload.Size)
            throw new InvalidDataException("Размер обновления лаунчера не совпадает с подписанной конфигурацией.");

        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using FileStream destination = new(destinationPath, FileMode.CreateNew,
            FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        byte[] buffer = new byte[1024 * 1024];
        long read = 0;
        while (true)
        {
            int count = await source.ReadAsync(buffer, cancellationToken);
            if (count == 0) break;
            read += count;
            // Reading stops as soon as the stream passes the signed size, so an oversized response
            // is never written out in full.
            if (read > payload.Size) throw new InvalidDataException("Обновление лаунчера превышает заявленный размер.");
            await destination.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
            hash.AppendData(buffer, 0, count);
            progress.Report(new LauncherUpdateProgress(read, payload.Size));
        }
        await destination.FlushAsync(cancellationToken);
        // A short stream fails here. ToHexString returns uppercase hex, so the comparison ignores
        // case in case the manifest hash is lowercase.
        if (read != payload.Size) throw new InvalidDataException("Обновление лаунчера загружено не полностью.");
        if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(payload.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Контрольный хэш обновления лаунчера не совпадает.");
    }

    private static async Task<string> ReadPublicKeyAsync(CancellationToken cancellationToken)
    {
        await using Stream resource = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("ObleLor.PublisherPublicKey")
            ?? throw new InvalidOperationException("Публичный ключ издателя не найден.");
        using StreamReader reader = new(resource);
        return await reader.ReadToEndAsync(cancellationToken);
    }

    private static async Task<string> ExtractUpdaterAsync(CancellationToken cancellationToken)
    {
        await using Stream resource = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("ObleLor.Launcher.Updater")
            ?? throw new InvalidOperationException("Модуль обновления лаунчера не найден.");
        // App.CleanupUpdaterCacheAsync deletes ObleLor.Updater-*.exe from this folder at the next start.
        string updaterDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObleLor", "Launcher", "Updater");
        Directory.CreateDirectory(updaterDirectory);
        // The process id plus a random 64-bit hex suffix keeps the name distinct from earlier
        // extracted copies, which CreateNew would otherwise reject.
        string updaterPath = Path.Combine(updaterDirectory,
            $"ObleLor.Updater-{Environment.ProcessId}-{Random.Shared.NextInt64():X}.exe");
        await using FileStream updater = new(updaterPath, FileMode.CreateNew,
            FileAccess.Write, FileShare.None, 256 * 1024, FileOptions.Asynchronous);
        await resource.CopyToAsync(updater, cancellationToken);
        return updaterPath;
    }

    private static HttpClient CreateDownloadClient()
    {
        // A separate client with a 30-minute timeout serves large binary downloads. The version
        // string in its User-Agent is fixed when the client is created.
        HttpClientHandler handler = new() {
            AutomaticDecompression = DecompressionMethods.All
        };
        HttpClient http = new(handler) { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.Add(
            new System.Net.Http.Headers.ProductInfoHeaderValue("ObleLor-Launcher", DisplayVersion));
        return http;
    }

    /// <summary>
    /// Only the download client is disposed here; the API client passed to the constructor is left
    /// to its owner.
    /// </summary>
    public void Dispose() => _downloadHttp.Dispose();
}
