namespace DRADALIA.Plugins.Records;

/// <summary>Particle-emitter flag bits.</summary>
[Flags]
public enum ParticleEmitterFlags
{
    /// <summary>
    /// Bits 1, 7 and 8 have no name here, so a value read in may carry bits outside the named ones.
    /// </summary>
    None = 0,
    /// <summary>Bit 0.</summary>
    BounceAtZero = 1 << 0,
    /// <summary>Exact target jitter.</summary>
    ExactTargetJitter = 1 << 2,
    /// <summary>Exact spawn jitter.</summary>
    ExactSpawnJitter = 1 << 3,
    /// <summary>Locator-normal.</summary>
    LocatorNormal = 1 << 4,
    /// <summary>Actor request.</summary>
    ActorRequest = 1 << 5,
    /// <summary>Bit 6.</summary>
    Unknown40 = 1 << 6,
    /// <summary>Bit 9.</summary>
    Moves = 1 << 9,
    /// <summary>Bit 10.</summary>
    Acceleration2Changes = 1 << 10,
    /// <summary>Bit 11.</summary>
    Acceleration2 = 1 << 11,
    /// <summary>Bit 12.</summary>
    AccelerationChanges = 1 << 12,
    /// <summary>Bit 13.</summary>
    Target = 1 << 13,
    /// <summary>Bit 14.</summary>
    Fade = 1 << 14,
    /// <summary>Bit 15.</summary>
    Scales = 1 << 15,
}

/// <summary>Party-spawn flag bits: bit 1 walks, bit 2 is
/// silent.</summary>
[Flags]
public enum PartyFlags
{
    /// <summary>
    /// Bit 0 has no name. Walks and Silent start at bit 1, so a raw value of 1 matches neither.
    /// </summary>
    None = 0,
    /// <summary>Bit 1.</summary>
    Walks = 1 << 1,
    /// <summary>Bit 2.</summary>
    Silent = 1 << 2,
}

/// <summary>Where a finished item may be used.</summary>
[Flags]
public enum PotionUse
{
    /// <summary>None.</summary>
    None = 0,
    /// <summary>DrinkInTrek.</summary>
    DrinkInTrek = 1,
    /// <summary>DrinkInBattle.</summary>
    DrinkInBattle = 2,
    /// <summary>Throw.</summary>
    Throw = 4,
}

/// <summary>A spell's reagent requirement.</summary>
public enum Reagent
{
    /// <summary>No reagent.</summary>
    None,
    /// <summary>A spice.</summary>
    Spice,
    /// <summary>A herb.</summary>
    Herb,
    /// <summary>A gemstone.</summary>
    Gemstone,
}

/// <summary>Whether a casting always lands or can fail its target's
/// resistance.</summary>
public enum Resisted
{
    /// <summary>The resistance roll never runs.</summary>
    Never,
    /// <summary>The roll runs and can fail the cast.</summary>
    Always,
    /// <summary>The roll runs only against opponents.</summary>
    Opponents,
}
