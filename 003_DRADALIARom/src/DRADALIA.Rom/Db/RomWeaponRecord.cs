/*
 * Decodes one weapon catalog entry from a RecordReader: the name and scalar stats come first, then
 * the embedded equipment-stat block, and the Id is read last.
 */
using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Db;

/// <summary>
/// A weapon catalog entry (TDB.FH <c>Weapon</c>, 48-byte stride). The shared
/// equipment-stat block is captured as <see cref="Bonuses"/>.
/// </summary>
public sealed record RomWeaponRecord(
    ItemId Id,
    string Name,
    WeaponClass Class,
    byte RequiredStrength,
    byte Hit,
    byte Damage,
    ushort Price,
    byte SpellLevel,
    byte Range,
    byte Animation,
    byte ExpModifier,
    Element DamageType,
    EquipmentBonuses Bonuses)
{
    public const int Size = 48;

    internal static RomWeaponRecord Read(ref RecordReader r)
    {
        // Locals fix the read order, because the Id comes last in the data but is the first
        // constructor argument.
        var name = r.Name(21);
        var cls = (WeaponClass)r.U8();
        var reqStr = r.U8();
        var hit = r.U8();
        var dmg = r.U8();
        // Price is two bytes, low byte first.
        var price = r.U16Le();
        var magicLevel = r.U8();
        var range = r.U8();
        var anim = r.U8();
        var expMod = r.U8();
        var dtype = (Element)r.U8();
        // Continues from the reader's current position, so it must follow the damage-type byte.
        var bonuses = EquipmentBonuses.Read(ref r);
        return new(
            r.Id(), name, cls,
            reqStr, hit, dmg, price, magicLevel, range, anim, expMod, dtype,
            bonuses);
    }
}
