using System.IO;
using System.Security.Cryptography;
using MonoTorrent.Client;
using ObleLor.Launcher.Models;
using ObleLor.Launcher.Services;

namespace ObleLor.Tests;

public class TorrentUpdateServiceTests
{
    /// <summary>
    /// These 40,000 bytes are kept so the repaired copy can be compared against them.
    /// </summary>
    private static readonly byte[] Archive = RandomNumberGenerator.GetBytes(40_000);

    /// <summary>
    /// A client of three files: one spans several 16 KiB pieces, one is in a subfolder, one is empty.
    /// </summary>
    private static async Task<TestPortal> StartPortalAsync(string? privateKeyPem = null)
    {
        var portal = new TestPortal();
        // This replaces the 1000-byte Wow.exe that TestPortal starts with. The total is then
        // 60,000 bytes, so the piece length stays at 16,384 because 60,000 / 16,384 = 3, which is
        // not above 2000. That gives four pieces: three full ones and a last one of 10,848 bytes.
        portal.Write("content/Wow.exe", RandomNumberGenerator.GetBytes(20_000));
        // Paths sort ordinally as Data/common.MPQ, Login.dll, Wow.exe. So the archive fills bytes
        // 0 to 39,999 across pieces 0, 1 and 2, and Wow.exe fills bytes 40,000 to 59,999 across
        // pieces 2 and 3.
        portal.Write("content/Data/common.MPQ", Archive);
        // An empty file has no bytes in any piece but must still be created.
        portal.Write("content/Login.dll", []);
        portal.Write("release.json", """{"releaseId":"r2","gameVersion":"3.3.5a (12340)","deletePaths":["Data/old.MPQ"]}""");
        return await portal.StartAsync(privateKeyPem);
    }

    private static async Task<(string Game, ObleLor.Shared.TorrentReleasePayload Release)> InstallAsync(
        TestPortal portal, TorrentUpdateService service, bool seedAfterDownload)
    {
        var game = Directory.CreateTempSubdirectory().FullName;
        var release = await service.LoadReleaseAsync(portal.Url + "/launcher/launcher.json", CancellationToken.None);
        await service.UpdateAsync(game, release, false, seedAfterDownload, new ListProgress<UpdateProgress>(), CancellationToken.None);
        return (game, release);
    }

    private static void AssertInstalled(TestPortal portal, string gamePath)
    {
        foreach (var file in new[] { "Wow.exe", "Data/common.MPQ", "Login.dll" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(portal.Data, "content", file)), File.ReadAllBytes(Path.Combine(gamePath, file)));
    }

    [Fact]
    public async Task UpdateInstallsTheSignedReleaseAndDeletesObsoleteFiles()
    {
        await using var portal = await StartPortalAsync();
        var game = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(game, "Data"));
        // This file stands for one from an older release, and the release's deletePaths must
        // remove it.
        File.WriteAllText(Path.Combine(game, "Data", "old.MPQ"), "old");
        await using var service = new TorrentUpdateService(new LauncherApiClient());
        var progress = new ListProgress<UpdateProgress>();

        var release = await service.LoadReleaseAsync(portal.Url + "/launcher/launcher.json", CancellationToken.None);
        await service.UpdateAsync(game, release, false, false, progress, CancellationToken.None);

        AssertInstalled(portal, game);
        Assert.False(File.Exists(Path.Combine(game, "Data", "old.MPQ")));
        // The last progress report must be the ready stage at 100 percent.
        Assert.Equal("Клиент готов к игре", progress[^1].Stage);
        Assert.Equal(100, progress[^1].Percent);
    }

    [Fact]
    public async Task FullVerifyRepairsADamagedFile()
    {
        await using var portal = await StartPortalAsync();
        await using var service = new TorrentUpdateService(new LauncherApiClient());
        var (game, release) = await InstallAsync(portal, service, seedAfterDownload: false);

        var archive = Path.Combine(game, "Data", "common.MPQ");
        // The length stays at 40,000, but bytes 30,000 to 39,999 become zeros, which touches
        // pieces 1 and 2, so a check of file sizes alone would miss the damage.
        File.WriteAllBytes(archive, [.. Archive[..30_000], .. new byte[10_000]]);
        // With true as the third argument, the damaged bytes must be found and restored.
        await service.UpdateAsync(game, release, true, false, new ListProgress<UpdateProgress>(), CancellationToken.None);

        AssertInstalled(portal, game);
    }

    [Fact]
    public async Task UntrustedManifestsAndTorrentsAreRefusedBeforeAnythingIsWritten()
    {
        // This portal signs with a freshly made key, so its release must fail the signature check
        // with CryptographicException.
        await using (var foreign = await StartPortalAsync(RSA.Create(2048).ExportPkcs8PrivateKeyPem()))
        await using (var service = new TorrentUpdateService(new LauncherApiClient()))
            await Assert.ThrowsAsync<CryptographicException>(() =>
                service.LoadReleaseAsync(foreign.Url + "/launcher/launcher.json", CancellationToken.None));

        await using var portal = await StartPortalAsync();
        await using var checkedService = new TorrentUpdateService(new LauncherApiClient());
        var release = await checkedService.LoadReleaseAsync(portal.Url + "/launcher/launcher.json", CancellationToken.None);
        // The hash is altered after the signature check, so only UpdateAsync's comparison of the
        // downloaded torrent against this hash can catch it.
        release.TorrentSha256 = new string('0', 64);
        var game = Directory.CreateTempSubdirectory().FullName;

        await Assert.ThrowsAsync<CryptographicException>(() =>
            checkedService.UpdateAsync(game, release, false, false, new ListProgress<UpdateProgress>(), CancellationToken.None));
        // The refusal must come before anything is written to the game folder.
        Assert.Empty(Directory.EnumerateFileSystemEntries(game));
    }

    [Fact]
    public async Task SeedingStopsAndStartsAgainAfterTheDownload()
    {
        await using var portal = await StartPortalAsync();
        await using var service = new TorrentUpdateService(new LauncherApiClient());
        await InstallAsync(portal, service, seedAfterDownload: true);
        // The private _manager field is read by name through reflection, so renaming that field
        // breaks this test.
        var manager = (TorrentManager)typeof(TorrentUpdateService).GetField("_manager", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(service)!;
        Assert.Equal(TorrentState.Seeding, manager.State);

        // Turning seeding off must stop the torrent, and turning it back on must return it to
        // seeding.
        await service.SetSeedingEnabledAsync(false);
        Assert.Equal(TorrentState.Stopped, manager.State);
        await service.SetSeedingEnabledAsync(true);
        Assert.Equal(TorrentState.Seeding, manager.State);
    }

    [Fact]
    public void RealmlistIsWrittenIntoEachLocaleFolderOrANewRuRu()
    {
        var game = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(game, "Data", "enUS"));
        // enUS has a locale file but no realmlist.wtf, while deDE has an old one, and both must
        // end with the new line ending in CRLF.
        File.WriteAllText(Path.Combine(game, "Data", "enUS", "locale-enUS.MPQ"), "");
        Directory.CreateDirectory(Path.Combine(game, "Data", "deDE"));
        File.WriteAllText(Path.Combine(game, "Data", "deDE", "realmlist.wtf"), "set realmlist old\r\n");
        // Interface is also a folder under Data, yet it must not get a realmlist.
        Directory.CreateDirectory(Path.Combine(game, "Data", "Interface"));

        TorrentUpdateService.WriteRealmlist(game, "logon.test");

        Assert.Equal("set realmlist logon.test\r\n", File.ReadAllText(Path.Combine(game, "Data", "enUS", "realmlist.wtf")));
        Assert.Equal("set realmlist logon.test\r\n", File.ReadAllText(Path.Combine(game, "Data", "deDE", "realmlist.wtf")));
        Assert.False(File.Exists(Path.Combine(game, "Data", "Interface", "realmlist.wtf")));

        var fresh = Directory.CreateTempSubdirectory().FullName;
        // Data has no subfolders here, so WriteRealmlist must create ruRU and write the file
        // there.
        Directory.CreateDirectory(Path.Combine(fresh, "Data"));
        TorrentUpdateService.WriteRealmlist(fresh, "logon.test");
        Assert.Equal("set realmlist logon.test\r\n", File.ReadAllText(Path.Combine(fresh, "Data", "ruRU", "realmlist.wtf")));
    }
}
