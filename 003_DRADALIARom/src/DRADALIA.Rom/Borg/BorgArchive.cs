namespace DRADALIA.Rom.Borg;

using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using global::DRADALIA.Rom.Compression;

/// <summary>One 16-byte <c>Borg_List</c> row: a resource's stored size, original size, and place in
/// <c>Borg_Archive</c>.</summary>
public readonly record struct BorgListing(int Index, BorgType Type, BorgCompression Compression, int CompressedSize, int UncompressedSize, int Offset);

public enum BorgCompression : short
{
    None = 0,
    Lzo1x = 1,
    Lzb = 2,
}

public enum BorgType : short
{
    Gen = 0,
    Texture = 1,
    Geometry = 2,
    Camera = 3,
    Light = 4,
    Scene = 5,
    Animation = 6,
    Actor = 7,
    UiImage = 8,
    MapChunk = 9,
    CollisionMaterial = 10,
    Sample = 11,
    Sequence = 12,
    Dialogue = 13,
    GameState = 14,
}

/// <summary>The BORG archive's index (<c>Borg_List</c>): its entries and the bytes they're
/// filed between, back to back. Everything the game is made of — models, worlds, dialogue, story
/// scripts, sounds, instruments — is one of these.</summary>
public sealed class BorgArchive
{
    private const int HeaderSize = 8;       // Count + ArchiveSize
    private const int EntrySize = 16;

    private readonly RomImage _rom;
    private readonly int _archiveSize;

    private BorgArchive(RomImage rom, int archiveSize, BorgListing[] listings)
    {
        _rom = rom;
        _archiveSize = archiveSize;
        Listings = listings;
    }

    public IReadOnlyList<BorgListing> Listings { get; }
    public int Count => Listings.Count;

    public static BorgArchive Open(RomImage rom)
    {
        var layout = rom.Layout;
        var archive = rom.Slice(layout.BorgList, HeaderSize);
        var count = BinaryPrimitives.ReadInt32BigEndian(archive);
        var archiveSize = BinaryPrimitives.ReadInt32BigEndian(archive[4..]);
        // The archive lies just before Borg_List, so its size must equal the gap between the two.
        if (archiveSize != layout.BorgList - layout.BorgArchive)
            throw new InvalidDataException(
                $"Borg_List says the archive is 0x{archiveSize:X} bytes, but the layout puts it at 0x{layout.BorgList - layout.BorgArchive:X}.");
        // This is checked before count is used to size the entry table.
        if (count < 0)
            throw new InvalidDataException($"Borg_List has a negative entry count ({count}).");

        var table = rom.Slice(layout.BorgList + HeaderSize, count * EntrySize);
        var listings = new BorgListing[count];
        for (var i = 0; i < count; i++)
        {
            var e = table.Slice(i * EntrySize, EntrySize);
            var listing = new BorgListing(
                i,
                (BorgType)BinaryPrimitives.ReadInt16BigEndian(e),
                (BorgCompression)BinaryPrimitives.ReadInt16BigEndian(e[2..]),
                BinaryPrimitives.ReadInt32BigEndian(e[4..]),
                BinaryPrimitives.ReadInt32BigEndian(e[8..]),
                BinaryPrimitives.ReadInt32BigEndian(e[12..]));
            Validate(listing, archiveSize);
            listings[i] = listing;
        }
        return new BorgArchive(rom, archiveSize, listings);
    }

    /// <summary>The resource's bytes as stored, with whatever compression it has.</summary>
    public ReadOnlySpan<byte> ReadStored(int index)
    {
        var listing = Listings[index];
        // Offsets count from the start of Borg_Archive, not from the start of the ROM.
        return _rom.Slice(_rom.Layout.BorgArchive + listing.Offset, listing.CompressedSize);
    }

    /// <summary>The resource's original bytes.</summary>
    public byte[] Read(int index)
    {
        var listing = Listings[index];
        var stored = ReadStored(index);
        // Validate has already made the two sizes equal, so the stored bytes are the whole
        // resource.
        if (listing.Compression == BorgCompression.None)
            return stored.ToArray();

        var output = new byte[listing.UncompressedSize];
        // Validate lets through only defined compressions, so anything that isn't Lzb is Lzo1x.
        var result = listing.Compression == BorgCompression.Lzb
            ? Lzb.Decompress(stored, output)
            : Lzo1x.Decompress(stored, output);

        // The stored bytes may end in fewer than eight bytes of zero padding. Anything
        // else left over means we read the wrong bytes — fail here, not three bytes into a model.
        var rest = stored[result.BytesRead..];
        // The decompressor has to fill the output exactly. For example, five trailing zero bytes
        // pass, but eight zeros fail, and so does any non-zero byte.
        if (result.BytesWritten != output.Length || rest.Length >= 8 || rest.ContainsAnyExcept((byte)0))
            throw new DecompressionException(
                $"Borg {index}: read {result.BytesRead}/{stored.Length} bytes and wrote {result.BytesWritten}/{output.Length}.");
        return output;
    }

    private static void Validate(BorgListing l, int archiveSize)
    {
        if (!Enum.IsDefined(l.Type))
            throw new InvalidDataException($"Borg {l.Index} has unknown type {(short)l.Type}.");
        if (!Enum.IsDefined(l.Compression))
            throw new InvalidDataException($"Borg {l.Index} has unknown compression {(short)l.Compression}.");
        // Comparing Offset with archiveSize - CompressedSize can't overflow, because
        // CompressedSize is already known to be non-negative. Offset + CompressedSize could
        // overflow.
        if (l.CompressedSize < 0 || l.UncompressedSize < 0 || l.Offset < 0 || l.Offset > archiveSize - l.CompressedSize)
            throw new InvalidDataException($"Borg {l.Index} (0x{l.Offset:X}+0x{l.CompressedSize:X}) falls outside the 0x{archiveSize:X}-byte archive.");
        // An uncompressed entry is read as CompressedSize bytes and returned as is, so the sizes
        // must agree.
        if (l.Compression == BorgCompression.None && l.CompressedSize != l.UncompressedSize)
            throw new InvalidDataException($"Borg {l.Index} is uncompressed but its two sizes differ.");
    }
}
