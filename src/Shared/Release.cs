/*
 * Applies the same signing scheme to a torrent release record: HTTPS and magnet links, hashes,
 * content size and a list of relative paths to delete. CanonicalBytes fixes the signed form,
 * Validate checks the fields, Sign produces an RSA-PSS SHA-256 signature, and Verify validates
 * before checking the signature. Verify catches every exception and returns false.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObleLor.Shared;

public sealed class TorrentReleaseEnvelope
{
    public TorrentReleasePayload Payload { get; set; } = new();
    public string Signature { get; set; } = "";
}

public sealed class TorrentReleasePayload
{
    public int SchemaVersion { get; set; } = 1;
    public string ReleaseId { get; set; } = "";
    public string GameVersion { get; set; } = "3.3.5a (12340)";
    public string TorrentUrl { get; set; } = "";
    public string MagnetUri { get; set; } = "";
    public string InfoHash { get; set; } = "";
    public string TorrentSha256 { get; set; } = "";
    public long ContentSize { get; set; }
    public DateTimeOffset PublishedAt { get; set; }
    public List<string> DeletePaths { get; set; } = [];

    public byte[] CanonicalBytes()
    {
        string[] fields = [SchemaVersion.ToString(CultureInfo.InvariantCulture), ReleaseId, GameVersion,
            PublishedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            TorrentUrl, MagnetUri, InfoHash.ToLowerInvariant(), TorrentSha256.ToLowerInvariant(),
            ContentSize.ToString(CultureInfo.InvariantCulture)];
        // The delete paths follow the nine fixed fields, sorted ordinally and prefixed with
        // delete:, so their order in the payload doesn't affect the signature. For example, b then
        // a adds delete:a then delete:b.
        fields = [.. fields, .. DeletePaths.OrderBy(path => path, StringComparer.Ordinal).Select(path => $"delete:{path}")];
        if (fields.Any(value => value.Contains('\n') || value.Contains('\r')))
        {
            throw new InvalidDataException("Поля выпуска не должны содержать перевод строки.");
        }
        return Encoding.UTF8.GetBytes(string.Join('\n', fields));
    }

    public void Validate()
    {
        if (SchemaVersion != 1) throw new InvalidDataException("Неподдерживаемая версия конфигурации клиента.");
        if (string.IsNullOrWhiteSpace(ReleaseId) || string.IsNullOrWhiteSpace(GameVersion)) throw new InvalidDataException("В конфигурации отсутствует версия клиента.");
        if (!Uri.TryCreate(TorrentUrl, UriKind.Absolute, out Uri? torrentUri) || torrentUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("Ссылка на torrent-файл должна использовать HTTPS.");
        }
        if (!MagnetUri.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("В конфигурации отсутствует magnet-ссылка.");
        // The info hash may be any length from 40 to 64 hex digits; the torrent file hash must be
        // exactly 64.
        if (!IsHex(InfoHash, 40, 64) || !IsHex(TorrentSha256, 64, 64) || ContentSize <= 0) throw new InvalidDataException("Конфигурация торрента повреждена.");
        foreach (string rawPath in DeletePaths)
        {
            // Backslashes are turned into slashes only for this check; the canonical bytes use
            // each path as stored.
            string path = rawPath.Replace('\\', '/');
            // Rejects, for example, /x, C:x, Data//x, Data/../x and a trailing slash such as
            // Data/, which yields an empty segment; Data/file.MPQ passes.
            if (string.IsNullOrWhiteSpace(path) || path.StartsWith('/') || path.Contains(':') ||
                path.Split('/').Any(part => part is "" or "." or ".."))
                throw new InvalidDataException("Некорректный путь удаляемого файла.");
        }
    }

    private static bool IsHex(string value, int minLength, int maxLength) =>
        value.Length >= minLength && value.Length <= maxLength && value.All(Uri.IsHexDigit);
}

public static class ReleaseSignature
{
    public static string Sign(TorrentReleasePayload payload, string privateKeyPem)
    {
        using RSA key = RSA.Create();
        key.ImportFromPem(privateKeyPem);
        return Convert.ToBase64String(key.SignData(payload.CanonicalBytes(), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    }

    public static bool Verify(TorrentReleaseEnvelope envelope, string publicKeyPem)
    {
        try
        {
            envelope.Payload.Validate();
            using RSA key = RSA.Create();
            key.ImportFromPem(publicKeyPem);
            return key.VerifyData(envelope.Payload.CanonicalBytes(), Convert.FromBase64String(envelope.Signature),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch { return false; }
    }
}
