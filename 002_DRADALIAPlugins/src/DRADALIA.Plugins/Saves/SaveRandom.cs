/*
 * Immutable record of five unsigned values, plus an optional Twinkle value that stays null unless
 * set.
 */
namespace DRADALIA.Plugins.Saves;

public sealed record SaveRandom(
    uint Combat,
    uint Loot,
    uint World,
    uint Wander,
    uint Cosmetic)
{
    public uint? Twinkle { get; init; }
}
