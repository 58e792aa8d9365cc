using System.Numerics;
using DRADALIA.Core.Calendar;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Sky;

/// <summary>
/// The cloud patches: sprites at one height that drift on the weather's wind about the map's
/// middle; a patch that drifts past <see cref="Reach"/> comes back on the far side. Each carries its own alpha.
/// </summary>
public sealed class Clouds
{
    /// <summary>How far a patch drifts from the middle before it wraps.</summary>
    public const float Reach = 750f;

    /// <summary>The wind's metres per second in map coordinates; starts at the new game's wind.</summary>
    public Vector3 Wind { get; set; } = Weather.NewGameWind;

    private readonly SkyRecord _sky;
    private readonly Vector2[] _at;

    public Clouds(SkyRecord sky)
    {
        _sky = sky;
        _at = sky.Clouds.Select(c => new Vector2(c.X, c.Z)).ToArray();
    }

    /// <summary>Where a sprite is laid.</summary>
    public SkyPlacement Placement { get; set; }

    public IReadOnlyList<Vector2> Positions => _at;

    /// <summary>The wind's scale on each step.</summary>
    private const float WindScale = 4f;

    /// <summary>
    /// Advances the drift by the given number of ticks.
    /// </summary>
    public void Step(int ticks = 1)
    {
        var move = new Vector2(Wind.X, Wind.Z) * Cadence.PerTick(WindScale) * ticks;
        for (var i = 0; i < _at.Length; i++)
        {
            _at[i] += move;
            if (_at[i].Length() > Reach) _at[i] = move - _at[i];
        }
    }

    /// <summary>Adds a sprite for every patch in view, faded by the fog.</summary>
    public void Draw(List<SkySprite> sprites, Vector3 look, Vector3 color, ImageSize size, float fogTime = 0f)
    {
        var middle = SkyScreen.Middle;
        // the view's bearing on the horizontal plane
        var horizontal = MathF.Sqrt(look.X * look.X + look.Z * look.Z);
        if (horizontal == 0) return;
        var (southEast, southWest) = (look.X / horizontal, look.Z / horizontal);
        var shift = look.Y * 300f + middle.Y;
        for (var i = 0; i < _at.Length; i++)
        {
            var distance = _at[i].Length();
            if (distance == 0) continue;   // starts at the spot itself
            var toCamera = -_at[i] / distance;
            var near = 1 - distance / Reach;
            var image = _sky.CloudImages[_sky.Clouds[i].Image];
            var size2 = size(image);
            var top = -size2 * near * 0.5f;
            SkySprite patch;
            if (Placement == SkyPlacement.Projected)
            {
                var direction = Direction(toCamera, near);
                // a cloud that does not project onto the screen is skipped
                var patchLayout = SkyPatch.Lay(direction, new Vector2(toCamera.Y, toCamera.X), top, size2 * (near + 0.2f), look);
                var centre = SkyScreen.Project(direction, look);
                if (centre is null || patchLayout.At(0, 0) is not { } middleAt) continue;
                var (distribution, position) = (patchLayout, middleAt);
                patch = new SkySprite(image, position, near + 0.2f, color, 0, distribution);
            }
            else
            {
                if (toCamera.X * southWest + toCamera.Y * southEast <= 0) continue;   // behind the camera
                var position = new Vector2(
                    middle.X + 300f * (toCamera.X * southEast - toCamera.Y * southWest), shift - near * 240);
                patch = new SkySprite(image, position + top, near + 0.2f, color, 0, null);
            }
            var value = _sky.Clouds[i].Alpha;
            // fog fades the patches out
            var far = value * fogTime * 1.5f;
            var fog = far <= value ? MathF.Max(far, 0) : value;
            var alpha = ColorBytes.Single((value - fog) * MathF.Sqrt(near));
            sprites.Add(patch with { Alpha = alpha / 255f });
        }
    }

    /// <summary>
    /// The direction a patch is seen in: its bearing, raised by its nearness.
    /// </summary>
    public static Vector3 Direction(Vector2 toCamera, float near)
        => SkyScreen.Direction(toCamera.Y, toCamera.X, near * 240 / 300f);
}
