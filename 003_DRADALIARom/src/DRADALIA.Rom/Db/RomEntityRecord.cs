/*
 * Immutable entity record built from one fixed-size ROM block. Read pulls the fields from a
 * RecordReader in block order and then passes them to the constructor by position. The two orders
 * differ, since the id comes after the two names and the category in the block but is the
 * constructor's first argument.
 */
using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Db;

public sealed record RomEntityRecord(
  ItemId Id,
  string Name,
  string InternalName,
  byte Category,
  byte Unk2B,
  Aspect Aspect,
  byte HasTrueName,
  byte IsHeavy,
  IReadOnlyList<byte> Skills,
  IReadOnlyList<byte> WeaponSkills,
  IReadOnlyList<byte> Stats,
  byte Morale,
  byte Level,
  byte Unk4E,
  IReadOnlyList<ItemId> Weapons,
  byte Unk55,
  byte Unk56,
  IReadOnlyList<ItemId> Spells,
  MagicSchool School,
  IReadOnlyList<byte> SpellLevels,
  IReadOnlyList<byte> Unk67,
  ItemId Armor,
  byte BaseProtection,
  ItemId Shield,
  byte ShieldSkill,
  IReadOnlyList<RomResistance> Resistances,
  IReadOnlyList<ItemId> RitualIds,
  IReadOnlyList<byte> RitualLevels,
  byte ExpReward,
  byte LootCategory)
{
  /// <summary>
  /// Every read added to or removed from Read changes how many bytes it consumes, so this value has
  /// to be kept in step with it.
  /// </summary>
  public const int Size = 136;

  /// <summary>
  /// r is advanced in place through ref, so the order of the statements below is the block layout;
  /// moving any one shifts every field after it.
  /// </summary>
  internal static RomEntityRecord Read(ref RecordReader r)
  {
    string name = r.Name(20);
    string internalName = r.Name(20);
    byte category = r.U8();
    ItemId id = r.Id();
    byte unk2B = r.U8();
    // Enum casts are unchecked, so a byte with no matching member keeps its numeric value instead
    // of failing.
    Aspect aspect = (Aspect)r.U8();
    byte hasTrueName = r.U8();
    byte isHeavy = r.U8();
    IReadOnlyList<byte> skills = r.Array(12);
    IReadOnlyList<byte> weaponSkills = r.Array(11);
    IReadOnlyList<byte> stats = r.Array(6);
    byte morale = r.U8();
    byte level = r.U8();
    byte unk4E = r.U8();
    IReadOnlyList<ItemId> weapons = r.Ids(3);
    byte unk55 = r.U8();
    byte unk56 = r.U8();
    IReadOnlyList<ItemId> spells = r.Ids(5);
    MagicSchool school = (MagicSchool)r.U8();
    IReadOnlyList<byte> spellLevels = r.Array(5);
    IReadOnlyList<byte> unk67 = r.Array(9);
    ItemId armor = r.Id();
    byte baseProtection = r.U8();
    ItemId shield = r.Id();
    byte shieldSkill = r.U8();
    // Each pair is an element byte followed by a second byte; C# evaluates arguments left to
    // right, so the first U8 of each pair is always the element.
    IReadOnlyList<RomResistance> resistances =
    [
      new RomResistance((Element)r.U8(), r.U8()),
    new RomResistance((Element)r.U8(), r.U8())
    ];
    IReadOnlyList<ItemId> ritualIds = r.Ids(4);
    IReadOnlyList<byte> ritualLevels = r.Array(4);
    byte expReward = r.U8();
    byte lootCategory = r.U8();
    // Many neighbouring arguments are all bytes, so swapping two of them still compiles but
    // silently mislabels the fields.
    return new RomEntityRecord(
      id, name, internalName, category, unk2B, aspect,
      hasTrueName, isHeavy, skills, weaponSkills, stats,
      morale, level, unk4E, weapons, unk55, unk56,
      spells, school, spellLevels, unk67, armor, baseProtection,
      shield, shieldSkill, resistances, ritualIds, ritualLevels,
      expReward, lootCategory);
  }
}
