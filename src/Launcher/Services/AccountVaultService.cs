/*
 * Stores the launcher's saved accounts as JSON encrypted with AES-GCM in a single file beside the
 * launcher, using a random 32-byte key kept in the user's local profile. The file is the 8-byte
 * header, a 12-byte nonce, a 16-byte tag, then the ciphertext. LoadAsync tries the per-user key
 * first and then the built-in legacy key. A vault opened only by the legacy key is saved again
 * through SaveAsync, so it carries the user's key from then on. Both paths fetch the key through
 * GetKeyAsync, which creates the key file the first time it is needed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObleLor.Launcher.Models;

namespace ObleLor.Launcher.Services;

public sealed class AccountVaultService
{
    /// <summary>
    /// These bytes open every vault file and are also passed to AES-GCM as associated data, so a
    /// changed header fails the tag check even though it is stored in plain text.
    /// </summary>
    private static readonly byte[] Magic = "PWACCT01"u8.ToArray();
    // Vaults saved before each user had a key of their own were encrypted with this one: they are
    // read with it once and saved again with the user's key.
    private static readonly byte[] LegacyKey = SHA256.HashData(Encoding.UTF8.GetBytes("ObleLor Launcher account vault 3.3.5a build 12340"));
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public string VaultPath { get; } = Path.Combine(AppContext.BaseDirectory, "ObleLor.accounts.dat");

    // A random key of this user's, kept in the profile and not beside the launcher, so that the
    // accounts file alone opens nothing.
    public string KeyPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleLor", "Launcher", "accounts.key");

    /// <summary>
    /// Returns an empty vault when no file exists, and throws InvalidDataException for a bad header
    /// or for a file neither key opens; a JSON error from deserializing is not caught here.
    /// </summary>
    public async Task<AccountVault> LoadAsync()
    {
        if (!File.Exists(VaultPath)) return new AccountVault();

        byte[] envelope = await File.ReadAllBytesAsync(VaultPath);
        // The shortest accepted file is 8 + 12 + 16 = 36 bytes: header, nonce and tag with an
        // empty ciphertext.
        if (envelope.Length < Magic.Length + 12 + 16 || !envelope.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException("Файл аккаунтов имеет неизвестный формат или повреждён.");

        byte[] nonce = envelope[Magic.Length..(Magic.Length + 12)];
        byte[] tag = envelope[(Magic.Length + 12)..(Magic.Length + 28)];
        byte[] encrypted = envelope[(Magic.Length + 28)..];
        byte[] plaintext = new byte[encrypted.Length];
        try
        {
            // When no key file exists, GetKeyAsync writes a new one before the fallback below
            // runs, so the first load of an older vault already creates the user's key.
            using var gcm = new AesGcm(await GetKeyAsync(), tagSizeInBytes: 16);
            bool legacy = false;
            try
            {
                gcm.Decrypt(nonce, encrypted, tag, plaintext, Magic);
            }
            catch (CryptographicException)
            {
                // If this decryption fails too, its exception reaches the outer catch and becomes
                // InvalidDataException.
                using var legacyGcm = new AesGcm(LegacyKey, tagSizeInBytes: 16);
                legacyGcm.Decrypt(nonce, encrypted, tag, plaintext, Magic);
                legacy = true;
            }
            // A JSON body of null yields a new empty vault rather than null.
            var vault = JsonSerializer.Deserialize<AccountVault>(plaintext, JsonOptions) ?? new AccountVault();
            // Where the launcher's folder can't be written, the vault is saved with the new key later.
            if (legacy)
            {
                try { await SaveAsync(vault); }
                catch (IOException) { }
            }
            return vault;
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
        // A new random nonce on every save keeps the same key from ever encrypting twice under one
        // nonce.
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] tag = new byte[16];
        byte[] encrypted = new byte[plaintext.Length];

        try
        {
            using var gcm = new AesGcm(await GetKeyAsync(), tagSizeInBytes: 16);
            gcm.Encrypt(nonce, plaintext, encrypted, tag, Magic);

            byte[] envelope = new byte[Magic.Length + nonce.Length + tag.Length + encrypted.Length];
            Magic.CopyTo(envelope, 0);
            nonce.CopyTo(envelope, Magic.Length);
            tag.CopyTo(envelope, Magic.Length + nonce.Length);
            encrypted.CopyTo(envelope, Magic.Length + nonce.Length + tag.Length);

            // Writing a side file and then moving it over the vault means a write that fails
            // partway leaves the previous vault intact.
            string tempPath = VaultPath + ".tmp";
            await File.WriteAllBytesAsync(tempPath, envelope);
            File.Move(tempPath, VaultPath, overwrite: true);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Turning access errors into IOException is what lets the re-save in LoadAsync ignore
            // them.
            throw new IOException("Нет прав для сохранения аккаунтов рядом с лаунчером.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(encrypted);
        }
    }

    /// <summary>
    /// The stored key is returned as read, with no check on its length.
    /// </summary>
    private async Task<byte[]> GetKeyAsync()
    {
        if (File.Exists(KeyPath))
            return await File.ReadAllBytesAsync(KeyPath);

        byte[] key = RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
        await File.WriteAllBytesAsync(KeyPath, key);
        return key;
    }
}
