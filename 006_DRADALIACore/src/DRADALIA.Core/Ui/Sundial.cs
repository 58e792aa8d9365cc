using DRADALIA.Core.Calendar;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// <summary>
/// The sundial at the bottom left: the ring the compass shares, with the sun, and outdoors the
/// moon, walking around it with the time of day.
/// </summary>
public static class Sundial
{
    public const float CentreX = 49f;
    public const float CentreY = 199f;
    public const float Radius = 25f;

    /// <summary>The ring, the one the compass and the battle radar draw.</summary>
    public static readonly RecordId Ring = HudSprite.Id(27);
    public static readonly RecordId Sun = HudSprite.Id(0x15);
    public static readonly RecordId Moon = HudSprite.Id(0x16);

    /// <summary>The dial at <paramref name="time"/> on the game clock, <paramref name="brightness"/> 0 to 1.</summary>
    public static IEnumerable<HudSprite> Draw(uint time, float brightness, bool sunAndMoon)
    {
        var ink = ColorBytes.Single(brightness * 255);
        yield return new HudSprite(Ring, CentreX - 30f, CentreY - 30f, 1f,
            new Rgba(ink, ink, ink, ColorBytes.Single(brightness * 80)));

        float timeOfDay = time % GameClock.Day / (float)GameClock.Day;
        var color = new Rgba(ink, ink, ink, ink);
        yield return Disk(Sun, GameClock.SunHeight(timeOfDay), color);
        if (sunAndMoon) yield return Disk(Moon, GameClock.MoonHeight(timeOfDay), color);
    }

    /// <summary>A disk on the ring at <paramref name="height"/> degrees, 0 at the east, 90 overhead.</summary>
    private static HudSprite Disk(RecordId image, float height, Rgba color)
    {
        (float sin, float cos) = MathF.SinCos(Degrees.ToRadians(height));
        return new HudSprite(image,
            HudSprite.Quarter(CentreX + Radius * cos - 8),
            HudSprite.Quarter(CentreY - Radius * sin - 8),
            1f, color);
    }
}
