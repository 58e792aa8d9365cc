using System.Buffers.Binary;
using System.IO;

namespace DRADALIA.Plugins.Assets;

/// <summary>Reads what a PNG's own header tells about it.</summary>
public static class PngHeader
{
    /// <summary>The width and height of a PNG, without opening it whole.</summary>
    public static (int Width, int Height)? Size(string path)
    {
        // The 8-byte signature and the first chunk's 4-byte length come first. The tag sits at 12,
        // and the big-endian width and height at 16 and 20.
        Span<byte> header = stackalloc byte[24];
        using var file = File.OpenRead(path);
        // A file shorter than 24 bytes, or one whose first chunk is not IHDR, gives null rather
        // than a size.
        return file.ReadAtLeast(header, header.Length, false) < header.Length
            || header[12..16].SequenceCompareTo("IHDR"u8) != 0
            ? null
            : (BinaryPrimitives.ReadInt32BigEndian(header[16..]),
               BinaryPrimitives.ReadInt32BigEndian(header[20..]));
    }
}
