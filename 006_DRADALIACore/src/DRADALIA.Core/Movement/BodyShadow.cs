using System;
using System.Numerics;
using DRADALIA.Core.Physics;

namespace DRADALIA.Core.Movement;

/// <summary>
///     The actor's drop shadow: a square overlay pressed to the world where the
///     actor is standing.
/// </summary>
public sealed class BodyShadow
{
    /// <summary>How far below the actor the shadow looks for the floor.</summary>
    public const float Reach = 3f;

    /// <summary>Trek distance.</summary>
    public const float TrekDistance = 20f;

    /// <summary>Combat distance.</summary>
    public const float CombatDistance = 128f;

    /// <summary>Distance from its own aim within which a non-player body fades.</summary>
    public const float OthersDistance = 10f;

    /// <summary>How much of a slope the shadow is allowed to follow.</summary>
    public const float Steepest = .5f;

    /// <summary>
    /// BaseAlpha caps the body fade in DrawAlpha; FullAlpha is the shadow's peak opacity in Place.
    /// </summary>
    private const byte BaseAlpha = 128;
    private const float FullAlpha = 160;

    /// <summary>Where the shadow sits: under the actor, on the floor.</summary>
    public Vector3 Position;

    /// <summary>The normal of the surface it is on: its plane.</summary>
    public Vector3 Normal;

    /// <summary>Side, in world units: the actor's diameter, less the higher the actor
    /// stands above the floor.</summary>
    public float Size;

    /// <summary>How opaque it is, 0-255.</summary>
    public byte Alpha;

    /// <summary>Half the diagonal of the square.</summary>
    public float HalfWidth => Size * MathF.Sqrt(.5f);

    /// <summary>
    ///     Place it for an actor standing where <paramref name="centre" /> is.
    /// </summary>
    /// <returns>
    ///     False where there is nothing to stand on within <see cref="Reach" />.
    /// </returns>
    public bool Place(CollisionWorld world, Vector3 centre, float radius, byte alpha)
    {
        // The sweep starts .05 above the centre and reaches Reach below it, using a .5 sphere and
        // following slopes only up to Steepest.
        Vector3 from = centre + new Vector3(0, .05f, 0);
        if (!SpherePhysics.SweepNearest(world, from, from - new Vector3(0, Reach, 0),
                .5f, true, Steepest, out Vector3 at, out Vector3 normal))
        {
            // On a miss, only X and Z follow the actor; height, normal, size and alpha keep their
            // last values.
            Position.X = centre.X;
            Position.Z = centre.Z;

            return false;
        }

        Position = new Vector3(centre.X, at.Y, centre.Z);
        Normal = normal;

        // Smaller and fainter the higher the actor stands above the floor.
        float near = MathF.Min(1, (Reach - (Vector3.Distance(centre, Position) - radius)) / Reach);
        Size = radius * 2f * near;
        // At near 1 and alpha 255 this gives 160; alpha 128 gives about 80.
        Alpha = ColorBytes.Single(near * FullAlpha * (float)(alpha / 255d));
        return true;
    }

    /// <summary>
    ///     The body's alpha against its distance from the aim.  Past
    ///     <paramref name="drawDistance" /> gives null: no body.
    /// </summary>
    public static byte? BodyAlpha(float drawDistance, float fromAim, byte bodyAlpha = 255) =>
        fromAim >= drawDistance ? null : Math.Min(Fade(drawDistance, fromAim, 255), bodyAlpha);

    /// <summary>
    /// Fades only over the last 2 units: with drawDistance 20, a fromAim of 19 gives half of full.
    /// </summary>
    private static byte Fade(float drawDistance, float fromAim, byte full) => drawDistance - 2 < fromAim
        ? ColorBytes.Single((drawDistance - fromAim) * .5f * full)
        : full;

    /// <summary>
    ///     The aim position relative to the player's chunk, when there is one.
    /// </summary>
    public static Vector3 ChunkAim(Vector3 aim, Vector3? playerChunkOrigin) =>
        playerChunkOrigin is { } origin ? aim - origin : aim;

    /// <summary>The walker's distance, relative to the chunk it is in, from its own aim.</summary>
    public static float OwnDistance(Vector3 position, Vector3 chunkOrigin, Vector3 ownAim) =>
        Vector3.Distance(position - chunkOrigin, ownAim);

    /// <summary>
    ///     The alpha to draw a body with: faded toward the draw distance, and for
    ///     anyone but the player also faded by its own distance from its aim.
    ///     <c>null</c> where nothing is drawn.
    /// </summary>
    public static byte? DrawAlpha(float drawDistance, float fromAim, bool player,
        byte bodyAlpha = 255, float? ownAim = null)
    {
        if (fromAim >= drawDistance) return null;
        byte withBody = Math.Min(Fade(drawDistance, fromAim, BaseAlpha), bodyAlpha);
        if (player) return withBody;

        float self = ownAim ?? fromAim;
        // Others fade linearly to nothing at OthersDistance. A self distance of 5 gives half of
        // withBody; 10 or more gives null.
        return self < OthersDistance
            ? ColorBytes.Single(withBody * (1 - self / OthersDistance))
            : null;
    }

    /// <summary>The shadow's axes along its surface's plane.</summary>
    public (Vector3 Tangent, Vector3 Across) Axes()
    {
        Vector3 o = Normal;
        // Nudging X keeps inLevel above zero for a flat floor. Normal (0,1,0) gives tangent
        // (0,0,1) and across about (−1,0,0).
        o.X += 1e-6f;
        Vector3 n = Vector3.Normalize(o);
        float inLevel = MathF.Sqrt(n.X * n.X + n.Z * n.Z);
        return (new Vector3(-n.Z / inLevel, 0, n.X / inLevel),
            new Vector3(-n.Y * n.X / inLevel, inLevel, -n.Y * n.Z / inLevel));
    }
}
