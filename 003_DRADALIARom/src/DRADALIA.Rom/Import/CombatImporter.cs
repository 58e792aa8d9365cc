/*
 * Builds the one combat record, written to combat.json, from the engine, the game DB, the item
 * tables, two weapon lists and the fight text read from the ROM. ReadText gathers menu strings and
 * element names. Helpers build the Shadow rule from fixed place, item and flag numbers, and the
 * missile list from the weapon lists. Weapon lists are 0xFF-ended byte lists. Each flying weapon
 * must match both a DB name and an entry in Muzzles, or the import stops with
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Db;
using DRADALIA.Rom.Engine;
using DRADALIA.Rom.Quests;
using DRADALIA.Rom.Text;

namespace DRADALIA.Rom.Import;

/// <summary>The fights: their text, the missiles and Shadow.</summary>
internal static partial class CombatImporter
{
   private const int ShadowPlace = 172;
   private const int HornOfKynon = 3331;
   internal const int ElementNameLine = 241;
   private const int KeelOverHits = 2;
   private const int AlaronPlace = 153;
   private const int GameOverMap = 3423;
   private const int SpikesPosition = 100;
   private const int ArrowScene = 13455;

   /// <summary>Writes the plugin record.</summary>
   public static void Import(ImportContext ctx)
   {
      ctx.Report("Combat");
      // The written list holds a single combat record.
      ctx.WriteRecords<List<CombatRecord>>("combat.json",
         [BuildCombat(ctx.Engine, ctx.Db, ctx.Items,
            ctx.Rom.Table(CodeTable.BowKindWeapons), ctx.Rom.Table(CodeTable.ThrownKindWeapons), ReadText(ctx.Rom, ctx.Db))]);
   }

   /// <summary>The rule for Shadow.</summary>
   private static ShadowRule Shadow(Func<int, RecordId> at) => new(
      at(ShadowPlace), RecordId.Hex("item", HornOfKynon),
      at(AlaronPlace), 10f, 4, 0.5f, 30, RecordId.Decimal("cinematic", 1),
      new ShadowBoost([Gain(4, 6), Gain(0, 3), Gain(1, 3),
         Gain(3, 3), Gain(5, 10)], 5, 2, 10,
         DbRecordIds.Flag(566)));

   /// <summary>
   /// Builds the stat gains in the Shadow boost, so Gain(4, 6) pairs decimal stat ID 4 with amount
   /// 6.
   /// </summary>
   private static StatGain Gain(int stat, int amount) => new(RecordId.Decimal("stat", stat), amount);

   /// <summary>The fight's text.</summary>
   internal static CombatText ReadText(RomImage rom, GameDb db)
   {
      IReadOnlyList<string> common = db.Strings[RomStringTable.Common];
      string Named(CodeTable table) => MenuTables.Text(rom, table);

      // The element names are one line each.
      string ElementName(Element e) => (int)e + ElementNameLine >= common.Count
         ? throw new InvalidDataException($"The Common strings have no line {ElementNameLine + (int)e} for the element {e}.")
         : DialogueText.Unescape(common[ElementNameLine + (int)e]);
      Dictionary<Element, string> names = Enum.GetValues<Element>().ToDictionary(e => e, ElementName);
      // The float read at offset 0 of this table goes into the sense-aura text beside the names.
      ReadOnlySpan<byte> table = rom.Table(CodeTable.AuraResistantBelow);

      return new CombatText(Named(CodeTable.CombatLayOnHands), Named(CodeTable.CombatHealWithHerbs),
         Named(CodeTable.CombatPerform), Named(CodeTable.CombatNoSpells), Named(CodeTable.CombatNoItems),
         new SenseAuraText(Named(CodeTable.AuraFollower), Named(CodeTable.AuraLeader), Named(CodeTable.AuraHitpoints),
            Named(CodeTable.AuraLevel), Named(CodeTable.AuraProtection), Named(CodeTable.AuraImmune),
            Named(CodeTable.AuraResistant), Named(CodeTable.AuraVulnerable), Be.F32(table, 0), names));
   }

   /// <summary>The weapon positions in a weapon list, up to its 0xFF end.</summary>
   private static List<int> Positions(ReadOnlySpan<byte> list)
   {
      List<int> found = [];
      foreach (byte b in list)
      {
         // The 0xFF only ends the list and is not itself a position. A list with no 0xFF falls
         // through to the throw below.
         if (b == 0xFF) return found;
         found.Add(b);
      }

      throw new InvalidDataException("A weapon list doesn't end.");
   }

   private static RecordId Weapon(GameDb db, int position, string name)
   {
      // The name check catches a DB whose weapon order differs from the positions this code
      // expects.
      if (db.Weapons[position].Name != name)
         throw new InvalidDataException($"Weapon position {position} is {db.Weapons[position].Name}, not {name}.");
      return DbRecordIds.Required(db.Weapons[position].Id);
   }

   /// <summary>The missiles, from the two weapon lists, each one's grip and push.</summary>
   private static List<Missile> Missiles(GameDb db, ItemTables items, List<int> bows, List<int> thrown)
   {
      List<int> fliers = [.. bows, .. thrown];
      // The two lists together must have as many entries as Muzzles, and every entry must be one
      // of its keys.
      if (fliers.Count != Muzzles.Count || fliers.Any(p => !Muzzles.ContainsKey(p)))
         throw new InvalidDataException(
            $"The weapons that fly are {string.Join(", ", fliers)}, but the facts are for {string.Join(", ", Muzzles.Keys)}.");

      Missile Muzzle(int position, bool bow)
      {
         (string name, float grip, float push) = Muzzles[position];
         if (!items.WeaponModels.ContainsKey(position))
            throw new InvalidDataException($"{name} (position {position}) flies but has no model.");
         // Bows get the arrow scene; thrown weapons carry none.
         return new Missile(Weapon(db, position, name), bow ? RecordId.Hex("scene", ArrowScene) : null, grip, push);
      }

      // Bows come before thrown weapons, each in list order.
      return [.. bows.Select(p => Muzzle(p, true)), .. thrown.Select(p => Muzzle(p, false))];
   }

   internal static readonly IReadOnlyList<int> UndrawnWeaponPlaces = [173, 117, 166, 118, 170, 128, 165, 162];
   internal static readonly IReadOnlyList<int> OtherHandPlaces =
   [
      87,
      88,
      89,
      92,
      93,
      94,
      95,
      108,
      122,
      156,
      161
   ];
   internal static readonly IReadOnlyList<(int, int)> FlaskDangers = [(4097, 7), (4096, 5), (4098, 4), (4099, 4)];

   private static readonly Vector2 OrianasHutHeading = new(-1, 0);

   internal static readonly IReadOnlyList<(int Place, int Flag)> BossFlags =
   [
      (168, 154), (171, 3204), (173, 458), (175, 3738), (176, 3737), (177, 3736),
      (178, 3735), (179, 3734), (180, 3733), (181, 3739), (186, 533)
   ];

   /// <summary>A bow or thrown tool: its name, grip and push.</summary>
   private static readonly IReadOnlyDictionary<int, (string Name, float Grip, float Push)> Muzzles = new Dictionary<int, (string, float, float)>
   {
      // Javelin is the only entry with a nonzero push.
      [53] = ("Bow of Accuracy", 9.9f, 0f), [54] = ("Bow of Shielding", 8, 0f), [55] = ("Bow of Thunder", 9, 0f),
      [56] = ("Heartseeker Bow", 9, 0f), [57] = ("Great Bow", 9, 0f), [58] = ("Hunter's Bow", 8, 0f),
      [59] = ("Long Bow", 8, 0f), [60] = ("Short Bow", 5, 0f), [94] = ("Dragon Fang", 8, 0f),
      [95] = ("Throwing Iron", 8, 0f), [96] = ("Throwing Knife", 5, 0f), [97] = ("Cyclops Hurlstar", 5, 0f),
      [98] = ("Dart of Distance", 8, 0f), [99] = ("Poison Dart", 5, 0f), [101] = ("Hatchet", 5, 0f),
      [102] = ("Javelin", 5, 90f)
   };

   /// <summary>
   /// Since and binds tighter than or, this is at most 86, or 130-144, or 146-150. So 87 and 145
   /// are false and 140 is true.
   /// </summary>
   internal static bool InPlaceRanges(int place) => place is <= 86 or (>= 146 and <= 150) or >= 130 and <= 144;
}
