using System.Numerics;

namespace DRADALIA.Core.Particles;

/// <summary>
/// Everything one particle is. Its id, the fixed index the other particles' links point
/// at, is the one field that is set when the row is created and never again.
/// </summary>
public struct Particle(short id)
{
    public readonly short Id = id;

    public short Life;
    public short Target;
    public short Next;
    public short Previous;
    public ParticleFlags Flags;
    public Vector3 Position;
    public Vector3 Velocity;
    public Vector2 Scale;
    public Vector4 Color;
    public Vector4 Vector;
    public Quaternion Orientation;
    public Vector4 Data;

    /// <summary>Where it was last drawn, and whether it has been drawn.</summary>
    internal Vector3 LastDrawn;
    internal bool WasDrawn;

    /// <summary>Back to exactly what a fresh allocation leaves this row holding.</summary>
    internal void Reset()
    {
        Life = 0;
        Target = Id;
        Next = Previous = -1;
        Flags = ParticleFlags.None;
        Position = Velocity = Vector3.Zero;
        Scale = Vector2.One;
        Data = Vector = Color = Vector4.Zero;
        Orientation = Quaternion.Identity;
        WasDrawn = false;
    }
}
