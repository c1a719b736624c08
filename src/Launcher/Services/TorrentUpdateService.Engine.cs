using System.IO;
using MonoTorrent;
using MonoTorrent.Client;

namespace ObleLor.Launcher.Services;

public sealed partial class TorrentUpdateService : IAsyncDisposable
{
    // Only one engine and manager are kept; StopAsync clears both.
    private ClientEngine? _engine;
    private TorrentManager? _manager;

    private static void EnsureAvailableSpace(string gamePath, Torrent torrent)
    {
        // Bytes already on disk count toward the file they belong to, so an update that rewrites
        // a few pieces of an installed client asks for little space.
        var root = Path.GetFullPath(gamePath);
        var needed = torrent.Files.Sum(file =>
        {
            var path = Path.Combine(root, file.Path.Replace('/', Path.DirectorySeparatorChar));
            return Math.Max(0, file.Length - (File.Exists(path) ? new FileInfo(path).Length : 0));
        });
        var drive = new DriveInfo(Path.GetPathRoot(root)!);
        if (drive.AvailableFreeSpace < needed)
            throw new IOException($"Недостаточно места на диске {drive.Name}: нужно {needed / 1048576} МБ, свободно {drive.AvailableFreeSpace / 1048576} МБ.");
    }
}
