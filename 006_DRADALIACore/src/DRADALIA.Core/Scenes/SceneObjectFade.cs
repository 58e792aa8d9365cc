using System.Numerics;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Scenes;

/// <summary>
/// The opacity of each lod of a scene object: culled by its radius, faded by the camera's cone
/// and by the aim line, and split across its lods by the distance from the focus.
/// </summary>
public static class SceneObjectFade
{
    /// <summary>How far the band round the aim line reaches, per unit of distance short of the aim.</summary>
    public const double BetweenWidth = 0.35;

    /// <summary>The opacity left to an object on the aim line itself.</summary>
    public const byte BetweenAlpha = 96;

    /// <param name="range">The object distance setting; the original's when none is given.</param>
    public static void Alphas(SceneObject o, Vector3 origin, in SceneView view, Span<byte> alphas, ObjectDistance? range = null)
    {
        range ??= ObjectDistance.Original;
        alphas.Clear();
        var position = origin + o.Position;
        var distance = Vector3.Distance(view.Focus, position);
        var radius = o.Radius * range.Scale;
        if (distance >= radius)
        {
            // Outside the radius that culls the whole object.
            return;
        }

        var viewAlpha = ViewAlpha(new(position.X, position.Z), distance, radius, o.Flags, in view);
        if (viewAlpha == 0)
        {
            return;
        }

        var modelCount = Math.Min(Math.Min(o.Lods, o.Models.Count), alphas.Length);
        if (range.NearestDetail)
        {
            // Only the nearest lod with a mesh in it, drawn wherever any of the lods would be.
            var first = -1;
            byte nearest = 0;
            for (var i = 0; i < modelCount; ++i)
            {
                if (!o.Models[i].Empty)
                {
                    first = first < 0 ? i : first;
                    nearest = Math.Max(nearest, Level(o, i, distance, range));
                }
            }

            if (first >= 0)
            {
                alphas[first] = Math.Min(viewAlpha, nearest);
            }

            return;
        }

        for (var i = 0; i < modelCount; ++i)
        {
            alphas[i] = Math.Min(viewAlpha, Level(o, i, distance, range));
        }
    }

    static byte Level(SceneObject o, int i, float distance, ObjectDistance range)
        => LevelAlpha(distance, i == 0 ? 0 : Boundary(o, i - 1, range), Boundary(o, i, range));

    /// <summary>
    /// Where a lod stops: its own <c>DrawDistance</c>, scaled by the setting, except for an empty lod
    /// followed by a mesh, which keeps its own distance.
    /// </summary>
    static float Boundary(SceneObject o, int i, ObjectDistance range)
    {
        var empty = o.Models[i].Empty && i + 1 < o.Models.Count && !o.Models[i + 1].Empty;
        return o.Models[i].DrawDistance * (empty ? 1f : range.Scale);
    }

    /// <summary>
    /// The opacity from where the object lies against the camera's cone, replaced by the aim line's
    /// fade where the object stands in the way.
    /// </summary>
    public static byte ViewAlpha(
        Vector2 position, float distance, float radius, SceneObjectFlags flags, in SceneView view)
    {
        byte alpha = 255;
        if (((!flags.HasFlag(SceneObjectFlags.Unknown8) || (radius * 0.5f) < distance)
                && view.Look != Vector2.Zero))
        {
            var direction = position - view.Camera;
            var cos = direction == Vector2.Zero ? 1f : Vector2.Dot(view.Look, Vector2.Normalize(direction));
            var from = MathF.Cos(view.Cone.FadeFrom);
            var gone = MathF.Cos(view.Cone.Gone);
            if (cos <= from)
            {
                if (cos <= gone)
                {
                    return 0;
                }

                alpha = ColorBytes.Double(((cos - gone) / (from - gone) * 255d));
            }
        }

        if (!flags.HasFlag(SceneObjectFlags.Solid) && Between(position, in view) is { } between)
        {
            alpha = between;
        }

        return alpha;
    }

    /// <summary>
    /// The opacity of a lod between its near and far distances: faded in over the unit before
    /// <c>near - 1</c> and out over the last unit before <c>far</c>.
    /// </summary>
    public static byte LevelAlpha(float distance, float near, float far)
    {
        if (distance < near - 2 || far < distance)
        {
            return 0;
        }

        byte alpha = 255;
        if (far - 1 < distance)
        {
            alpha = ColorBytes.Single((far - distance) * 255f);
        }

        if (distance < near - 1)
        {
            alpha = ColorBytes.Single((1 - (near - 1 - distance)) * 255f);
        }

        return alpha;
    }

    /// <summary>
    /// Fades an object that stands between the camera and the aim point, most where it is on the line.
    /// </summary>
    static byte? Between(Vector2 position, in SceneView view)
    {
        // From the camera, not the focus.
        var distance = Vector2.Distance(position, view.Camera);
        if (view.AimDistance <= 0 || distance > view.AimDistance)
        {
            return null;
        }

        var on = view.Camera + (view.Look * distance);
        var toLine = Vector2.Distance(on, position);
        var width = (float)((view.AimDistance - distance) * BetweenWidth);
        return toLine < width
                ? (byte)(((int)(toLine / width * (byte.MaxValue - BetweenAlpha))) + BetweenAlpha)
                : null;
    }
}
