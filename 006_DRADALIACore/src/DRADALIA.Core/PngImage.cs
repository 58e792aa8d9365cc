using System.IO;
using BigGustave;

namespace DRADALIA.Core;

/// <summary>A PNG read whole: its size and its pixels, four bytes each, row by row.</summary>
public sealed record PngImage(int Width, int Height, byte[] Rgba)
{
    public static PngImage Read(string path)
    {
        using FileStream file = File.OpenRead(path);
        Png png = Png.Open(file);
        var rgba = new byte[png.Width * png.Height * 4];
        for (int y = 0, i = 0; y < png.Height; y++)
            for (int x = 0; x < png.Width; x++, i += 4)
            {
                Pixel p = png.GetPixel(x, y);
                (rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]) = (p.R, p.G, p.B, p.A);
            }
        return new PngImage(png.Width, png.Height, rgba);
    }
}
