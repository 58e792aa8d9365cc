using System;
using System.Buffers.Binary;

namespace DRADALIA.Rom.Graphics;

/// <summary>RGBA8 pixels, top row first.</summary>
/// <param name="Pixels">width × height × 4 bytes.</param>
public sealed record RgbaImage(int Width, int Height, byte[] Pixels)
{
    public RgbaImage(int width, int height) : this(width, height, new byte[width * height * 4]) { }
}

/// <summary>
/// Texel formats, for turning RDP texture data into checkable pixels.
/// </summary>
public static class Texels
{
    /// <summary>
    /// Decodes a width × height region, reading rows rowStride apart starting at offset 0.
    /// A palette is needed for the CI formats; its entries are 16-bit RGBA.
    /// </summary>
    /// <param name="tmemInterleaved">
    /// Odd rows have their words swapped, as they are laid out in TMEM.
    /// </param>
    public static RgbaImage Decode(TexelFormat format, ReadOnlySpan<byte> data,
        int width, int height, int rowStride, ReadOnlySpan<ushort> palette = default,
        bool tmemInterleaved = false)
    {
        if (palette.Length < format.PaletteSize()) throw new ArgumentException(
            $"{format} needs {format.PaletteSize()} palette entries.", nameof(palette));
        int wordBytes = (width * format.BitsPerTexel() + 7) / 8;
        int needed = tmemInterleaved ? rowStride * height : rowStride * (height - 1) + wordBytes;
        if (rowStride < wordBytes || data.Length < needed)
            throw new ArgumentException($"{width}x{height} {format} doesn't fit in {data.Length} bytes at stride {rowStride}.");

        int lineBytes = format == TexelFormat.Rgba32 ? 8 : 4;
        if (tmemInterleaved && height > 1 && rowStride % (lineBytes * 2) != 0)
            throw new ArgumentException(
                $"A TMEM-ordered {format} row stride must be a multiple of {lineBytes * 2}.");

        var image = new RgbaImage(width, height);
        var dest = image.Pixels.AsSpan();
        for (var y = 0; y < height; y++)
        {
            var row = data.Slice(y * rowStride, Math.Min(rowStride, data.Length - y * rowStride));
            // Odd rows are swapped in units of lineBytes.
            int xor = tmemInterleaved && (y & 1) == 1 ? lineBytes : 0;
            for (var x = 0; x < width; x++)
                DecodeTexel(format, row, x, xor, palette, dest.Slice((y * width + x) * 4, 4));
        }
        return image;
    }

    private static void DecodeTexel(TexelFormat format, ReadOnlySpan<byte> row, int x,
        int xor, ReadOnlySpan<ushort> palette, Span<byte> rgba)
    {
        switch (format)
        {
            case TexelFormat.Rgba16:
                Rgba16(BinaryPrimitives.ReadUInt16BigEndian(row[(x * 2 ^ xor)..]), rgba);
                break;
            case TexelFormat.Rgba32:
                row.Slice(x * 4 ^ xor, 4).CopyTo(rgba);
                break;
            case TexelFormat.Ia16:
                var o = x * 2 ^ xor;
                Gray(row[o], row[o + 1], rgba);
                break;
            case TexelFormat.Ia8:
                var b = row[x ^ xor];
                // I has 4 bits, A 4; expand to 0..255.
                Gray((byte)((b >> 4) * 17), (byte)((b & 0xF) * 17), rgba);
                break;
            case TexelFormat.Ia4:
                var nib = Nibble(row, x, xor);
                var i = nib >> 1 & 7;
                Gray((byte)(i << 5 | i << 2 | i >> 1), (byte)((nib & 1) * 255), rgba);
                break;
            case TexelFormat.I8:
                var v = row[x ^ xor]; Gray(v, v, rgba);
                break;
            case TexelFormat.I4:
                var n = (byte)(Nibble(row, x, xor) * 17);
                Gray(n, n, rgba);
                break;
            case TexelFormat.Ci8:
                Rgba16(palette[row[x ^ xor]], rgba);
                break;
            case TexelFormat.Ci4:
                Rgba16(palette[Nibble(row, x, xor)], rgba);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(format));
        }
    }

    // 4-bit texels: the high one comes first.
    private static int Nibble(ReadOnlySpan<byte> row, int x, int xor)
    {
        var b = row[x >> 1 ^ xor];
        return (x & 1) == 0 ? b >> 4 : b & 0xF;
    }

    private static void Rgba16(ushort v, Span<byte> rgba)
    {
        rgba[0] = Expand5(v >> 11);
        rgba[1] = Expand5(v >> 6);
        rgba[2] = Expand5(v >> 1);
        rgba[3] = (byte)((v & 1) * 255);
    }

    // 5 bits to 8, with the low bits repeated so 0x1F is 255 rather than 248.
    private static byte Expand5(int v)
    {
        v &= 31;
        return (byte)(v << 3 | v >> 2);
    }

    private static void Gray(byte i, byte a, Span<byte> rgba)
    {
        rgba[0] = rgba[1] = rgba[2] = i;
        rgba[3] = a;
    }

    /// <summary>Big-endian 16-bit words.</summary>
    public static ushort[] ReadPalette(ReadOnlySpan<byte> data, int count)
    {
        var palette = new ushort[count];
        for (var i = 0; i < count; i++) palette[i] = BinaryPrimitives.ReadUInt16BigEndian(data[(i * 2)..]);
        return palette;
    }
}
