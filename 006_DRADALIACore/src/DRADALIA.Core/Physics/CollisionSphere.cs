using System.Numerics;
using DRADALIA.Core.Chunks;

namespace DRADALIA.Core.Physics;

/// <summary>
/// One collision sphere.
/// </summary>
public sealed class CollisionSphere
{
    public Vector3 Position;
    public Vector3 Velocity;
    public Vector3 Gravity;
    public bool Touching;
    public Vector3 ContactNormal;
    public int Surface;

    public bool IgnoresSeeThrough { get; init; }

    public float Radius { get; init; } = 0.5f;

    public float Keep = 1f;

    /// <summary>
    /// The triangles this body has touched, by chunk: a chunk's triangle numbering starts at 0,
    /// so the chunk has to be in the key.
    /// </summary>
    public HashSet<(ChunkKey Chunk, int Triangle)> Trod { get; } = [];
}
