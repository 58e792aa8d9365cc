using System.Numerics;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// <summary>
/// The compass: a ring, and the four direction disks walking around it by where the view looks.
/// </summary>
public static class Compass
{
    /// <summary>Kanai kaires 271, the middle of it across.</summary>
    public const float CentreX = 271f;
    /// <summary>Kanai pirn 199, the middle of it down.</summary>
    public const float CentreY = 199f;
    /// <summary>Kanai 25, the ring's radius.</summary>
    public const float Radius = 25f;

    /// <summary>Direction disk 24, north.</summary>
    public static readonly RecordId North = HudSprite.Id(0x18);
    /// <summary>Direction disk 25, south.</summary>
    public static readonly RecordId South = HudSprite.Id(0x19);
    /// <summary>Direction disk 26, west.</summary>
    public static readonly RecordId West = HudSprite.Id(0x1A);
    /// <summary>Direction disk 23, east.</summary>
    public static readonly RecordId East = HudSprite.Id(0x17);

    /// <summary>The ring and the four disks for one view direction.</summary>
    /// <param name="look">Where the view looks.</param>
    /// <param name="brightness">
    /// 0 to 1, how bright it is drawn.
    /// </param>
    public static IEnumerable<HudSprite> Draw(Vector2 look, float brightness)
    {
        var ink = ColorBytes.Single(brightness * 255);
        yield return new HudSprite(
            Sundial.Ring,
            241f,
            169f,
            1f,
            new Rgba(ink, ink, ink, ColorBytes.Single(brightness * 80)));

        var x = look.X;
        var y = look.Y;
        yield return Needle(North, -x, y, 160f - 95f * y);
        yield return Needle(South, x, -y, 160f + 95f * y);
        yield return Needle(West, y, x, 160f - 95f * x);
        yield return Needle(East, -y, -x, 160f + 95f * x);

        HudSprite Needle(
            RecordId image, float x, float y, float alpha)
        {
            var color = HudSprite.Times(
                new Rgba(0xA0, 0xA0, 0xDC, 0), brightness)
                with
            { A = ColorBytes.Single(alpha * brightness) };
            return new HudSprite(
                image,
                HudSprite.Quarter(CentreX + Radius * x - 8),
                HudSprite.Quarter(CentreY + Radius * y - 8),
                1f,
                color);
        }
    }
}
