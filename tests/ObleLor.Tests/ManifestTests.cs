/*
 * Signs TorrentReleasePayload and LauncherUpdatePayload envelopes with a key made for this class
 * and verifies them with its public half. It checks that Validate throws InvalidDataException for
 * plain-http URLs, a non-hex hash, and delete paths that climb out of the folder or name a drive.
 * It also checks that CanonicalBytes throws on a line break inside a field.
 */
using System.IO;
using System.Security.Cryptography;
using ObleLor.Shared;

namespace ObleLor.Tests;

public class ManifestTests
{
    /// <summary>
    /// One key serves all tests: the private half is passed as PKCS#8 PEM and the public half as
    /// SubjectPublicKeyInfo PEM.
    /// </summary>
    private static readonly RSA Key = RSA.Create(2048);

    /// <summary>
    /// Each call builds a fresh payload, so changes made by one test never reach another.
    /// </summary>
    private static TorrentReleasePayload Release() => new()
    {
        ReleaseId = "r1",
        TorrentUrl = "https://portal.test/launcher/release.torrent",
        MagnetUri = "magnet:?xt=urn:btih:" + new string('a', 40),
        InfoHash = new string('a', 40),
        TorrentSha256 = new string('b', 64),
        ContentSize = 10,
        PublishedAt = DateTimeOffset.UnixEpoch,
        DeletePaths = ["Data/old.MPQ"],
    };

    private static LauncherUpdatePayload Update() => new()
    {
        Version = "1.2.0",
        DownloadUrl = "https://portal.test/launcher/ObleLor.Launcher.exe",
        Sha256 = new string('c', 64),
        Size = 10,
        PublishedAt = DateTimeOffset.UnixEpoch,
    };

    [Fact]
    public void SignedManifestsVerifyUntilAFieldOrTheSignatureChanges()
    {
        var privatePem = Key.ExportPkcs8PrivateKeyPem();
        var publicPem = Key.ExportSubjectPublicKeyInfoPem();

        var release = new TorrentReleaseEnvelope { Payload = Release() };
        release.Signature = ReleaseSignature.Sign(release.Payload, privatePem);
        Assert.True(ReleaseSignature.Verify(release, publicPem));
        // Adding a delete path after signing must break verification, so the list is covered by
        // the signature.
        release.Payload.DeletePaths.Add("Wow.exe");
        Assert.False(ReleaseSignature.Verify(release, publicPem));

        var update = new LauncherUpdateEnvelope { Payload = Update() };
        update.Signature = LauncherUpdateSignature.Sign(update.Payload, privatePem);
        Assert.True(LauncherUpdateSignature.Verify(update, publicPem));
        var signature = Convert.FromBase64String(update.Signature);
        // Flipping one bit of the decoded signature is enough to make verification fail.
        signature[0] ^= 1;
        update.Signature = Convert.ToBase64String(signature);
        Assert.False(LauncherUpdateSignature.Verify(update, publicPem));
    }

    [Fact]
    public void ValidateRefusesUnsafeFields()
    {
        var httpRelease = Release();
        httpRelease.TorrentUrl = "http://portal.test/launcher/release.torrent";
        var badHash = Release();
        // The hash has the right length of 64 characters, but 'z' is not a hex digit.
        badHash.TorrentSha256 = new string('z', 64);
        var parentPath = Release();
        // The path starts under Data but climbs two levels out with '..'.
        parentPath.DeletePaths = ["Data/../../Windows/x.dll"];
        var drivePath = Release();
        drivePath.DeletePaths = ["C:/Windows/x.dll"];
        foreach (var payload in new[] { httpRelease, badHash, parentPath, drivePath })
            Assert.Throws<InvalidDataException>(payload.Validate);

        var httpUpdate = Update();
        httpUpdate.DownloadUrl = "http://portal.test/launcher/ObleLor.Launcher.exe";
        Assert.Throws<InvalidDataException>(httpUpdate.Validate);

        // A line break would let one field pass for two in the signed text.
        var lineBreak = Release();
        lineBreak.ReleaseId = "r1\nr2";
        Assert.Throws<InvalidDataException>(() => lineBreak.CanonicalBytes());
        var updateLineBreak = Update();
        // The version field is checked as well, here with a carriage return instead of a line
        // feed.
        updateLineBreak.Version = "1.2.0\r";
        Assert.Throws<InvalidDataException>(() => updateLineBreak.CanonicalBytes());
    }
}
