// Stand-in for part of the MonoTorrent package (not served by the NuGet registry here): the
// bencode reader that Torrent.Load uses.
using System.Text;

namespace MonoTorrent.BEncoding;

/// <summary>
/// Reads bencoded values: numbers as long, strings as byte[], lists as List&lt;object&gt; and
/// dictionaries as Dictionary&lt;string, object&gt;.
/// </summary>
public sealed class BEncodedReader(byte[] data, int position = 0)
{
    public int Position { get; private set; } = position;

    public object Read()
    {
        switch (Peek())
        {
            case (byte)'i':
                Position++;
                return long.Parse(ReadUntil((byte)'e'));
            case (byte)'l':
                Position++;
                var list = new List<object>();
                while (Peek() != (byte)'e') list.Add(Read());
                Position++;
                return list;
            case (byte)'d':
                Position++;
                var dictionary = new Dictionary<string, object>(StringComparer.Ordinal);
                while (Peek() != (byte)'e') dictionary[ReadText()] = Read();
                Position++;
                return dictionary;
            default:
                var length = int.Parse(ReadUntil((byte)':'));
                if (length < 0 || Position + length > data.Length)
                    throw new FormatException("Bencoded string runs past the end of the data.");
                var bytes = data[Position..(Position + length)];
                Position += length;
                return bytes;
        }
    }

    public string ReadText() => Read() is byte[] bytes
        ? Encoding.UTF8.GetString(bytes)
        : throw new FormatException("Expected a bencoded string.");

    public byte Peek() => Position < data.Length
        ? data[Position]
        : throw new FormatException("Bencoded data ends early.");

    private string ReadUntil(byte terminator)
    {
        var end = Array.IndexOf(data, terminator, Position);
        if (end < 0) throw new FormatException("Bencoded data ends early.");
        var text = Encoding.ASCII.GetString(data, Position, end - Position);
        Position = end + 1;
        return text;
    }
}
