using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Db;
using DRADALIA.Rom.Engine;
using DRADALIA.Rom.Quests;

namespace DRADALIA.Rom.Import;

internal static partial class CombatImporter
{
   /// <summary>The combat record: the missiles, the bosses, the weapons drawn or held, the flasks'
   /// reach, the game-over scene, Shadow and the fight's text, by the entity list's places.</summary>
   internal static CombatRecord BuildCombat(EngineTables tables, GameDb db, ItemTables items,
      ReadOnlySpan<byte> bows, ReadOnlySpan<byte> thrown, CombatText text)
   {
      RecordId At(int place) => DbRecordIds.Required(tables.EntityList[place], $"entity list place {place}");
      return new CombatRecord(RecordId.Decimal("combat", 0),
         // Stand-ins: no table here names the ally or the fallback enemy; Shadow and the list's first entity.
         Ally: At(ShadowPlace), Bystanders: [], Fallback: At(0), NoFlee: [], Flee: [], FleeByEncounter: [],
         Missiles: Missiles(db, items, Positions(bows), Positions(thrown)),
         Bosses: [.. BossFlags.Select(b => new BossFlag(At(b.Place), DbRecordIds.Flag(b.Flag)))],
         GameOver: new GameOverScene(RecordId.Hex("map", GameOverMap), RecordId.Hex("dialogue", tables.GameOverScript)),
         Text: text,
         FlaskDanger: [.. FlaskDangers.Select(f => new FlaskDanger(DbRecordIds.Item((ushort)f.Item1), f.Item2))],
         Shadow: Shadow(At),
         UndrawnWeapons: [.. UndrawnWeaponPlaces.Select(At)],
         OtherHand: [.. OtherHandPlaces.Select(At)]);
   }
}
