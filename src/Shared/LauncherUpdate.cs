/*
 * Defines a signed launcher-update record and its checks. Sign signs the payload's canonical bytes
 * with RSA-PSS over SHA-256. Verify validates the payload first and then checks the signature
 * against those same bytes. The field order and formatting in CanonicalBytes therefore define
 * exactly what the signature covers, and any change to them invalidates existing signatures.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObleLor.Shared;

public sealed class LauncherUpdateEnvelope
{
    public LauncherUpdatePayload Payload { get; set; } = new();
    public string Signature { get; set; } = "";
}

public sealed class LauncherUpdatePayload
{
    public int SchemaVersion { get; set; } = 1;
    public string Version { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public DateTimeOffset PublishedAt { get; set; }

    public byte[] CanonicalBytes()
    {
        // PublishedAt is rendered in UTC, so the same instant stored with different offsets gives
        // the same text. The hash is lowercased, so hex case doesn't change the signed bytes.
        string[] fields = [SchemaVersion.ToString(CultureInfo.InvariantCulture), Version,
            PublishedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture), DownloadUrl,
            Sha256.ToLowerInvariant(), Size.ToString(CultureInfo.InvariantCulture)];
        // A newline is the separator, so a field containing one could shift the field boundaries
        // and let two different payloads produce the same bytes.
        if (fields.Any(value => value.Contains('\n') || value.Contains('\r')))
        {
            throw new InvalidDataException("Поля обновления лаунчера не должны содержать перевод строки.");
        }

        return Encoding.UTF8.GetBytes(string.Join('\n', fields));
    }

    public void Validate()
    {
        if (SchemaVersion != 1) throw new InvalidDataException("Неподдерживаемая версия конфигурации обновления лаунчера.");
        if (!System.Version.TryParse(Version, out System.Version? version) || version.Major < 0)
        {
            throw new InvalidDataException("Некорректная версия обновления лаунчера.");
        }
        if (!Uri.TryCreate(DownloadUrl, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("Ссылка на обновление лаунчера должна использовать HTTPS.");
        }
        // The hash must be exactly 64 hex digits in either case, and the size must be from 1 to
        // 536870912 bytes (512 MiB).
        if (Sha256.Length != 64 || !Sha256.All(Uri.IsHexDigit) || Size <= 0 || Size > 536870912L)
        {
            throw new InvalidDataException("Конфигурация обновления лаунчера повреждена.");
        }
    }
}

public static class LauncherUpdateSignature
{
    public static string Sign(LauncherUpdatePayload payload, string privateKeyPem)
    {
        using RSA key = RSA.Create();
        key.ImportFromPem(privateKeyPem);
        return Convert.ToBase64String(key.SignData(payload.CanonicalBytes(), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    }

    /// <summary>
    /// Any failure, whether validation, a malformed PEM or a signature that isn't base64, returns
    /// false instead of throwing.
    /// </summary>
    public static bool Verify(LauncherUpdateEnvelope envelope, string publicKeyPem)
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
