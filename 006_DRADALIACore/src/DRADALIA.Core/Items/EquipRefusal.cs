/*
 * Equip refusals: None at zero, followed by six named refusals.
 */
namespace DRADALIA.Core.Items;

public enum EquipRefusal
{
    None,
    CantUse,
    WrongAspect,
    NeedsStrength,
    NeedsIntelligence,
    NoRoom,
    Fixed,
}
