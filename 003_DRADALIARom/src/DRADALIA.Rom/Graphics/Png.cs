namespace DRADALIA.Rom.Graphics;

/// <summary>Writes decoded images as the PNG assets of the base plugin.</summary>
public static class Png
{
    public static byte[] Encode(RgbaImage image)
    {
        var png = BigGustave.PngBuilder.Create(image.Width, image.Height, true);
        var p = image.Pixels;
        for (int y = 0, i = 0; y < image.Height; y++)
            for (int x = 0; x < image.Width; x++, i += 4)
                png.SetPixel(new BigGustave.Pixel(p[i], p[i + 1], p[i + 2], p[i + 3], false), x, y);
        return png.Save();
    }
}
