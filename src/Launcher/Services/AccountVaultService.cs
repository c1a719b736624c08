using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObleLor.Launcher.Models;

namespace ObleLor.Launcher.Services;

public sealed class AccountVaultService
{
    private static readonly byte[] Magic = "PWACCT01"u8.ToArray();
    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("ObleLor Launcher account vault 3.3.5a build 12340"));
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public string VaultPath { get; } = Path.Combine(AppContext.BaseDirectory, "ObleLor.accounts.dat");

    public async Task<AccountVault> LoadAsync()
    {
        if (!File.Exists(VaultPath)) return new AccountVault();

        byte[] envelope = await File.ReadAllBytesAsync(VaultPath);
        if (envelope.Length < Magic.Length + 12 + 16 || !envelope.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException("Файл аккаунтов имеет неизвестный формат или повреждён.");

        byte[] nonce = envelope[Magic.Length..(Magic.Length + 12)];
        byte[] tag = envelope[(Magic.Length + 12)..(Magic.Length + 28)];
        byte[] encrypted = envelope[(Magic.Length + 28)..];
        byte[] plaintext = new byte[encrypted.Length];
        try
        {
            using var gcm = new AesGcm(Key, tagSizeInBytes: 16);
            gcm.Decrypt(nonce, encrypted, tag, plaintext, Magic);
            return JsonSerializer.Deserialize<AccountVault>(plaintext, JsonOptions) ?? new AccountVault();
        }
        catch (CryptographicException ex)
        {
            throw new InvalidDataException("Не удалось расшифровать файл аккаунтов.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    public async Task SaveAsync(AccountVault vault)
    {
        byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(vault, JsonOptions);
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] tag = new byte[16];
        byte[] encrypted = new byte[plaintext.Length];

        try
        {
            using var gcm = new AesGcm(Key, tagSizeInBytes: 16);
            gcm.Encrypt(nonce, plaintext, encrypted, tag, Magic);

            byte[] envelope = new byte[Magic.Length + nonce.Length + tag.Length + encrypted.Length];
            Magic.CopyTo(envelope, 0);
            nonce.CopyTo(envelope, Magic.Length);
            tag.CopyTo(envelope, Magic.Length + nonce.Length);
            encrypted.CopyTo(envelope, Magic.Length + nonce.Length + tag.Length);

            string tempPath = VaultPath + ".tmp";
            await File.WriteAllBytesAsync(tempPath, envelope);
            File.Move(tempPath, VaultPath, overwrite: true);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new IOException("Нет прав для сохранения аккаунтов рядом с лаунчером.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(encrypted);
        }
    }
}
