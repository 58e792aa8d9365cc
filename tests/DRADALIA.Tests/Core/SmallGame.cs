using DRADALIA.Core;
using DRADALIA.Plugins;

namespace DRADALIA.Tests.Core;

/// <summary>One small hand-written plugin, "aidyn", with the few records of each kind the Core jobs read.</summary>
public sealed class SmallGame : IDisposable
{
    private readonly PluginFolders _folders = new();

    public SmallGame()
    {
        Folder = _folders.Write("aidyn", "[" + string.Join(",\n", Records()) + "]");
        Plugins = PluginSet.Load([Folder]);
    }

    public string Folder { get; }
    public PluginSet Plugins { get; }

    public GameState NewGame() => GameState.NewGame(Plugins);

    public void Dispose() => _folders.Dispose();

    private static IEnumerable<string> Records()
    {
        for (var s = 0; s < 7; s++)
            yield return $$"""{ "id": "aidyn:stat/{{s}}", "name": "Stat {{s}}", "baseCap": 30, "cap": 30, "trainingCost": 1 }""";
        for (var s = 0; s < 12; s++)
            yield return $$"""{ "id": "aidyn:skill/{{s}}", "name": "Skill {{s}}", "trainingCost": 1, "baseCap": 10, "cap": 10 }""";
        for (var s = 0; s < 12; s++)
            yield return $$"""{ "id": "aidyn:weaponskill/{{s}}", "name": "Weapon {{s}}", "trainingCost": 1, "baseCap": 10, "cap": 10 }""";
        for (var f = 0; f < 4; f++)
            yield return $$"""{ "id": "aidyn:flag/{{f}}" }""";
        yield return """{ "id": "aidyn:progression/0", "levels": [0, 100, 300], "expAward": 1, "training": { "firstLevelGold": 10, "goldPerLevel": 20, "trainerExp": 1, "freeTrainers": [], "spellMaxLevel": 5 } }""";
        yield return """{ "id": "aidyn:magic/0", "roundTicks": 60, "mostDisabled": 3, "improvement": 1, "maxLevel": 15, "keptAfterBattle": [] }""";
        yield return """{ "id": "aidyn:inventory/0", "stackLimit": 99, "generalSlots": 40, "spice": "aidyn:item/0x0001", "herb": "aidyn:item/0x0002", "gemstone": "aidyn:item/0x0003", "defaultIcon": "aidyn:image/0x0001", "merchantStep": 0.1, "sellShare": 0.5, "refused": [], "replaced": [], "firstPotionFlag": "aidyn:flag/3" }""";
        yield return """{ "id": "aidyn:stateflags/0", "moonPhase": [], "timeOfDay": [], "dayOfSeason": [], "season": [], "dayOfWeek": [], "week": [], "rain": [], "terrain": [], "newJournalEntry": "aidyn:flag/2" }""";
        yield return """{ "id": "aidyn:weather/0", "seasons": [0, 0, 0, 0], "keepAtMost": 1, "fallBelow": 0, "intensitySpread": 0, "fallFog": { }, "fog": { }, "windChance": 0, "windTurn": 0, "windRise": { }, "windGust": 0, "windMaxSpeed": 0, "fallRate": 0, "fogRate": 0, "lightningEvery": 0, "lightningShare": 0 }""";
        yield return """{ "id": "aidyn:newgame/0", "chunk": { "mapSet": "aidyn:mapset/0", "row": 1, "column": 1 }, "position": [8, 8], "height": 0, "leader": "aidyn:entity/0x023F", "gold": 100 }""";
        yield return """{ "id": "aidyn:mapset/0", "label": "Field", "cellSize": 64, "chunks": [ { "row": 1, "column": 1, "map": "aidyn:map/0x0001", "terrain": 0 } ] }""";
        yield return """{ "id": "aidyn:map/0x0001", "objects": [] }""";
        yield return """{ "id": "aidyn:entity/0x023F", "name": "Alaron", "level": 1, "attributes": { "intelligence": 10, "willpower": 10, "dexterity": 10, "endurance": 10, "strength": 10, "stamina": 10 }, "skills": { }, "weaponSkills": { }, "spells": [], "weapons": [], "resistances": [] }""";
    }
}
