namespace DRADALIA.Core.Rng;

/// <summary>
/// The game's eight random streams, each with its own seed.
/// </summary>
/// <remarks>
/// Separate streams mean that draws taken from one never shift what another produces.
/// </remarks>
public sealed class RandomStreams
{
    /// <summary>Target selection and damage.</summary>
    public Lcg Combat { get; } = new(Lcg.BootSeed);

    /// <summary>Loot drops.</summary>
    public Lcg Loot { get; } = new(Lcg.BootSeed);

    /// <summary>Worldgen layout.</summary>
    public Lcg World { get; } = new(Lcg.BootSeed);

    /// <summary>Wanderer placement and AI.</summary>
    public Lcg Wander { get; } = new(Lcg.BootSeed);

    /// <summary>Scatter, grass wander and particle jitter.</summary>
    public Lcg Cosmetic { get; } = new(Lcg.BootSeed);

    /// <summary>The cube twinkle colour ramp.</summary>
    public Lcg Twinkle { get; } = new(Lcg.BootSeed);

    /// <summary>Starts from seed 0.</summary>
    public Lcg Animation { get; } = new(unchecked(0));

    /// <summary>Starts from seed 0.</summary>
    public Lcg Sort { get; } = new(unchecked(0));
}
