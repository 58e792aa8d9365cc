/*
 * Writes a throwaway plugin named aidyn, made of one JSON array of records plus collision meshes
 * and sky images under its assets folder, and loads it as the PluginSet the Core tests start their
 * games from. The records point at one another by id. The new game puts Alaron with 100 gold in
 * chunk row 1, column 1 of mapset/0, whose map holds chests, a merchant and gates. Triggers tie
 * the opening cinematic, the elder's cut scene and the game over together, and mapset/16 is the
 * battle arena. Every file is written in the constructor before PluginSet.Load runs.
 */
using System.Numerics;
using System.Text.Json.Nodes;
using DRADALIA.Core;
using DRADALIA.Plugins;
using DRADALIA.Rom.Graphics;

namespace DRADALIA.Tests.Core;

/// <summary>One small hand-written plugin, "aidyn", with the few records of each kind the Core jobs read.</summary>
public sealed class SmallGame : IDisposable
{
    /// <summary>
    /// Owns the folders the plugin is written into; Dispose hands them back.
    /// </summary>
    private readonly PluginFolders _folders = new();

    public SmallGame()
    {
        // The records become one JSON array; Write returns the plugin's folder, which the assets
        // below are placed under.
        Folder = _folders.Write("aidyn", "[" + string.Join(",\n", Records()) + "]");
        // a chunk's floor, facing up; A01 has a wall across it at z = 2, facing +z
        Vector3[][] floor = [[new(0, 0, 0), new(64, 0, 64), new(64, 0, 0)], [new(0, 0, 0), new(0, 0, 64), new(64, 0, 64)]];
        // Map 0x0001, A01, gets the floor plus two triangles standing from y 0 to 8 along z = 2,
        // the wall TrekTests walks into.
        WriteAsset("map/0x0001.glb", Collision([.. floor, [new(0, 0, 2), new(64, 0, 2), new(64, 8, 2)], [new(0, 0, 2), new(64, 8, 2), new(0, 8, 2)]]));
        // A02, A03 and the arena map have only the floor.
        WriteAsset("map/0x0002.glb", Collision(floor));
        WriteAsset("map/0x0003.glb", Collision(floor));
        WriteAsset("map/0x0010.glb", Collision(floor));
        // The sky that both terrains name.
        WriteAsset("image/0x0010.png", SkyGradient(255));
        WriteAsset("image/0x0011.png", SkyGradient(60)); // the rain's
        // Loaded last, once every record and asset file is in place.
        Plugins = PluginSet.Load([Folder]);
    }

    public string Folder { get; }
    public PluginSet Plugins { get; }

    /// <summary>
    /// Each call gives a fresh game from the same loaded plugins, which tests also use to load
    /// saves.
    /// </summary>
    public GameState NewGame() => GameState.NewGame(Plugins);

    public void Dispose() => _folders.Dispose();

    private void WriteAsset(string path, byte[] bytes)
    {
        // Paths follow the record ids, so map/0x0001.glb sits beside the aidyn:map/0x0001 record's
        // id.
        var file = Path.Combine(Folder, "assets", "aidyn", path);
        // The subfolder is created first, since WriteAllBytes needs the directory to exist.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, bytes);
    }

    /// <summary>A map's collision GLB as the importer writes it: plain triangles of surface 0.</summary>
    private static byte[] Collision(Vector3[][] triangles)
    {
        var gltf = new GltfBuilder();
        // One zero per vertex, three per triangle: A01's four triangles take 12.
        var zeros = new float[triangles.Length * 3];
        // The positions and three per-vertex scalar attributes, all zero, go into a single
        // primitive of a single mesh.
        var mesh = gltf.AddMesh(new JsonObject
        {
            ["primitives"] = new JsonArray(new JsonObject
            {
                ["attributes"] = new JsonObject
                {
                    ["POSITION"] = gltf.AddPositions([.. triangles.SelectMany(t => t)]),
                    ["_SURFACE"] = gltf.AddScalars(zeros), ["_ROLE"] = gltf.AddScalars(zeros), ["_FLAGS"] = gltf.AddScalars(zeros),
                },
            }),
        });
        // A single node holds the mesh, and the GLB is built from it.
        return gltf.ToGlb([gltf.AddNode(new JsonObject { ["mesh"] = mesh })]);
    }

    /// <summary>A sky: 12 columns of the day by 37 rows, each column its own colour.</summary>
    private static byte[] SkyGradient(byte blue)
    {
        // 12 by 37 pixels with an alpha channel.
        var png = BigGustave.PngBuilder.Create(12, 37, true);
        for (var x = 0; x < 12; x++)
            for (var y = 0; y < 37; y++)
                png.SetPixel(new BigGustave.Pixel((byte)(x * 20), (byte)(y * 6), blue, 255, false), x, y);
        return png.Save();
    }

    private static IEnumerable<string> Records()
    {
        // Seven stats, then twelve skills and twelve weapon skills, each numbered from 0; the $$
        // raw strings keep single braces as JSON and interpolate with double ones.
        for (var s = 0; s < 7; s++)
            yield return $$"""{ "id": "aidyn:stat/{{s}}", "name": "Stat {{s}}", "baseCap": 30, "cap": 30, "trainingCost": 1 }""";
        for (var s = 0; s < 12; s++)
            yield return $$"""{ "id": "aidyn:skill/{{s}}", "name": "Skill {{s}}", "trainingCost": 1, "baseCap": 10, "cap": 10 }""";
        for (var s = 0; s < 12; s++)
            yield return $$"""{ "id": "aidyn:weaponskill/{{s}}", "name": "Weapon {{s}}", "trainingCost": 1, "baseCap": 10, "cap": 10 }""";
        // Flags 0 to 5; only flag 4 gets a journal link, to journal/0.
        for (var f = 0; f < 6; f++)
            yield return $$"""{ "id": "aidyn:flag/{{f}}"{{(f == 4 ? ", \"journal\": \"aidyn:journal/0\"" : "")}} }""";
        // derived: both 4 and 5; not 4; more than one of 3, 4 and 5
        yield return """{ "id": "aidyn:flag/6", "formula": { "kind": "logic", "op": "and", "operand": 0, "inputs": [ "aidyn:flag/4", "aidyn:flag/5" ] } }""";
        yield return """{ "id": "aidyn:flag/7", "formula": { "kind": "logic", "op": "not", "operand": 0, "inputs": [ "aidyn:flag/4" ] } }""";
        yield return """{ "id": "aidyn:flag/8", "formula": { "kind": "count", "op": "greater", "operand": 1, "inputs": [ "aidyn:flag/3", "aidyn:flag/4", "aidyn:flag/5" ] } }""";
        // Journal entry 0 is tied back to flag 4.
        yield return """{ "id": "aidyn:journal/0", "flag": "aidyn:flag/4", "text": "The gate stands open." }""";
        yield return """{ "id": "aidyn:progression/0", "levels": [0, 100, 300], "expAward": 1, "training": { "firstLevelGold": 10, "goldPerLevel": 20, "trainerExp": 1, "freeTrainers": [], "spellMaxLevel": 5 } }""";
        yield return """
            { "id": "aidyn:magic/0", "roundTicks": 60, "mostDisabled": 3, "improvement": 1, "maxLevel": 15, "keptAfterBattle": [],
              "chance": { "intelligence": 10, "level": 10, "characterLevel": 0, "minimum": 5, "byPartOfDay": [1, 1, 1, 1], "byMoon": [1, 1, 1, 1, 1, 1, 1, 1] },
              "resist": { "willpower": 0, "endurance": 0, "level": 0, "sameAspect": 1, "otherAspect": 1 } }
            """;
        // a bolt any foe takes, and a lance only the sun's own take
        yield return """{ "id": "aidyn:spell/0x0300", "name": "Fire bolt", "school": "elemental", "stamina": 1, "targetCount": "one", "targetType": "enemy", "range": 10, "effects": [ { "type": "damage", "dice": { "flat": 2 }, "elements": [ "fire" ] } ] }""";
        // Alaron knows both spells at level 1.
        yield return """{ "id": "aidyn:spell/0x0301", "name": "Sun lance", "school": "elemental", "stamina": 1, "targetCount": "one", "targetType": "enemy", "special": "solarAspect", "range": 10, "effects": [ { "type": "damage", "dice": { "flat": 2 }, "elements": [ "solar" ] } ] }""";
        // firstPotionFlag is flag 3, the same flag the merchant's Farewell sets and ScriptTests
        // checks.
        yield return """{ "id": "aidyn:inventory/0", "stackLimit": 99, "generalSlots": 40, "spice": "aidyn:item/0x0001", "herb": "aidyn:item/0x0002", "gemstone": "aidyn:item/0x0003", "defaultIcon": "aidyn:image/0x0001", "merchantStep": 0.1, "sellShare": 0.5, "refused": [], "replaced": [], "firstPotionFlag": "aidyn:flag/3" }""";
        yield return """{ "id": "aidyn:stateflags/0", "moonPhase": [], "timeOfDay": [], "dayOfSeason": [], "season": [], "dayOfWeek": [], "week": [], "rain": [], "terrain": [], "newJournalEntry": "aidyn:flag/2" }""";
        // weather rolled afresh at each part of day: rain wherever the terrain's chance is 100, else clear
        yield return """
            { "id": "aidyn:weather/0", "seasons": [0, 0, 0, 0, 0, 0], "keepAtMost": 0, "fallBelow": 101, "intensitySpread": 0,
              "fallFog": { "min": 0.2, "max": 0.2 }, "fog": { "min": 0.1, "max": 0.1 }, "windChance": 0, "windTurn": 0, "windRise": { "min": 0, "max": 0 },
              "windGust": 0, "windMaxSpeed": 0, "fallRate": 0.05, "fogRate": 0.01, "lightningEvery": 0, "lightningShare": 0, "rainSky": "aidyn:image/0x0011",
              "rain": { "drop": "aidyn:image/0x0012", "splash": "aidyn:image/0x0013", "color": { "r": 1, "g": 1, "b": 1, "a": 1 }, "splashes": true,
                "fall": 0.5, "fallPerIntensity": 0, "interval": 2, "intervalPerIntensity": 0, "life": 30, "lifePerIntensity": 0, "splashesSooner": 0 } }
            """;
        yield return """{ "id": "aidyn:sounds/0", "menu": { }, "script": [], "containers": [], "explosions": [], "rain": "aidyn:sequence/0x0001", "thunder": [], "kinds": [] }""";
        yield return """{ "id": "aidyn:sky/0", "sun": { "color": [255, 255, 255, 255] }, "moon": { "color": [255, 255, 255, 255] }, "moonPhases": { }, "stars": [], "cloudImages": [], "clouds": [], "flareImages": [], "lensFlare": [] }""";
        yield return """{ "id": "aidyn:font/0", "image": "aidyn:image/0x0002", "rows": 1, "columns": 1, "cellWidth": 8, "cellHeight": 8, "widths": [8], "glyphs": { } }""";
        // terrain/0, A01's ground, has a camp value; terrain/1 below has none, so SessionTests
        // sees camping refused there.
        yield return """{ "id": "aidyn:terrain/0", "sky": "aidyn:image/0x0010", "skyDrawn": true, "camp": 0.5, "arenas": [ { "min": 0, "max": 0 } ] }""";
        // terrain/1, used by A02 and A03, has a precipitation of 100, which the weather record
        // rains on, and a scale of 0.5, the rain intensity TrekTests expects.
        yield return """{ "id": "aidyn:terrain/1", "sky": "aidyn:image/0x0010", "skyDrawn": true, "precipitation": 100, "precipitationScale": 0.5 }""";
        // cannotCamp is the refusal text SessionTests reads; campsite names map 0x0002.
        yield return """{ "id": "aidyn:camping/0", "cannotCamp": "Not here.", "heal": 1, "effectTicks": 60, "scenes": [], "campsite": "aidyn:map/0x0002" }""";
        yield return """{ "id": "aidyn:worldmap/0", "pieces": [], "towns": [], "mapSet": "aidyn:mapset/0", "origin": [10, 10], "firstColumn": 1, "step": [4, 4] }""";
        // A new game starts at local [8, 8] of chunk row 1, column 1, with Alaron leading and 100
        // gold.
        yield return """{ "id": "aidyn:newgame/0", "chunk": { "mapSet": "aidyn:mapset/0", "row": 1, "column": 1 }, "position": [8, 8], "height": 0, "leader": "aidyn:entity/0x023F", "gold": 100 }""";
        // Three chunks in row 1, columns 1 to 3, 64 units a cell; TrekTests finds A01's corner at
        // x 64, z 64 and A02's at z 128, so each column lies one cell further along z.
        yield return """{ "id": "aidyn:mapset/0", "label": "Field", "cellSize": 64, "chunks": [ { "row": 1, "column": 1, "map": "aidyn:map/0x0001", "terrain": 0 }, { "row": 1, "column": 2, "map": "aidyn:map/0x0002", "terrain": 1 }, { "row": 1, "column": 3, "map": "aidyn:map/0x0003", "terrain": 1 } ] }""";
        // A03's map has no objects.
        yield return """{ "id": "aidyn:map/0x0003", "objects": [] }""";
        // A01's objects: an open chest, a locked one, a gate to A02, the merchant, and a gate to nowhere
        yield return """
            { "id": "aidyn:map/0x0001", "objects": [
              { "type": "container", "index": 0, "position": [8, 0, 6], "radius": 1, "kind": "chest", "gold": 25, "item": "aidyn:item/0x0004" },
              { "type": "container", "index": 1, "position": [20, 0, 8], "radius": 1, "kind": "chest", "lockLevel": 1, "gold": 5 },
              { "type": "teleporter", "index": 2, "position": [40, 0, 8], "radius": 1, "tangible": true, "name": "Gate",
                "destination": { "mapSet": "aidyn:mapset/0", "row": 1, "column": 2 } },
              { "type": "dialogue", "index": 3, "position": [30, 0, 8], "radius": 2, "script": "aidyn:dialogue/0x0500", "name": "Merchant" },
              { "type": "teleporter", "index": 4, "position": [50, 0, 8], "radius": 1, "tangible": true, "name": "Broken gate",
                "destination": { "mapSet": "aidyn:mapset/0", "row": 9, "column": 9 } } ] }
            """;
        // the merchant's greeting: a line, then a choice between leaving and the shop
        yield return """
            { "id": "aidyn:dialogue/0x0500", "number": 0, "mode": "conversation", "nodes": [
              { "index": 0, "kind": "line", "text": "Welcome.", "ops": [ { "command": "setSpeaker", "target": "aidyn:entity/0x0400" } ], "links": [1] },
              { "index": 1, "kind": "menu", "text": "What will it be?", "links": [2, 3] },
              { "index": 2, "kind": "line", "text": "Farewell.", "ops": [ { "command": "setFlag", "target": "aidyn:flag/3" }, { "command": "endDialogue" } ] },
              { "index": 3, "kind": "line", "text": "Your wares?", "ops": [ { "command": "shop" } ] } ] }
            """;
        // Map 0x0002, A02: a one-goblin party dropping loot/0x0001, and the elder's dialogue
        // object, staged in chunk row 1, column 1.
        yield return """
            { "id": "aidyn:map/0x0002", "objects": [
              { "type": "monsterParty", "index": 0, "position": [30, 0, 30], "radius": 1, "entity": "aidyn:entity/0x0100", "loot": "aidyn:loot/0x0001",
                "minSize": 1, "maxSize": 1, "enemies": [ { "entity": "aidyn:entity/0x0100", "min": 1, "max": 1 } ] },
              { "type": "dialogue", "index": 1, "position": [60, 0, 60], "radius": 1, "script": "aidyn:dialogue/0x0501", "name": "Elder",
                "stage": { "mapSet": "aidyn:mapset/0", "row": 1, "column": 1 } } ] }
            """;
        // the elder's cut-scene, and the one a lost battle plays, each one line
        yield return """{ "id": "aidyn:dialogue/0x0501", "number": 1, "mode": "cutscene", "nodes": [ { "index": 0, "kind": "line", "text": "Long ago." } ] }""";
        yield return """{ "id": "aidyn:dialogue/0x0502", "number": 2, "mode": "cutscene", "nodes": [ { "index": 0, "kind": "line", "text": "All is lost." } ] }""";
        // The help-mode script SessionTests reaches from the system tab.
        yield return """{ "id": "aidyn:dialogue/0x054B", "number": 1355, "mode": "help", "nodes": [ { "index": 0, "kind": "line", "text": "Start opens the menu." } ] }""";
        // the opening: a one-shot cinematic as the game starts, then the elder's scene; the lost battle's scene ends the game
        yield return """
            { "id": "aidyn:cinematic/0", "title": "Opening", "doneFlag": "aidyn:flag/5", "shots": [ { "scene": "aidyn:scene/0x0001",
              "animation": "aidyn:animation/0x0001", "length": 5, "music": "aidyn:sequence/0x0001", "near": 1, "far": 100, "captions": [], "fades": [] } ] }
            """;
        // Trigger 0 plays the Opening on game.started, trigger 1 runs a script when that cinematic
        // ends, and trigger 2 ends the game when the lost battle's scene ends.
        yield return """{ "id": "aidyn:trigger/0", "on": "game.started", "if": [], "do": [ { "type": "cinematic", "play": "aidyn:cinematic/0" } ] }""";
        yield return """{ "id": "aidyn:trigger/1", "on": "cinematic.ended", "subject": "aidyn:cinematic/0", "if": [], "do": [ { "type": "script", "from": "aidyn:voxel/0x0002/1" } ] }""";
        yield return """{ "id": "aidyn:trigger/2", "on": "script.ended", "subject": "aidyn:dialogue/0x0502", "if": [], "do": [ { "type": "gameOver" } ] }""";
        // the arena: one chunk with a spawn for each side
        yield return """{ "id": "aidyn:mapset/16", "label": "Arenas", "cellSize": 64, "chunks": [ { "row": 1, "column": 1, "map": "aidyn:map/0x0010", "terrain": 0 } ] }""";
        // The arena's spawn points, one for each side, a unit apart along z.
        yield return """
            { "id": "aidyn:map/0x0010", "objects": [
              { "type": "refPoint", "index": 0, "position": [10, 0, 10], "radius": 1, "name": "good4a" },
              { "type": "refPoint", "index": 1, "position": [10, 0, 11], "radius": 1, "name": "bad4a" } ] }
            """;
        // gameOver pairs map 0x0002 with the 0x0502 scene a lost battle plays; the fallback is the
        // goblin's entity.
        yield return """
            { "id": "aidyn:combat/0", "ally": "aidyn:entity/0x0101", "bystanders": [], "fallback": "aidyn:entity/0x0100", "noFlee": [], "flee": [], "fleeByEncounter": [],
              "gameOver": { "map": "aidyn:map/0x0002", "script": "aidyn:dialogue/0x0502" } }
            """;
        // The goblin: every listed attribute 1, no weapons, worth 50 experience.
        yield return """{ "id": "aidyn:entity/0x0100", "name": "Goblin", "level": 0, "attributes": { "intelligence": 1, "willpower": 1, "dexterity": 1, "endurance": 1, "strength": 1, "stamina": 0 }, "skills": { }, "weaponSkills": { }, "spells": [], "weapons": [], "resistances": [], "experience": 50 }""";
        // The brigand is far stronger than Alaron and carries the same sword, so SessionTests can
        // lose a battle to him.
        yield return """{ "id": "aidyn:entity/0x0102", "name": "Brigand", "level": 5, "attributes": { "intelligence": 5, "willpower": 5, "dexterity": 20, "endurance": 20, "strength": 20, "stamina": 10 }, "skills": { "warrior": 5 }, "weaponSkills": { "sword": 10 }, "spells": [], "weapons": [ "aidyn:weapon/0x0200" ], "resistances": [], "experience": 50 }""";
        // Exactly 7 gold and two gemstones every time, since each min equals its max and the
        // chance is 100.
        yield return """{ "id": "aidyn:loot/0x0001", "name": "Goblin's purse", "goldMin": 7, "goldMax": 7, "weaponChances": [], "drops": [ { "item": "aidyn:item/0x0003", "chance": 100, "min": 2, "max": 2 } ] }""";
        // Alaron, the leader: a thief of 3 whose 10 stamina TrekTests' lock picking spends, a
        // sword skill of 3, and both spells.
        yield return """{ "id": "aidyn:entity/0x023F", "name": "Alaron", "level": 1, "attributes": { "intelligence": 30, "willpower": 10, "dexterity": 10, "endurance": 10, "strength": 10, "stamina": 10 }, "skills": { "alchemist": 2, "thief": 3, "warrior": 1, "wizard": 2 }, "weaponSkills": { "sword": 3 }, "spells": [ { "spell": "aidyn:spell/0x0300", "level": 1 }, { "spell": "aidyn:spell/0x0301", "level": 1 } ], "weapons": [ "aidyn:weapon/0x0200" ], "resistances": [] }""";
        yield return """{ "id": "aidyn:weapon/0x0200", "name": "Short sword", "price": 20, "class": "sword", "hit": 50, "damage": 2, "range": 0 }""";
        yield return """{ "id": "aidyn:weapon/0x0202", "name": "War axe", "price": 40, "class": "hafted", "requiredStrength": 20, "damage": 4, "range": 0 }""";
        yield return """{ "id": "aidyn:armor/0x0201", "name": "Leather armor", "price": 30, "slot": "body", "protection": 2 }""";
        yield return """{ "id": "aidyn:armor/0x0203", "name": "Buckler", "price": 15, "slot": "shield", "protection": 1 }""";
        yield return """{ "id": "aidyn:weapon/0x0204", "name": "Short bow", "price": 25, "class": "missile", "damage": 2, "range": 8 }""";
        yield return """{ "id": "aidyn:item/0x0006", "name": "Healing potion", "kind": "potion", "price": 15 }""";
        // Two herbs make a healing potion.
        yield return """{ "id": "aidyn:recipe/0", "skill": "aidyn:skill/0", "product": "aidyn:item/0x0006", "ingredients": [ { "item": "aidyn:item/0x0002", "count": 2 } ], "level": 1, "step": 0 }""";
        // a merchant with a shop, and a soldier who teaches
        yield return """{ "id": "aidyn:entity/0x0400", "name": "Merchant", "level": 1, "attributes": { }, "skills": { "merchant": 2 }, "weaponSkills": { }, "spells": [], "weapons": [], "resistances": [] }""";
        yield return """{ "id": "aidyn:entity/0x0401", "name": "Old soldier", "level": 3, "attributes": { }, "skills": { "warrior": 5 }, "weaponSkills": { }, "spells": [], "weapons": [], "resistances": [] }""";
        // The merchant's shop stocks only rope.
        yield return """{ "id": "aidyn:shop/0", "shopkeeper": "aidyn:entity/0x0400", "stock": [ { "item": "aidyn:item/0x0005" } ] }""";
        yield return """{ "id": "aidyn:item/0x0005", "name": "Rope", "kind": "misc", "price": 10 }""";
        yield return """{ "id": "aidyn:item/0x0001", "name": "Spice", "kind": "misc", "price": 2 }""";
        yield return """{ "id": "aidyn:item/0x0002", "name": "Herb", "kind": "misc", "price": 2 }""";
        yield return """{ "id": "aidyn:item/0x0003", "name": "Gemstone", "kind": "misc", "price": 5 }""";
        // The key that chest 0 holds.
        yield return """{ "id": "aidyn:item/0x0004", "name": "Old key", "kind": "key", "price": 1 }""";
    }
}
