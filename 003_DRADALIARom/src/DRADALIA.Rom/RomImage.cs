using System.Security.Cryptography;
using System.Text;

namespace DRADALIA.Rom;

/// <summary>What an N64 ROM's header says of it.</summary>
public sealed record RomHeader(string Name);

/// <summary>An N64 ROM whose bytes are no known version of the game.</summary>
public sealed class UnsupportedRomException(string sha1, RomHeader header)
    : Exception($"No version of the game DRADALIA knows has the SHA-1 {sha1}.")
{
    public string Sha1 { get; } = sha1;
    public RomHeader Header { get; } = header;
}

/// <summary>
/// The player's ROM, opened: its bytes in big-endian order, its header, and the version its
/// SHA-1 names, with that version's <see cref="RomLayout"/> to find the tables by.
/// </summary>
public sealed class RomImage
{
    private const int HeaderSize = 0x40;

    private readonly byte[] _data;

    private RomImage(byte[] data, RomHeader header, string sha1, RomVersion version)
    {
        _data = data;
        Header = header;
        Sha1 = sha1;
        Version = version;
    }

    public ReadOnlySpan<byte> Data => _data;
    public RomHeader Header { get; }
    /// <summary>The SHA-1 of the big-endian bytes, in lower-case hex.</summary>
    public string Sha1 { get; }
    public RomVersion Version { get; }
    public RomLayout Layout => Version.Layout;

    /// <summary>Reads a ROM in any of the three byte orders. Throws <see cref="InvalidDataException"/>
    /// for a file that isn't an N64 ROM, and <see cref="UnsupportedRomException"/> for one that is no
    /// known version.</summary>
    public static RomImage Load(string path)
    {
        var data = File.ReadAllBytes(path);
        if (data.Length < HeaderSize)
            throw new InvalidDataException($"It is {data.Length} bytes, shorter than an N64 ROM's header.");
        switch (Order(data))
        {
            case RomByteOrder.ByteSwapped:
                for (int i = 0; i + 1 < data.Length; i += 2) (data[i], data[i + 1]) = (data[i + 1], data[i]);
                break;
            case RomByteOrder.LittleEndian:
                for (int i = 0; i + 3 < data.Length; i += 4) Array.Reverse(data, i, 4);
                break;
        }
        var header = new RomHeader(Encoding.ASCII.GetString(data, 0x20, 20).TrimEnd('\0'));
        var sha1 = Convert.ToHexStringLower(SHA1.HashData(data));
        var version = RomVersions.FindBySha1(sha1) ?? throw new UnsupportedRomException(sha1, header);
        return new RomImage(data, header, sha1, version);
    }

    private static RomByteOrder Order(byte[] data) => (data[0], data[1], data[2], data[3]) switch
    {
        (0x80, 0x37, 0x12, 0x40) => RomByteOrder.BigEndian,
        (0x37, 0x80, 0x40, 0x12) => RomByteOrder.ByteSwapped,
        (0x40, 0x12, 0x37, 0x80) => RomByteOrder.LittleEndian,
        _ => throw new InvalidDataException("Its first bytes aren't an N64 ROM's."),
    };

    public ReadOnlySpan<byte> Slice(int offset, int length) =>
        offset >= 0 && length >= 0 && offset <= _data.Length - length
            ? _data.AsSpan(offset, length)
            : throw new InvalidDataException($"0x{offset:X}+0x{length:X} is past the end of the 0x{_data.Length:X}-byte ROM.");

    public ReadOnlySpan<byte> Table(CodeTable table) => Slice(Find(Layout.CodeTables, table));
    public ReadOnlySpan<byte> Table(DbTable table) => Slice(Find(Layout.DbTables, table));
    public ReadOnlySpan<byte> Table(RomStringTable table) => Slice(Find(Layout.StringTables, table));

    private ReadOnlySpan<byte> Slice(RomRange range) => Slice(range.Offset, range.Length);

    private RomRange Find<T>(IReadOnlyDictionary<T, RomRange> tables, T table) where T : notnull =>
        tables.TryGetValue(table, out var range) ? range
            : throw new NotSupportedException($"{Version.Name} has no verified location for the {table} table.");
}
