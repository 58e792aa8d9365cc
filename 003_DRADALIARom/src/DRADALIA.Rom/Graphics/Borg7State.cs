namespace DRADALIA.Rom.Graphics;

/// <summary>One branch of a Borg7 state: the request that fires it, its chance, whether it interrupts, and the state it leads to.</summary>
public sealed record Borg7Branch(byte Request, byte Chance, bool Interrupts, int State)
{
    /// <summary>The request that fires a branch no matter which one it is.</summary>
    public const byte AnyRequest = 255;
}

/// <summary>One parsed state record.</summary>
public sealed record Borg7State(int Animation, bool Initial, Borg7Branch[] Branches);
