using System;
using System.Collections.Generic;
using System.Numerics;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.Physics;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Movement;

/// <summary>
///     One body taking part in a crowding: its sphere, its scale, and the chunk its
///     feet are in.
/// </summary>
public readonly record struct CrowdMember(
    CollisionSphere Sphere, float Scale, ChunkKey? Chunk);

/// <summary>
///     Pushes bodies walking the same level apart from each other.
/// </summary>
public static class Crowd
{
    /// <summary>How far apart in height two bodies may be and still be pushed apart.</summary>
    public const float Height = 3f;

    /// <summary>Allowance given to the pushes after the first one.</summary>
    public const float Rounding = .0001f;

    /// <summary>
    ///     Push body <paramref name="self" /> apart from every other body in the same
    ///     chunk and within <see cref="Height" /> of it.  After the first push the
    ///     scan starts over; a further push puts the body back at
    ///     <paramref name="start" />.
    /// </summary>
    /// <param name="bodies">Every body in the level, including self; any may be null.</param>
    /// <param name="self">Which of them to push.</param>
    /// <param name="start">Where the body was before this tick's move.</param>
    /// <returns>
    ///     The body with the lowest speed reported by the pushes, and that speed;
    ///     -1 where there was none.
    /// </returns>
    public static (int Other, float Speed) Push(
        IReadOnlyList<CrowdMember?> bodies, int self, Vector3 start)
    {
        if (bodies[self] is not { } member) return (-1, float.MaxValue);

        int against = -1;
        var speed = 1e6f;
        var lifted = false;
        for (var other = 0; other < bodies.Count; other++)
        {
            if (other == self || bodies[other] is not { } you ||
                !Equals(you.Chunk, member.Chunk) ||
                MathF.Abs(you.Sphere.Position.Y - member.Sphere.Position.Y) > Height) continue;

            int carry = other;
            if (SpherePhysics.PushApart(member.Sphere, member.Scale, you.Sphere,
                    you.Scale, out float coming, lifted ? Rounding : 0f))
            {
                if (lifted)
                {
                    member.Sphere.Position = start;
                }
                else
                {
                    lifted = true;
                    other = 0;
                }
            }

            if (coming < speed)
            {
                speed = coming;
                against = carry;
            }
        }

        return (against, speed);
    }
}
