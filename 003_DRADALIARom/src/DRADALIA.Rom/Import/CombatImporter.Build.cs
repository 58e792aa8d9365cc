using System.Numerics;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Db;
using DRADALIA.Rom.Engine;
using DRADALIA.Rom.Quests;

namespace DRADALIA.Rom.Import;

internal static partial class CombatImporter
{
   /// <summary>The combat record: the bodies that stand in place, the missiles and the weapon used close to, the bosses,
   /// the Goblin Ambush, the weapons drawn or held, the flasks' reach, the game-over scene, Shadow and the fight's text,
   /// by the entity list's places.</summary>
   internal static CombatRecord BuildCombat(EngineTables tables, GameDb db, ItemTables items,
      ReadOnlySpan<byte> bows, ReadOnlySpan<byte> thrown, CombatText text)
   {
      // Every place looked up through At must hold an entity, and the place number goes into the
      // message when it doesn't.
      RecordId At(int place) => DbRecordIds.Required(tables.EntityList[place], $"entity list place {place}");
      // Stand-in: no table holds the spot in Oriana's hut where Alaron wakes; the new game's arrival.
      NewGameRecord arrival = WorldImporter.BuildNewGame(db, []);
      // Rooted lists each id once, since several places can share an entity. Encounters is null
      // when the opening script has no battle flag. The arrival's flat position becomes X and Z,
      // with its height as Y.
      return new CombatRecord(RecordId.Decimal("combat", 0),
         // Stand-ins: no table here names the ally or the fallback enemy; Alaron, whom no enemy list draws, and the list's first entity.
         Ally: At(AlaronPlace), Bystanders: [], Fallback: At(0), NoFlee: [], Flee: [], FleeByEncounter: [],
         Rooted: [.. Enumerable.Range(0, tables.EntityList.Count).Where(InPlaceRanges).Select(At).Distinct()],
         Missiles: Missiles(db, items, Positions(bows), Positions(thrown)),
         CloseRange: [DbRecordIds.Required(db.Weapons[SpikesPosition].Id)],
         // The opening scene's fight: Alaron keels over, and wakes in Oriana's hut with his strength back.
         Encounters: tables.ScriptBattleFlags.TryGetValue(TriggerImporter.OpeningScript, out ushort ambush)
            ? [new EncounterRule(DbRecordIds.Flag(ambush), NonLethal: true,
               End: new EncounterEnd(DbRecordIds.Flag(EngineFlags.GoblinAmbushEnded), arrival.Chunk,
                  new Vector3(arrival.Position.X, arrival.Height, arrival.Position.Y), OrianasHutHeading, null, RestoresStrength: true),
               KeelOver: new KeelOver(At(AlaronPlace), KeelOverHits))]
            : null,
         Bosses: [.. BossFlags.Select(b => new BossFlag(At(b.Place), DbRecordIds.Flag(b.Flag)))],
         GameOver: new GameOverScene(RecordId.Hex("map", GameOverMap), RecordId.Hex("dialogue", tables.GameOverScript)),
         Text: text,
         FlaskDanger: [.. FlaskDangers.Select(f => new FlaskDanger(DbRecordIds.Item((ushort)f.Item1), f.Item2))],
         Shadow: Shadow(At),
         UndrawnWeapons: [.. UndrawnWeaponPlaces.Select(At)],
         OtherHand: [.. OtherHandPlaces.Select(At)]);
   }
}
