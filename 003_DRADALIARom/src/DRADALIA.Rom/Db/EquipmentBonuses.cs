/*
 * Decodes the equipment-stat block that weapon records embed, reading each field in turn from a
 * shared RecordReader.
 */
namespace DRADALIA.Rom.Db;

/// <summary>
/// Equipment-stat block, embedded in <see cref="RomWeaponRecord"/>.
/// </summary>
public sealed record EquipmentBonuses(
    Plugins.Records.Aspect Aspect,
    byte Stat, sbyte StatBonus,
    byte Skill, sbyte SkillBonus,
    ItemId Spell, byte SpellCharges, byte SpellLevel,
    ItemId Magic, byte MagicLevel,
    Plugins.Records.Element Resist, byte ResistAmount)
{
    /// <summary>
    /// Arguments evaluate left to right, so fields are consumed in parameter order; reordering
    /// parameters changes the byte layout.
    /// </summary>
    internal static EquipmentBonuses Read(ref RecordReader r) => new(
        (Plugins.Records.Aspect)r.U8(),
        r.U8(), r.S8(),
        r.U8(), r.S8(),
        r.Id(), r.U8(), r.U8(),
        r.Id(), r.U8(),
        (Plugins.Records.Element)r.U8(), r.U8());
}
