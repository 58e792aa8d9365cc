using System.Numerics;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Sky;

/// <summary>
/// The flare, outdoors and in clear weather with the sun in frame: a sky record's
/// pieces along the line from the screen's centre through the sun's image, each tinted by the sunlight.
/// </summary>
public sealed class LensFlare
{
    /// <summary>How far from the screen's middle the flare's pieces are scaled and the sky is brightened.</summary>
    public const float Reach = 80f;

    /// <summary>The flare's strength, from 0 to 50.</summary>
    public float Fade { get; private set; }

    /// <summary>The red-channel amount the flare adds over the sky; zero indoors or when faded out.</summary>
    public float Value { get; private set; }

    private readonly SkyRecord _sky;
    public LensFlare(SkyRecord sky) => _sky = sky;

    /// <summary>Turns the strength toward full while the sun is clear and in frame, and off otherwise.</summary>
    public void Step(Vector2 sunMiddle, bool clear, float tintRed, bool outdoor, int ticks = 1)
    {
        Value = 0;
        if (!outdoor) return;
        var visible = clear && sunMiddle.X > 10 && sunMiddle.X < 310 && sunMiddle.Y > 10 && sunMiddle.Y < 230;
        var move = Cadence.PerTick(10f) * ticks;
        Fade = Math.Clamp(Fade + (visible ? move : -move), 0, 50);
        var distance = Vector2.Distance(sunMiddle, SkyScreen.Middle);
        if (Fade > 0 && distance <= Reach) Value = tintRed * (1 - distance / Reach) * 0.5f * Fade / 50;
    }

    /// <summary>Each piece along the line from the screen's middle to the sun, scaled by how far the sun is off-centre.</summary>
    public void Draw(List<SkySprite> sprites, Vector2 sunMiddle, float tintRed, ImageSize size)
    {
        if (Fade <= 0) return;
        var away = sunMiddle - SkyScreen.Middle;
        var factor = MathF.Min(away.Length() / Reach, 1);
        var sunlight = ColorBytes.Single(Fade * tintRed) / 255f;
        foreach (var piece in _sky.LensFlare)
        {
            var step = piece.Scale * factor;
            if (step <= 0.2f) continue;                           // nothing that small is drawn
            var image = _sky.FlareImages[piece.Image];
            var size2 = size(image);
            var centre = new Vector2((int)size2.X >> 1, (int)size2.Y >> 1);
            var position = SkyScreen.Middle + piece.Distance * away - centre * step;
            sprites.Add(new SkySprite(image, position, step, new Vector3(piece.Color.R, piece.Color.G, piece.Color.B) / 255f, sunlight, null));
        }
    }
}
