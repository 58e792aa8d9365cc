/*
 * Immutable record of a potion's RecordId and unsigned timer, with a power that defaults to zero.
 */
namespace DRADALIA.Plugins.Saves;

public sealed record SavePotion(RecordId Potion, uint Timer)
{
    public int Power { get; init; }
}
