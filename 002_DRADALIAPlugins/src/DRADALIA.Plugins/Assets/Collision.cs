namespace DRADALIA.Plugins.Assets;

/// <summary>A collision triangle's flag bits.</summary>
[Flags]
public enum CollisionFlags
{
    None = 0,
    Passable = 1,
    TakesSpeed = 2,
    EdgeAB = 4,
    EdgeCA = 8,
    EdgeBC = 16,
    VertexA = 32,
    VertexB = 64,
    VertexC = 128,
    RecomputeNormal = 256,
    SeeThrough = 512,
    /// <summary>
    /// Bits 1024 and 2048 have no name here, so Callback sits at 4096.
    /// </summary>
    Callback = 4096,
    NoMargin = 8192,
}

/// <summary>What a collision surface is for.</summary>
public enum CollisionRole { Normal, Toggle, Trigger, ExpansionPak }
