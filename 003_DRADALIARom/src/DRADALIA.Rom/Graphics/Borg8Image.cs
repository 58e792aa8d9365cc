/*
 * Wraps an image blob that has a 16-byte big-endian header, an optional palette and a bitmap, and
 * keeps the whole byte array for later decoding. Parse reads and checks the header so that the
 * bitmap, and the palette if the format has one, lie inside the data. Decode then passes the
 * stored offsets, the texel format and the row stride to the shared texel decoder. ToTexelFormat
 * maps each image format onto the decoder's texel format.
 */
using System.Buffers.Binary;

namespace DRADALIA.Rom.Graphics;

public sealed class Borg8Image
{
    public const int HeaderSize = 0x10;

    private readonly byte[] _data;

    private Borg8Image(byte[] data, Borg8Format format, int width, int height, int paletteOffset, int bitmapOffset)
    {
        _data = data;
        Format = format; Width = width; Height = height; PaletteOffset = paletteOffset; BitmapOffset = bitmapOffset;
    }

    public Borg8Format Format { get; }
    public int Width { get; }
    public int Height { get; }
    public int PaletteOffset { get; }
    public int BitmapOffset { get; }
    public TexelFormat TexelFormat => ToTexelFormat(Format);

    // Bitmap rows are whole bytes, even when a width isn't.
    private int RowBytes => (Width * TexelFormats.BitsPerTexel(TexelFormat) + 7) / 8;

    public static Borg8Image Parse(byte[] data)
    {
        if (data.Length < HeaderSize)
            throw new InvalidDataException($"A Borg8 is at least 0x{HeaderSize:X} bytes, not {data.Length}.");

        Span<byte> span = data;
        // The header holds the format at 0, the width at 2 and the height at 4, all 16-bit, then
        // the palette offset at 8 and the bitmap offset at 12, both 32-bit; bytes 6 and 7 are not
        // read.
        var format = (Borg8Format)BinaryPrimitives.ReadUInt16BigEndian(span);
        int width = BinaryPrimitives.ReadUInt16BigEndian(span[2..]);
        int height = BinaryPrimitives.ReadUInt16BigEndian(span[4..]);
        uint paletteOffset = BinaryPrimitives.ReadUInt32BigEndian(span[8..]);
        uint bitmapOffset = BinaryPrimitives.ReadUInt32BigEndian(span[12..]);
        if (!Enum.IsDefined(format)) throw new InvalidDataException($"Unknown Borg8 format {(ushort)format}.");
        if (width == 0 || height == 0) throw new InvalidDataException($"Empty {width}x{height} image.");

        var texel = ToTexelFormat(format);
        int paletteBytes = TexelFormats.PaletteSize(texel) * 2;
        // This is computed in long so that a large offset plus size cannot wrap. Each row is
        // rounded up to whole bytes, so a width of 5 at 4 bits per texel needs (20 + 7) / 8 = 3
        // bytes per row.
        long bitmapEnd = bitmapOffset + (width * TexelFormats.BitsPerTexel(texel) + 7) / 8L * height;
        if (bitmapOffset < HeaderSize || bitmapEnd > data.Length)
            throw new InvalidDataException($"The {width}x{height} {format} bitmap at 0x{bitmapOffset:X} overruns the 0x{data.Length:X}-byte Borg.");
        // Palette entries take 2 bytes each, and the palette is only checked when the format has
        // one.
        if (paletteBytes > 0 && (paletteOffset < HeaderSize || (long)paletteOffset + paletteBytes > data.Length))
            throw new InvalidDataException($"The palette at 0x{paletteOffset:X} overruns the 0x{data.Length:X}-byte Borg.");

        // A palette offset of 0 means there is no palette, and Decode depends on this; the header
        // check already rules out a real palette at offset 0.
        return new(data, format, width, height, paletteBytes > 0 ? (int)paletteOffset : 0, (int)bitmapOffset);
    }

    public ReadOnlySpan<byte> Bitmap => _data.AsSpan(BitmapOffset, RowBytes * Height);

    public RgbaImage Decode()
    {
        ushort[] palette = PaletteOffset == 0 ? [] : Texels.ReadPalette(_data.AsSpan(PaletteOffset), TexelFormats.PaletteSize(TexelFormat));
        return Texels.Decode(TexelFormat, _data.AsSpan(BitmapOffset), Width, Height, RowBytes, palette, false);
    }

    /// <summary>
    /// Parse checks Enum.IsDefined before it calls this method, so the throw can only be reached by
    /// a direct call with an undefined value.
    /// </summary>
    public static TexelFormat ToTexelFormat(Borg8Format format) => format switch
    {
        Borg8Format.Rgba32 => TexelFormat.Rgba32,
        Borg8Format.Rgba16 => TexelFormat.Rgba16,
        Borg8Format.Ia16 => TexelFormat.Ia16,
        Borg8Format.Ci8 => TexelFormat.Ci8,
        Borg8Format.Ia8 => TexelFormat.Ia8,
        Borg8Format.I8 => TexelFormat.I8,

        Borg8Format.Ci4 => TexelFormat.Ci4,
        Borg8Format.Ia4 => TexelFormat.Ia4,
        Borg8Format.I4 => TexelFormat.I4,
        _ => throw new ArgumentOutOfRangeException(nameof(format)),
    };
}
