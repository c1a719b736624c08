// Stand-in for part of the MonoTorrent package (not served by the NuGet registry here). It has no
// peers: a manager checks the files on disk piece by piece, then fetches what is missing or bad
// from the torrent's web seed (url-list) over HTTP(S), checking each piece's SHA-1 before it
// counts. Peers, DHT, local peer discovery, port forwarding and fast resume are left out; their
// settings are taken and have no effect.
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace MonoTorrent.Client;

public enum FastResumeMode { Accurate }

public enum TorrentState { Stopped, Metadata, Hashing, FetchingHashes, Starting, Downloading, Seeding, Error }

public sealed class EngineSettingsBuilder
{
    public bool AllowPortForwarding { get; set; }
    public bool AllowLocalPeerDiscovery { get; set; }
    public bool AutoSaveLoadDhtCache { get; set; }
    public bool AutoSaveLoadFastResume { get; set; }
    public bool AutoSaveLoadMagnetLinkMetadata { get; set; }
    public string CacheDirectory { get; set; } = "";
    public FastResumeMode FastResumeMode { get; set; }
    public int MaximumConnections { get; set; }

    /// <summary>
    /// The properties set above are dropped: this stub returns an empty EngineSettings, unlike
    /// MonoTorrent, where ToSettings carries them into the engine's settings.
    /// </summary>
    public EngineSettings ToSettings() => new();
}

public sealed class EngineSettings;

public sealed class TorrentSettingsBuilder
{
    public bool AllowDht { get; set; }
    public bool AllowPeerExchange { get; set; }
    public bool CreateContainingDirectory { get; set; } = true;
    public int MaximumConnections { get; set; }
    public int UploadSlots { get; set; }

    /// <summary>
    /// Only CreateContainingDirectory is carried over. The DHT, peer exchange, connection and
    /// upload-slot values are dropped, unlike MonoTorrent, whose TorrentSettings keeps them.
    /// </summary>
    public TorrentSettings ToSettings() => new(CreateContainingDirectory);
}

public sealed record TorrentSettings(bool CreateContainingDirectory);

public sealed class ClientEngine : IDisposable
{
    private readonly List<TorrentManager> _managers = [];

    /// <summary>
    /// The settings are ignored in this stub, whereas MonoTorrent's engine runs with them.
    /// </summary>
    public ClientEngine(EngineSettings settings) { }

    public Task<TorrentManager> AddAsync(Torrent torrent, string savePath, TorrentSettings settings)
    {
        var manager = new TorrentManager(torrent,
            settings.CreateContainingDirectory && torrent.IsMultiFile ? Path.Combine(savePath, torrent.Name) : savePath);
        _managers.Add(manager);
        return Task.FromResult(manager);
    }

    public void Dispose()
    {
        foreach (var manager in _managers) manager.Dispose();
        _managers.Clear();
    }
}

public sealed record ManagerError(Exception Exception);

public sealed class ConnectionMonitor
{
    /// <summary>
    /// Bytes per second fetched from the web seed since the download began.
    /// </summary>
    public long DownloadRate { get; internal set; }
}

public sealed class TorrentManager : IDisposable
{
    private readonly Torrent _torrent;
    private readonly string _root;
    private readonly HttpClient _http = new();
    private CancellationTokenSource? _running;
    private Task? _work;
    private long _checkedBytes;

    internal TorrentManager(Torrent torrent, string root)
    {
        _torrent = torrent;
        _root = root;
    }

    public TorrentState State { get; private set; } = TorrentState.Stopped;
    public ManagerError? Error { get; private set; }
    public bool Complete { get; private set; }
    /// <summary>
    /// Only ever 0 or 1 here: it is 1 while pieces come from the web seed, unlike MonoTorrent,
    /// which counts connected peers.
    /// </summary>
    public int OpenConnections { get; private set; }
    public ConnectionMonitor Monitor { get; } = new();
    /// <summary>
    /// The share of the torrent's bytes that have passed their piece check, in percent.
    /// </summary>
    public double Progress => _torrent.Size == 0 ? 100 : Interlocked.Read(ref _checkedBytes) * 100.0 / _torrent.Size;

    /// <summary>
    /// The next start checks every piece on disk again, even after the torrent was complete.
    /// </summary>
    public Task SetNeedsHashCheckAsync()
    {
        Complete = false;
        return Task.CompletedTask;
    }

    public Task StartAsync()
    {
        if (State is not (TorrentState.Stopped or TorrentState.Error)) return Task.CompletedTask;
        Error = null;
        if (Complete)
        {
            State = TorrentState.Seeding;
            return Task.CompletedTask;
        }
        State = TorrentState.Hashing;
        _running = new CancellationTokenSource();
        var token = _running.Token;
        _work = Task.Run(() => RunAsync(token));
        return Task.CompletedTask;
    }

    public async Task StopAsync(TimeSpan timeout)
    {
        _running?.Cancel();
        if (_work is not null) await Task.WhenAny(_work, Task.Delay(timeout));
        OpenConnections = 0;
        State = TorrentState.Stopped;
    }

    public void Dispose()
    {
        _running?.Cancel();
        _http.Dispose();
    }

    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            Interlocked.Exchange(ref _checkedBytes, 0);
            var missing = new List<int>();
            for (var piece = 0; piece < _torrent.PieceCount; piece++)
            {
                token.ThrowIfCancellationRequested();
                var data = await ReadPieceAsync(piece, token);
                if (data is not null && Checks(piece, data)) Interlocked.Add(ref _checkedBytes, data.Length);
                else missing.Add(piece);
            }

            State = TorrentState.Downloading;
            // Empty files are in no piece, so they are only created.
            foreach (var path in _torrent.Files.Where(file => file.Length == 0).Select(LocalPath).Where(path => !File.Exists(path)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.Create(path).Dispose();
            }
            if (missing.Count > 0 && _torrent.HttpSeeds.Count == 0)
                throw new InvalidDataException("The torrent has no web seed to download from, and this client has no peers.");
            var clock = Stopwatch.StartNew();
            long downloaded = 0;
            foreach (var piece in missing)
            {
                OpenConnections = 1;
                var data = await DownloadPieceAsync(_torrent.HttpSeeds[0], piece, token);
                if (!Checks(piece, data))
                    throw new InvalidDataException($"Piece {piece} from the web seed failed its SHA-1 check.");
                await WritePieceAsync(piece, data, token);
                downloaded += data.Length;
                Interlocked.Add(ref _checkedBytes, data.Length);
                Monitor.DownloadRate = (long)(downloaded / Math.Max(clock.Elapsed.TotalSeconds, 0.001));
            }

            OpenConnections = 0;
            Monitor.DownloadRate = 0;
            Complete = true;
            State = TorrentState.Seeding;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception)
        {
            OpenConnections = 0;
            Error = new ManagerError(exception);
            State = TorrentState.Error;
        }
    }

    private bool Checks(int piece, byte[] data) =>
        SHA1.HashData(data).AsSpan().SequenceEqual(_torrent.PieceHashes.AsSpan(piece * 20, 20));

    /// <summary>
    /// The parts of the torrent's files that a piece covers, with where each lands in the piece.
    /// </summary>
    private IEnumerable<(TorrentFile File, long FileOffset, int PieceOffset, int Count)> Segments(int piece, out int length)
    {
        var start = (long)piece * _torrent.PieceLength;
        var end = Math.Min(start + _torrent.PieceLength, _torrent.Size);
        length = (int)(end - start);
        return _torrent.Files
            .Where(file => file.Length > 0 && file.Offset < end && file.Offset + file.Length > start)
            .Select(file =>
            {
                var from = Math.Max(start, file.Offset);
                var to = Math.Min(end, file.Offset + file.Length);
                return (file, from - file.Offset, (int)(from - start), (int)(to - from));
            })
            .ToList();
    }

    private string LocalPath(TorrentFile file) => Path.Combine(_root, file.Path.Replace('/', Path.DirectorySeparatorChar));

    private async Task<byte[]?> ReadPieceAsync(int piece, CancellationToken token)
    {
        var segments = Segments(piece, out var length);
        var data = new byte[length];
        foreach (var (file, fileOffset, pieceOffset, count) in segments)
        {
            var path = LocalPath(file);
            if (!File.Exists(path)) return null;
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (stream.Length < fileOffset + count) return null;
            stream.Position = fileOffset;
            await stream.ReadExactlyAsync(data.AsMemory(pieceOffset, count), token);
        }
        return data;
    }

    private async Task<byte[]> DownloadPieceAsync(string seed, int piece, CancellationToken token)
    {
        var segments = Segments(piece, out var length);
        var data = new byte[length];
        foreach (var (file, fileOffset, pieceOffset, count) in segments)
        {
            // A seed URL that ends in '/' is a folder: the torrent's name follows, and for a
            // multi-file torrent the file's path after it.
            var url = seed.EndsWith('/') ? seed + Uri.EscapeDataString(_torrent.Name) : seed;
            if (_torrent.IsMultiFile)
                url += "/" + string.Join('/', file.Path.Split('/').Select(Uri.EscapeDataString));
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Range = new RangeHeaderValue(fileOffset, fileOffset + count - 1);
            using var response = await _http.SendAsync(request, token);
            response.EnsureSuccessStatusCode();
            var body = await response.Content.ReadAsByteArrayAsync(token);
            if (body.Length != count)
                throw new InvalidDataException($"The web seed sent {body.Length} bytes of {file.Path} where {count} were asked for.");
            body.CopyTo(data, pieceOffset);
        }
        return data;
    }

    private async Task WritePieceAsync(int piece, byte[] data, CancellationToken token)
    {
        foreach (var (file, fileOffset, pieceOffset, count) in Segments(piece, out _))
        {
            var path = LocalPath(file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            stream.Position = fileOffset;
            await stream.WriteAsync(data.AsMemory(pieceOffset, count), token);
        }
    }
}
