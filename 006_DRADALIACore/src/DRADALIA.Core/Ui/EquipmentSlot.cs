/*
 * Fifteen equipment slots with Weapon at zero; Ring1 is two and Ring2 is eleven, so the rings are
 * not adjacent.
 */
namespace DRADALIA.Core.Ui;

public enum EquipmentSlot
{
    Weapon,
    Gloves,
    Ring1,
    Helmet,
    Amulet,
    Cloak,
    Armor,
    Belt,
    Boots,
    Shield,
    Wand,
    Ring2,
    Scroll1,
    Scroll2,
    Scroll3,
}
