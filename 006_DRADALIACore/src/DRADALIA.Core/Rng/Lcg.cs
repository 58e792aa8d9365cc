namespace DRADALIA.Core.Rng;

/// <summary>
/// A re-seedable linear congruential generator. <see cref="BootSeed" /> is the seed it starts
/// from; re-seeding to a level's own number makes worldgen reproducible.
/// </summary>
public sealed class Lcg(uint seed = Lcg.BootSeed) : IRandom
{
    public const uint BootSeed = 64730829u;

    public uint Seed { get; set; } = seed;

    /// <summary>
    /// Called with the generator before every draw, so a caller can re-seed it first.
    /// </summary>
    public Action<Lcg>? BeforeDraw { get; set; }

    public uint Next()
    {
        BeforeDraw?.Invoke(this);
        return Seed = (Seed * 1664525u) + 1013904223u;
    }
}
