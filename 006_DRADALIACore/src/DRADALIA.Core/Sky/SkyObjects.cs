/*
 * Turns a sky record into the sprites to draw each frame. Draw works out the fraction of the day
 * from the tick count, or takes `shown` in its place. At night it lays the stars, using greys that
 * Twinkle refills; it always tries the sun and then the moon. Each body goes through Place, which
 * projects its direction through SkyScreen or uses the flat 300-pixel mapping, and a local Show
 * fades its alpha by fog and brightness. Placement is read on every call, so setting it changes
 * the next Draw.
 */
using System.Numerics;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Core.Calendar;
#pragma warning disable CS1591
namespace DRADALIA.Core.Sky;

/// <summary>
/// The sun, moon, and starry sky.
/// </summary>
public sealed class SkyObjects
{
    private SkyRecord _sky;
    private readonly byte[] _greys;
    public SkyObjects(SkyRecord sky)
    {
        _sky = sky;
        // One grey per star, all zero at first, so stars draw black until Twinkle runs at night.
        _greys = new byte[_sky.Stars.Count];
        // (-1, -1) means no sun has been placed yet; the value is kept while the sun is off
        // screen.
        SunMiddle = new Vector2(-1, -1);
    }
    public float MoonAzimuth => _sky.Moon.Azimuth;
    public Vector2 SunMiddle { get; private set; }
    public SkyPlacement Placement { get; set; }
    public IReadOnlyList<byte> Greys => _greys;
    public static bool Night(float timeOfDay)
     => GameClock.SunHeight(timeOfDay) is <= 0f or >= 180f;
    public void Twinkle(IRandom random, float timeOfDay)
    {
        if (!Night(timeOfDay)) return;
        for (var i = 0; i < _greys.Length; i++) _greys[i] = (byte)random.Range(160, 255);
    }
    public void Draw(List<SkySprite> sprites,
     uint time, Vector3 look, Vector3 sunColor, ImageSize size, float fogTime = 0, float brightness = 1,
     float? shown = null)
    {
        // 5184000 ticks make one day, so time 2592000 gives 0.5.
        var value = shown ?? time % 5184000 / (float)5184000;
        var height = GameClock.SunHeight(value);
        if (Night(value))
        {
            // Passed as `night`, this scales star alpha: at height -30, sin 30° = 0.5 halves it.
            var sineUp = MathF.Sin(Degrees.ToRadians(-height));
            for (var i = 0; i < _sky.Stars.Count; i++)
            {
                var star = _sky.Stars[i];
                var grey = _greys[i];
                Show(star, star.Image, star.Height, new Rgba(grey, grey, grey, star.Color.A),
                 2, sineUp);
            }
        }
        var sun = Show(_sky.Sun, _sky.Sun.Image, height, Bytes(sunColor, _sky.Sun.Color.A),
         1, null);
        if (sun is SkySprite at)
        {
            var s = size(_sky.Sun.Image);
            // Uses the patch centre when projected, otherwise the top-left plus half the scaled
            // image size.
            SunMiddle = at.Patch?.At(0.5f, 0.5f) ?? at.At + new Vector2(
             (int)s.X >> 1, (int)s.Y >> 1) * _sky.Sun.Scale;
        }
        Show(_sky.Moon, MoonImage(_sky.MoonPhases, time), GameClock.MoonHeight(value),
         _sky.Moon.Color, 1.5f, null, true);

        SkySprite? Show(SkyBody body, RecordId image, float height, Rgba color,
         float fogFade, float? night, bool moon = false)
        {
            if (Place(height, body.Azimuth, moon, look, Placement) is not Vector2 at)
             return null;
            SkyPatch? patch = null;
            if (Placement == SkyPlacement.Projected)
            {
                var (direction, plane) = Direction(height, body.Azimuth, moon);
                patch = SkyPatch.Lay(direction, plane, Vector2.Zero, size(image) * body.Scale,
                 look);
            }
            var high = (uint)color.A;
            var fade = high * fogTime * fogFade;
            // Keeps the fade between 0 and the colour's alpha: with alpha 200, fogTime 0.5 and
            // fogFade 1.5 the fade is 150, leaving 50.
            fade = fade <= high ? MathF.Max(fade, 0) : high;
            var alpha = high - (uint)fade;
            if (night is float grey) alpha = (uint)((byte)alpha * grey);
            var tint = new Vector3(color.R, color.G, color.B);
            if (brightness < 1)
            {
                tint = new Vector3(ColorBytes.Single(tint.X * brightness),
                 ColorBytes.Single(tint.Y * brightness), ColorBytes.Single(tint.Z * brightness));
                alpha = (uint)(alpha * brightness);
            }
            var sprite = new SkySprite(image, at, body.Scale, tint / 255f, (byte)alpha / 255f,
             patch);
            sprites.Add(sprite);
            return sprite;
        }
    }
    public static Vector2? Place(float height, float azimuth, bool moon, Vector3 look,
     SkyPlacement placement = SkyPlacement.Original)
    {
        var flat = MathF.Sqrt(look.X * look.X + look.Z * look.Z);
        // Looking straight up or down gives no heading, so nothing is placed.
        if (flat == 0) return null;
        float x = look.X / flat, y = look.Z / flat;
        if (placement == SkyPlacement.Projected)
         return SkyScreen.Project(Direction(height, azimuth, moon).Direction, look);
        var (c, d, e, f) = Angles(height, azimuth, moon);
        // Drops a body that is behind the look heading, or that lies beyond the top of the view in
        // the vertical plane.
        if (d * y + c * x <= 0 || f * flat - e * look.Y <= 0) return null;
        return new Vector2(d * x - c * y, f * look.Y + e * flat) * 300 + SkyScreen.Middle;
    }
    public static (Vector3 Direction, Vector2 Plane) Direction(float height, float azimuth,
     bool moon)
    {
        var (c, d, e, f) = Angles(height, azimuth, moon);
        return (SkyScreen.Direction(c, d, -e), new Vector2(c, d));
    }
    private static (float C, float D, float E, float F) Angles(float height, float azimuth,
     bool moon)
    {
        // Moves the moon sideways from its azimuth by up to 40 degrees, following the sine of its
        // height.
        var spin = moon ? MathF.Sin(Degrees.ToRadians(height)) * 40 : 0f;
        // Past 90 and before 270 the body crosses to the opposite side of the sky.
        var angle = height is <= 90 or >= 270 ? azimuth + spin : azimuth + 180 - spin;
        var (c, d) = MathF.SinCos(Degrees.ToRadians(angle));
        // Elevation is sin(height) × 90 degrees, so height 90 is straight up; Direction negates e
        // to make up positive.
        var (e, f) = MathF.SinCos(Degrees.ToRadians(
         -(MathF.Sin(Degrees.ToRadians(height)) * 90)));
        return (c, d, e, f);
    }
    public static RecordId MoonImage(MoonImages images, uint time)
     => GameClock.MoonPhase(time) switch
    {
        (0, _) => images.New, (1, true) => images.WaxingCrescent,
        (2, true) => images.FirstQuarter, (1, _) => images.WaningCrescent,
        (2, _) => images.ThirdQuarter, _ => images.Full
    };
    private static Rgba Bytes(Vector3 color, byte alpha)
     => new((byte)MathF.Round(color.X * 255), (byte)MathF.Round(color.Y * 255),
     (byte)MathF.Round(color.Z * 255), alpha);
}
