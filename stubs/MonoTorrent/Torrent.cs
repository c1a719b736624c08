// Stand-in for part of the MonoTorrent package (not served by the NuGet registry here): loading a
// v1 .torrent file and reading a magnet link, with only the members the launcher calls.
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using MonoTorrent.BEncoding;

namespace MonoTorrent;

/// <summary>
/// A file of the torrent: its path inside the torrent (parts joined by '/'), its length, and where
/// it starts in the torrent's stream of bytes.
/// </summary>
public sealed record TorrentFile(string Path, long Length, long Offset);

public sealed class Torrent
{
    public required string Name { get; init; }
    public required IList<TorrentFile> Files { get; init; }
    public required InfoHashes InfoHashes { get; init; }
    /// <summary>
    /// The web seeds of the torrent's url-list.
    /// </summary>
    public required IList<string> HttpSeeds { get; init; }
    public required int PieceLength { get; init; }
    public required byte[] PieceHashes { get; init; }
    public bool IsMultiFile { get; init; }
    public long Size => Files.Sum(file => file.Length);
    public int PieceCount => PieceHashes.Length / 20;

    public static Torrent Load(byte[] data)
    {
        // The top-level dictionary is walked by hand so that the info dictionary's raw bytes,
        // which the v1 info hash is taken over, are known.
        if (data is not [(byte)'d', ..]) throw new FormatException("A torrent file is a bencoded dictionary.");
        var reader = new BEncodedReader(data, 1);
        Dictionary<string, object>? info = null;
        byte[] infoHash = [];
        var seeds = new List<string>();
        while (reader.Peek() != (byte)'e')
        {
            var key = reader.ReadText();
            var start = reader.Position;
            var value = reader.Read();
            if (key == "info" && value is Dictionary<string, object> dictionary)
            {
                info = dictionary;
                infoHash = SHA1.HashData(data.AsSpan(start, reader.Position - start));
            }
            else if (key == "url-list")
            {
                seeds.AddRange((value as List<object> ?? [value]).OfType<byte[]>().Select(Encoding.UTF8.GetString));
            }
        }
        if (info is null) throw new FormatException("The torrent file has no info dictionary.");

        var name = Encoding.UTF8.GetString((byte[])info["name"]);
        var files = new List<TorrentFile>();
        long offset = 0;
        var multiFile = info.TryGetValue("files", out var list);
        if (multiFile)
        {
            foreach (var entry in (List<object>)list!)
            {
                var file = (Dictionary<string, object>)entry;
                var path = string.Join('/', ((List<object>)file["path"]).Cast<byte[]>().Select(Encoding.UTF8.GetString));
                files.Add(new TorrentFile(path, (long)file["length"], offset));
                offset += (long)file["length"];
            }
        }
        else
        {
            files.Add(new TorrentFile(name, (long)info["length"], 0));
        }

        return new Torrent
        {
            Name = name,
            Files = files,
            InfoHashes = new InfoHashes(new InfoHash(infoHash)),
            HttpSeeds = seeds,
            PieceLength = (int)(long)info["piece length"],
            PieceHashes = (byte[])info["pieces"],
            IsMultiFile = multiFile,
        };
    }
}

public sealed record InfoHashes(InfoHash V1OrV2);

public sealed class InfoHash(byte[] hash) : IEquatable<InfoHash>
{
    private readonly byte[] _hash = hash;

    public string ToHex() => Convert.ToHexString(_hash);

    public bool Equals(InfoHash? other) => other is not null && _hash.AsSpan().SequenceEqual(other._hash);
    public override bool Equals(object? obj) => Equals(obj as InfoHash);
    public override int GetHashCode() => BitConverter.ToInt32(_hash, 0);
    public static bool operator ==(InfoHash? left, InfoHash? right) => left?.Equals(right) ?? right is null;
    public static bool operator !=(InfoHash? left, InfoHash? right) => !(left == right);
}

public sealed class MagnetLink
{
    public required InfoHashes InfoHashes { get; init; }

    /// <summary>
    /// Reads the v1 info hash from an xt=urn:btih: parameter in hex; other forms are refused.
    /// </summary>
    public static bool TryParse(string uri, [NotNullWhen(true)] out MagnetLink? magnetLink)
    {
        magnetLink = null;
        if (!uri.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase)) return false;
        foreach (var parameter in uri["magnet:?".Length..].Split('&'))
        {
            var value = Uri.UnescapeDataString(parameter);
            if (!value.StartsWith("xt=urn:btih:", StringComparison.OrdinalIgnoreCase)) continue;
            var hex = value["xt=urn:btih:".Length..];
            if (hex.Length != 40 || !hex.All(Uri.IsHexDigit)) return false;
            magnetLink = new MagnetLink { InfoHashes = new InfoHashes(new InfoHash(Convert.FromHexString(hex))) };
            return true;
        }
        return false;
    }
}
