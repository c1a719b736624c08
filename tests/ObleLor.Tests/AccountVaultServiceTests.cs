/*
 * Saves accounts with AccountVaultService.SaveAsync and reads them back with LoadAsync, at the
 * service's own VaultPath and KeyPath on disk. It checks that a vault with one flipped bit, or
 * with its key file moved away, makes LoadAsync throw InvalidDataException. Each test deletes the
 * vault file in finally. The three tests share one path, which works because xUnit runs the tests
 * of one class one after another.
 */
using System.IO;
using ObleLor.Launcher.Models;
using ObleLor.Launcher.Services;

namespace ObleLor.Tests;

public class AccountVaultServiceTests
{
    [Fact]
    public async Task SavedAccountsAndSelectionLoadBack()
    {
        var service = new AccountVaultService();
        try
        {
            // SelectedAccountId names the second account, so the load must restore the selection
            // by its id and not just the list order.
            await service.SaveAsync(new AccountVault
            {
                SelectedAccountId = "b",
                Accounts = [new() { Id = "a", Login = "first", Password = "one" }, new() { Id = "b", Login = "second", Password = "two words" }],
            });

            var vault = await service.LoadAsync();

            Assert.Equal(["first", "second"], vault.Accounts.Select(account => account.Login));
            // The password with a space inside must come back whole.
            Assert.Equal("two words", vault.SelectedAccount?.Password);
        }
        finally { File.Delete(service.VaultPath); }
    }

    [Fact]
    public async Task DamagedVaultIsRefused()
    {
        var service = new AccountVaultService();
        try
        {
            await service.SaveAsync(new AccountVault { Accounts = [new() { Id = "a", Login = "first", Password = "one" }] });
            var bytes = await File.ReadAllBytesAsync(service.VaultPath);
            // Flipping the lowest bit of the last byte must be detected, because a load that
            // returned altered accounts would fail this test.
            bytes[^1] ^= 1;
            await File.WriteAllBytesAsync(service.VaultPath, bytes);

            await Assert.ThrowsAsync<InvalidDataException>(service.LoadAsync);
        }
        finally { File.Delete(service.VaultPath); }
    }

    [Fact]
    public async Task VaultDoesNotOpenWithoutThisUsersKey()
    {
        var service = new AccountVaultService();
        string keptKey = service.KeyPath + ".kept";
        try
        {
            await service.SaveAsync(new AccountVault { Accounts = [new() { Id = "a", Login = "first", Password = "one" }] });
            // The key is moved aside rather than deleted, so that finally can put this user's key
            // back.
            File.Move(service.KeyPath, keptKey);

            await Assert.ThrowsAsync<InvalidDataException>(service.LoadAsync);
        }
        finally
        {
            File.Delete(service.VaultPath);
            // The overwrite argument is true because File.Move throws when the destination exists,
            // and a key may be at KeyPath again by then.
            if (File.Exists(keptKey)) File.Move(keptKey, service.KeyPath, overwrite: true);
        }
    }
}
