using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using ObleLor.Launcher.Models;
using ObleLor.Launcher.Services;

namespace ObleLor.Tests;

/// <summary>
/// PrepareUpdateAsync writes beside Environment.ProcessPath, here the dotnet host; each test
/// removes what it wrote there.
/// </summary>
public class LauncherSelfUpdateServiceTests
{
    // The served "launcher" is the game client stand-in, so that its start shows in the output.
    private static readonly byte[] NewLauncher = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Wow.exe"));

    /// <summary>
    /// The portal reads version.txt and hashes the launcher file once, at start, and puts both into
    /// the signed update manifest.
    /// </summary>
    private static async Task<TestPortal> StartPortalAsync(string version)
    {
        var portal = new TestPortal();
        portal.Write("update/version.txt", version);
        portal.Write("update/ObleLor.Launcher.exe", NewLauncher);
        return await portal.StartAsync();
    }

    /// <summary>
    /// Runs the updater under Mono for a launcher that has exited, and gives its exit code and what
    /// it and the program it started printed.
    /// </summary>
    private static (int ExitCode, string Output) RunUpdater(string updater, string source, string target, string sha256)
    {
        // Starting true and waiting for it gives the id of a process that has already exited, so
        // --pid names a launcher that has quit.
        using var exited = Process.Start("true")!;
        exited.WaitForExit();
        var info = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
        foreach (var argument in new[] { updater, "--pid", exited.Id.ToString(), "--source", source, "--target", target, "--sha256", sha256 })
            info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        // Reading all output before WaitForExit keeps a full pipe from blocking the child process.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public async Task NewerVersionIsDownloadedAndTheUpdaterReplacesTheLauncher()
    {
        await using var portal = await StartPortalAsync("1.0.1");
        using var service = new LauncherSelfUpdateService(new LauncherApiClient());
        var progress = new ListProgress<LauncherUpdateProgress>();

        var update = await service.PrepareUpdateAsync(portal.Url + "/launcher/launcher-update.json", progress, CancellationToken.None);

        Assert.NotNull(update);
        try
        {
            // The downloaded source must hold exactly the served bytes.
            Assert.Equal(NewLauncher, File.ReadAllBytes(update.SourcePath));
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleLor", "Launcher", "Updater"),
                Path.GetDirectoryName(update.UpdaterPath));
            Assert.Matches(@"^ObleLor\.Updater-.*\.exe$", Path.GetFileName(update.UpdaterPath));
            Assert.Equal(100, progress[^1].Percent);

            // The updater is given what StartUpdater gives it, with a target of the test's own.
            var folder = Directory.CreateTempSubdirectory().FullName;
            var target = Path.Combine(folder, "ObleLor.Launcher.exe");
            File.WriteAllText(target, "old launcher");

            // A hash that does not match the source must make the updater exit with a non-zero
            // code and leave the target as it was.
            Assert.NotEqual(0, RunUpdater(update.UpdaterPath, update.SourcePath, target, new string('0', 64)).ExitCode);
            Assert.Equal("old launcher", File.ReadAllText(target));

            Assert.Equal((0, "Wow.exe stand-in started with: \n"), RunUpdater(update.UpdaterPath, update.SourcePath, target, update.Sha256));
            Assert.Equal(NewLauncher, File.ReadAllBytes(target));
            Assert.False(File.Exists(update.SourcePath));
        }
        finally
        {
            // File.Delete does not throw for a missing file, so this cleanup also works after the
            // updater has removed the source.
            File.Delete(update.SourcePath);
            File.Delete(update.UpdaterPath);
        }
    }

    [Fact]
    public async Task SameVersionGivesNoUpdate()
    {
        // The test expects no update here, so it relies on 1.0.0 not being newer than the version
        // the service compares against.
        await using var portal = await StartPortalAsync("1.0.0");
        using var service = new LauncherSelfUpdateService(new LauncherApiClient());

        Assert.Null(await service.PrepareUpdateAsync(portal.Url + "/launcher/launcher-update.json",
            new ListProgress<LauncherUpdateProgress>(), CancellationToken.None));
    }

    [Fact]
    public async Task ServedFileWithAnotherHashIsRefusedAndLeavesNoPart()
    {
        await using var portal = await StartPortalAsync("1.0.2");
        // The file changes after the portal has started, so the signed hash still describes the
        // original while the served bytes, which are read per request, differ.
        var changed = NewLauncher.ToArray();
        changed[^2] = (byte)'!';
        portal.Write("update/ObleLor.Launcher.exe", changed);
        using var service = new LauncherSelfUpdateService(new LauncherApiClient());

        await Assert.ThrowsAsync<CryptographicException>(() => service.PrepareUpdateAsync(
            portal.Url + "/launcher/launcher-update.json", new ListProgress<LauncherUpdateProgress>(), CancellationToken.None));
        // No file named for this 1.0.2 update may remain beside the process path after the
        // refusal.
        Assert.Empty(Directory.EnumerateFiles(Path.GetDirectoryName(Environment.ProcessPath)!, ".ObleLor.Launcher-1.0.2.update*"));
    }
}
