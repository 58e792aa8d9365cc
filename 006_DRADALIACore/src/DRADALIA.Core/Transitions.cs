using System.Collections.Generic;
using System.Numerics;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Items;
using DRADALIA.Core.Scripts;
using DRADALIA.Core.Trek;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core;

// The screen changes the host must see come back as plain data: one closed union. A host matches
// what it can show and nothing else.
public abstract record Transition
{
    /// <summary>
    /// The private constructor closes the union, so only the records nested here can derive from
    /// Transition.
    /// </summary>
    private Transition() { }

    // The one place that decides what an ended script owes its host: the rest it waited out and the
    // screen it wanted. A host spends this rather than switching on the ending.
    public static IReadOnlyList<Transition> AfterScript(GameState game, ScriptEnding ending, RecordId? keeper,
        (ChunkRef Place, int? Terrain) place = default, (RecordId Id, MonsterPartyObject Party)? talker = null)
    {
        List<Transition> owed = new();
        // The rest goes in first so it is carried out before any screen. Zero or negative hours
        // add nothing.
        if (ending.RestHours > 0) owed.Add(new Rest(ending.RestHours));
        switch (ending.Kind)
        {
            case ScriptEndKind.Shop: owed.Add(ShopOf(game, keeper)); break;
            case ScriptEndKind.Train: owed.Add(TrainingOf(game, keeper)); break;
            case ScriptEndKind.Battle:
                // The place the script was run at goes onto the fight; the talker's party joins it
                // only when there is a talker.
                if (ending.Battle is { } battle)
                {
                    // The script's place replaces whatever place the battle carried. With the
                    // default place, Place is its default and Terrain is null.
                    battle = battle with { Place = place.Place, Terrain = place.Terrain };
                    owed.Add(new StartBattle(talker is { } who ? battle.Against(who.Id, who.Party) : battle));
                }
                // A battle ending without a battle setup owes nothing beyond the rest.
                break;
        }
        // This can be empty: no rest and an ending that is not a shop, training or battle.
        return owed;
    }

    // Run what an ended script owes, in order: a rest's hours go to the clock strictly before the
    // host is handed the transition.
    public static void CarryOut(GameState game, ITransitionHost host, IEnumerable<Transition> next)
    {
        foreach (Transition transition in next)
        {
            if (transition is Rest rest) game.Lapse(rest.Hours);
            // A Rest reaches the host too, after its hours have already passed.
            host.Transition(transition);
        }
    }

    // Open the keeper's stock, built from its shop record, or say that they keep none.
    private static Transition ShopOf(GameState game, RecordId? keeper)
    {
        ShopRecord? stock = null;
        // Only a keeper of type "entity" is looked up. Any other keeper, or a missing record,
        // leads to the Say.
        EntityRecord? entity = keeper is { Type: "entity" } id ? game.Plugins.TryGet<EntityRecord>(id) : null;
        if (entity is not null) stock = Shop.For(game.Plugins.All<ShopRecord>("shop"), entity.Id);
        // The name falls back from the entity's name, to the keeper id's text, to "No one" when
        // there is no keeper.
        if (entity is null || stock is null)
            return new Say((entity?.Name ?? keeper?.ToString() ?? "No one") + " keeps no shop.");
        Party buyer = game.Party;
        return new OpenShop(Shop.Open(stock, entity, buyer, buyer.Inventory.Catalog, game.Flags));
    }

    // Open the keeper's lessons, or say that they teach nothing.
    private static Transition TrainingOf(GameState game, RecordId? keeper)
    {
        // The same entity-only rule as for shops applies. Any other keeper gets the Say.
        EntityRecord? entity = keeper is { Type: "entity" } id ? game.Plugins.TryGet<EntityRecord>(id) : null;
        if (entity is null) return new Say((keeper?.ToString() ?? "No one") + " teaches nothing.");
        return new OpenTraining(Trainer.From(entity, game.Rules, game.Plugins.Get<SpellRecord>));
    }

    // The keeper's stock is handed over already built.
    public sealed record OpenShop(Shop Shop) : Transition;

    public sealed record OpenTraining(Trainer Trainer) : Transition;

    public sealed record OpenLoot(ItemPile Loot, int Gold) : Transition;

    // The pause menu, optionally opened on a given tab.
    public sealed record OpenMenu(PauseTab? Tab = null) : Transition;

    public sealed record ShowTitle(TitleScreen Title) : Transition;

    public sealed record StartTitleScenery(TitleFlycam Flycam, ZoneEngine Scenery, Vector3 Corner) : Transition;

    public sealed record EndTitleScenery : Transition;
    public sealed record EndTitle : Transition;

    public sealed record Camp(CampOutcome Outcome) : Transition;

    // Time passed on its own: the rest a script's ending asked for.
    public sealed record Rest(int Hours) : Transition;

    public sealed record Say(string Text) : Transition;

    public sealed record LoadGame(string Path) : Transition;

    public sealed record StartBattle(BattleSetup Setup) : Transition;

    public sealed record StartCutScene(CutScene Scene, ZoneEngine Stage) : Transition;
    public sealed record EndCutScene(CutScene Scene) : Transition;

    public sealed record StartedBattle(Core.Combat.Battle Battle, ZoneEngine Arena) : Transition;

    public sealed record PauseBattle(bool PartyTab, bool CanFlee) : Transition;

    public sealed record EndBattle(Core.Combat.Battle Battle) : Transition;
    public sealed record PostBattle(BattleSpoils Spoils) : Transition;

    public sealed record GameOver : Transition;

    public sealed record Quit : Transition;

    public sealed record ToTitle : Transition;

    public sealed record ResumeTrek : Transition;

    public sealed record PlayCredits(bool Ending = false) : Transition;
    public sealed record EndCredits(bool Ending) : Transition;

    public sealed record PlayCinematic(CinematicRecord Cinematic) : Transition;
    public sealed record EndCinematic(CinematicRecord Cinematic) : Transition;

    public sealed record ReopenMenu(bool Theatre) : Transition;
}
