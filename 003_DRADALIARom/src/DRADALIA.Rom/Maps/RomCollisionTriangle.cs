using System.Numerics;


using DRADALIA.Plugins.Assets;

namespace DRADALIA.Rom.Maps;

/// <summary>
///   One terrain triangle, from a Borg9 record.  Three indices into the co-located
///   vertex array, the normal and the surface and flag words.
/// </summary>
public sealed record RomCollisionTriangle(
    int A, int B, int C, Vector3 Normal, CollisionSurface Surface, CollisionFlags Flags,
    ushort Ground)
{
    /// <summary>
    /// Record layout: three vertex offsets, then the normal as three floats, then the surface word
    /// at 0x18, the flags halfword at 0x1c and the ground halfword at 0x1e. Only a top nibble of
    /// exactly 0x1000, 0x2000 or 0x4000 gives a role. Ground 0x1005 is toggle 6.
    /// </summary>
    public const int Size = 32;

    /// <summary>What the triangle does, from the top four bits of the ground word.</summary>
    public CollisionRole Role => (Ground & 0xF000) switch
    {
        0x1000 => CollisionRole.Toggle,
        0x2000 => CollisionRole.Trigger,
        0x4000 => CollisionRole.ExpansionPak,
        _ => CollisionRole.Normal,
    };

    /// <summary>The toggle, for a toggle triangle.</summary>
    public int? ToggleId => Role == CollisionRole.Toggle ? (Ground + 1) & 0x7F : null;

    /// <summary>The object visited, for a trigger.</summary>
    public int? TriggerObject => Role == CollisionRole.Trigger ? Ground & 0x7F : null;
}

/// <summary>
///   One cell of the grid — two runs of indices, one of triangles and one of objects.
/// </summary>
public sealed record CollisionCell(IReadOnlyList<int> Triangles, IReadOnlyList<int> Objects);
