/*
 * Runs a battle from setup to its end through the same calls the game makes. The fixture builds a
 * new game, arena 0 and a zone whose chunk streamer is updated at the arena's origin, then begins
 * a fight against the single monster party on map 2. Tests move the fight on with Tick, which
 * steps the battle until a condition holds, and with menu presses made as a player would. Begin
 * also hands the battle's camera to the zone, so a second battle raised in one test is wired the
 * same way.
 */
using DRADALIA.Core;
using DRADALIA.Core.Actors;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Calendar;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Magic;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Tests.Core;

public sealed class BattleTests : IDisposable
{
    private readonly SmallGame _small = new();
    private readonly GameState _game;
    private readonly Arena _arena;
    private readonly CollisionWorld _world = new();
    private readonly ZoneEngine _zone;
    private Battle _battle;

    /// <summary>The goblin party of A02 met on the field, and the fight raised on arena 0.</summary>
    public BattleTests()
    {
        _game = _small.NewGame();
        _arena = Arena.For(_small.Plugins, 0)!;
        // The one CollisionWorld goes both to the chunk streamer here and, through Begin, to
        // Battle.Begin.
        _zone = new ZoneEngine(_game, new ChunkStreamer(_small.Plugins, _game, _world, _arena.Set));
        // The streamer is updated at the arena's origin before the first battle begins.
        _zone.Chunks.Update(_arena.Origin);
        var map = _small.Plugins.Get<MapRecord>(RecordId.Hex("map", 2));
        // Single fails the setup if map 2 holds no monster party or more than one.
        var party = map.Objects.OfType<MonsterPartyObject>().Single();
        // The party's voxel id is built from the map's id and the party's index.
        _battle = Begin(BattleSetup.WithParty(BattleSource.MonsterParty, MapRecord.VoxelId(map.Id, party.Index), party,
            new ChunkRef(RecordId.Decimal("mapset", 0), 1, 2), 1, ambush: false));
    }

    private Battle Begin(BattleSetup setup)
    {
        var battle = Battle.Begin(_game, setup, _arena, _world);
        // Every battle in these tests is raised through Begin, so a replacement battle also gets
        // its camera handed to the zone.
        _zone.Camera = battle.Camera;
        return battle;
    }

    public void Dispose() => _small.Dispose();

    /// <summary>
    /// Single throws unless exactly one combatant is hostile, so every test that reads the goblin
    /// assumes a lone foe.
    /// </summary>
    private Combatant Goblin => _battle.Combatants.Single(c => c.Hostile);

    /// <summary>Ticks the battle until <paramref name="until"/> holds.</summary>
    private void Tick(Func<bool> until)
    {
        // The loop stops after 3000 ticks, so a condition that never comes true fails the assert
        // below instead of hanging the test. The motion callback returns IActorMotion.Still
        // whatever it is given.
        for (var i = 0; i < 3000 && !until(); i++)
            _battle.Tick(_zone, true, _ => IActorMotion.Still);
        // The condition is checked again here, so a loop that ran out of ticks fails.
        Assert.True(until());
    }

    /// <summary>
    /// This is false while Current is null, and also in any state other than Turn.
    /// </summary>
    private bool AlaronsTurn => _battle.State == CombatState.Turn && _battle.Current?.Sheet.Name == "Alaron";

    /// <summary>Alaron's spell, picked from the menu (Fire bolt, Sun lance) and aimed at the goblin.</summary>
    private void Cast(params MenuAction[] moves)
    {
        // The order is fixed: Details, then the moves, then DetailsRelease, which must leave the
        // battle in TargetSpell before Accept aims the spell.
        Tick(() => AlaronsTurn);
        Assert.True(_battle.Press(MenuAction.Details));
        foreach (var move in moves) _battle.Press(move);
        Assert.True(_battle.Press(MenuAction.DetailsRelease));
        Assert.Equal(CombatState.TargetSpell, _battle.State);
        Assert.True(_battle.Press(MenuAction.Accept));
    }

    [Fact]
    public void A_battle_against_a_monster_party_is_won_and_looted()
    {
        // Problems must be empty, so the setup itself raised nothing to report.
        Assert.Empty(_battle.Problems);
        Cast(); // Fire bolt
        Tick(() => _battle.Over);
        Assert.Equal(BattleOutcome.Won, _battle.Outcome);
        Assert.Equal((14, 50), (_battle.Spoils.Gold, _battle.Spoils.Experience)); // the purse's 7 doubled, the goblin's worth
        Assert.Equal("Gemstone × 2", Assert.Single(_battle.Spoils.Loot.Stacks).ToString());
        // The party's 114 gold is the new game's 100 plus the 14 won, so the spoils reach the
        // party's purse.
        Assert.Equal(114u, _game.Party.Gold);
    }

    [Fact]
    public void The_first_turn_after_the_intro_goes_to_whoever_drives_it()
    {
        Tick(() => _battle.State != CombatState.Intro);
        // The current combatant decides the state after the intro: AI when it is Controlled, and
        // Turn otherwise.
        Assert.Equal(_battle.Current!.Controlled ? CombatState.AI : CombatState.Turn, _battle.State);
    }

    [Fact]
    public void A_spell_is_cast_and_one_the_target_cannot_take_is_refused()
    {
        var alaron = _game.Party.Members.Single();
        // The local function reads the modified stamina again at each call.
        int Stamina() => alaron.Stats.Modified(Stat.Stamina);
        Cast(MenuAction.Down); // Sun lance, at a goblin not of the sun
        Tick(() => AlaronsTurn);
        // After the refused lance and one more round, the goblin still has 1 hp and stamina stands
        // at 10.
        Assert.Equal((1, 10), (Goblin.Sheet.Hp, Stamina()));

        Cast(MenuAction.Up); // Fire bolt, the menu kept on the lance
        Tick(() => Goblin.Sheet.IsDead);
        // The Fire bolt that kills the goblin takes stamina from 10 to 9.
        Assert.Equal(9, Stamina());
    }

    [Fact]
    public void The_party_flees_a_field_fight_but_not_a_scripted_one_that_forbids_it()
    {
        Tick(() => AlaronsTurn);
        // Start pauses on Alaron's turn, and unpausing with flee set ends this field fight as
        // Fled.
        Assert.True(_battle.Press(MenuAction.Start));
        _battle.Unpause(flee: true);
        Assert.Equal((true, BattleOutcome.Fled), (_battle.Fled, _battle.Outcome));

        // The scripted setup passes canFlee: false, so the same steps leave the battle running in
        // Turn.
        _battle = Begin(BattleSetup.Scripted([RecordId.Hex("entity", 0x100)], 0, 0, 0, canFlee: false, flag: null));
        Tick(() => AlaronsTurn);
        Assert.True(_battle.Press(MenuAction.Start));
        _battle.Unpause(flee: true);
        Assert.Equal((false, CombatState.Turn), (_battle.Over, _battle.State));
    }

    [Fact]
    public void A_spell_asks_its_target_for_a_true_name_weight_or_aspect_and_its_part_of_day()
    {
        var spell = _small.Plugins.Get<SpellRecord>(RecordId.Hex("spell", 0x300));
        var goblin = Goblin.Sheet; // no true name, light, of no aspect
        Assert.Equal([CastRefusal.None, CastRefusal.NeedsTrueName, CastRefusal.TooLarge, CastRefusal.NeedsSolar, CastRefusal.NeedsLunar],
            new[] { SpellSpecial.None, SpellSpecial.TrueName, SpellSpecial.Heavy, SpellSpecial.SolarAspect, SpellSpecial.LunarAspect }
                .Select(special => Casting.Requirement(spell with { Special = special }, goblin)));
        // Day spells pass in the Morning and fail at Night. Night spells fail in the Evening and
        // pass at Night.
        Assert.Equal([true, false, false, true],
            new[] { (SpellSpecial.Day, PartOfDay.Morning), (SpellSpecial.Day, PartOfDay.Night), (SpellSpecial.Night, PartOfDay.Evening), (SpellSpecial.Night, PartOfDay.Night) }
                .Select(c => Casting.TimeAllows(spell with { Special = c.Item1 }, c.Item2)));
    }
}
