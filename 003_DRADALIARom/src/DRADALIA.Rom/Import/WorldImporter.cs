using System.Numerics;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Borg;
using DRADALIA.Rom.Db;
using DRADALIA.Rom.Engine;
using DRADALIA.Rom.Graphics;
using DRADALIA.Rom.Maps;
using DRADALIA.Rom.Quests;

namespace DRADALIA.Rom.Import;

/// <summary>
/// Builds the world records — map sets, terrain, weather, worldmap, camping, newgame, title and sky —
/// from the chunks, gradients, engine tables and 3D scenes the earlier importers read.
/// </summary>
internal static class WorldImporter
{
    /// <summary>The terrain whose weather falls as snow rather than rain.</summary>
    public const int SnowTerrain = 5;

    /// <summary>The rain scene's <c>RainSky</c> particle slot.</summary>
    public const int RainSky = 2;

    /// <summary>Imports every world record.</summary>
    public static void Import(ImportContext ctx)
    {
        ctx.Report("Map sets");
        ctx.WriteRecords("mapsets.json", BuildMapSets(ctx.Chunks, ctx.Audio, ctx.Engine.Regions));

        ctx.Report("Terrains");
        ctx.WriteRecords("terrains.json", BuildTerrains(ctx.Gradients, CampFactors.Read(ctx.Rom), ctx.Weather, ctx.Db.CampEncounters));
        ctx.WriteRecords("weather.json", new[] { BuildWeather(ctx.Weather, ctx.Gradients, ctx.ParticleSlots) });
        ctx.WriteRecords("worldmap.json", new[] { BuildWorldMap(ctx.Engine, WorldMapTowns.Read(ctx.Rom)) });
        ctx.WriteRecords("camping.json", new[] { BuildCamping(ctx.Engine) });
        ctx.WriteRecords("newgame.json", new[] { BuildNewGame(ctx.Db, ctx.Chunks) });
        ctx.WriteRecords("title.json", new[] { BuildTitle(ctx.Rom, ctx.Archive) });

        ctx.Report("Sky");
        ctx.WriteRecords("sky.json", BuildSky(ctx.Rom, ctx.Archive));
    }

    private static List<MapSetRecord> BuildMapSets(IReadOnlyList<MapChunk> chunks, AudioTables audio,
        IReadOnlyList<RegionChunk> regions)
    {
        Dictionary<(int Row, int Column), RecordId> region = regions.ToDictionary(
            r => (r.Row, r.Column), r => DbRecordIds.Flag(r.Flag));

        return Enum.GetValues<MapSet>().Select(set =>
        {
            RecordId id = RecordId.Decimal("mapset", (byte)set);
            string name = set.ToString();
            float cellSize = MapSets.CellSize(set);

            IEnumerable<ChunkEntry> entries = chunks.Where(c => c.Set == set).Select(c => new ChunkEntry(
                c.Row, c.Column,
                c.Scene != 0 ? RecordId.Hex("scene", c.Scene) : null,
                c.AltScene != 0 ? RecordId.Hex("scene", c.AltScene) : null,
                RecordId.Hex("map", c.Collision), c.Terrain,
                AudioFacts.ChunkMusic(c, audio) is { } m ? RecordId.Hex("sequence", m) : null,
                region.TryGetValue((c.Row, c.Column), out RecordId flag) ? flag : null));

            IReadOnlyList<RecordId>? music = AudioFacts.MapMusic(set, audio) is { Count: > 0 } tracks
                ? [.. tracks.Select(m => RecordId.Hex("sequence", m))]
                : null;

            return new MapSetRecord(id, name, cellSize, [.. entries], music, MapSets.Spawns(set, chunks));
        }).ToList();
    }

    /// <summary>
    /// The terrains' presentation: the sky gradient image and its inversion, the camp factor, the
    /// weather and its scale, whether it snows, the arena and, when encounters are given, the camp ambushes.
    /// </summary>
    internal static List<TerrainRecord> BuildTerrains(IReadOnlyList<int> gradients, float[] campFactors,
        WeatherTables weather, IReadOnlyList<CampEncounter>? camp = null)
    {
        return Enumerable.Range(0, 28).Select(t =>
        {
            var (gradient, inverted) = Skies.ForTerrain(t);
            return new TerrainRecord(
                RecordId.Decimal("terrain", t), RecordId.Hex("image", gradients[gradient]), inverted,
                campFactors[t], weather.Terrains[t], weather.Scales[t], t == SnowTerrain,
                Arenas.ForTerrain(t), camp is null ? null : CampAmbushes(camp, t));
        }).ToList();
    }

    /// <summary>
    /// The camp ambush rolls on <paramref name="terrain"/>: every camp encounter below the fifth level
    /// tier, ordered by tier, with its non-empty enemy groups; null when there are none.
    /// </summary>
    internal static IReadOnlyList<CampAmbush>? CampAmbushes(IReadOnlyList<CampEncounter> camp, int terrain) =>
        camp.Where(e => e.Terrain == terrain && e.LevelTier < 5)
            .OrderBy(e => e.LevelTier).ToList() is { Count: > 0 } rolls
        ? rolls.Select(r => new CampAmbush([.. r.Groups
            .Where(g => g.Enemy.Value != 0 && g.Max > 0)
            .Select(g => new PartyEnemy(DbRecordIds.Required(g.Enemy!, $"terrain {terrain}'s camp ambush"),
                g.Min, g.Max))])).ToList()
        : null;

    /// <summary>The terrain weather table and the two clear-calm weather effects' looks.</summary>
    internal static WeatherRecord BuildWeather(WeatherTables tables, IReadOnlyList<int> gradients,
        IReadOnlyList<int?> particleTextures)
    {
        RecordId? Particle(int slot) => slot < particleTextures.Count && particleTextures[slot] is { } t
            ? RecordId.Hex("texture", t) : null;

        return BuildWeather(tables, gradients) with
        {
            // The scene instances' particle styling over the engine's effects: the rain's blue tint and
            // fall, and the snow's white fall with its lateral drift.
            Rain = Particle(4) is { } rain && Particle(16) is { } drop
                ? new PrecipitationLook(rain, drop, new WeatherColor(0.546875f, 0.7421875f, 0.8203125f, 0.8f),
                    true, 0.075, 0, 6, -4, 240, 0, 2) : null,
            Snow = Particle(0) is { } snow
                ? new PrecipitationLook(snow, snow, new WeatherColor(1, 1, 1, 1), false,
                    0.03, 0.02, 6, -7, 360, -60, 0) : null,
        };
    }

    /// <summary>The weather rules: the seasons' precipitation codes, the rain sky's gradient, and
    /// the engine's rolls, fades, wind and lightning.</summary>
    internal static WeatherRecord BuildWeather(WeatherTables tables, IReadOnlyList<int> gradients) => new(
        RecordId.Decimal("weather", 0), tables.Seasons,
        // Stand-ins: none of the tables read here holds the engine's weather figures.
        KeepAtMost: 50, FallBelow: 50, IntensitySpread: 0.2f,
        FallFog: new WeatherRange(0.1f, 0.4f), Fog: new WeatherRange(0.3f, 0.7f),
        WindChance: 0.01f, WindTurn: 0.1f, WindRise: new WeatherRange(-0.05f, 0.05f), WindGust: 0.1f, WindMaxSpeed: 1f,
        FallRate: 0.002f, FogRate: 0.002f, LightningEvery: 30, LightningShare: 0.05f,
        RainSky: RecordId.Hex("image", gradients[RainSky]));

    /// <summary>The world map: its flag-gated pieces, its towns and its fixed layout.</summary>
    internal static WorldMapRecord BuildWorldMap(EngineTables tables, IReadOnlyList<WorldMapTown> towns) => new(
        RecordId.Decimal("worldmap", 0),
        [.. tables.WorldMap.Select(p => new MapPiece(DbRecordIds.Flag(p.Flag),
            RecordId.Hex("image", p.Image), p.X, p.Y))],
        [.. towns.Select(t => new MapTown(RecordId.Hex("image", t.Image), t.X, t.Y))],
        RecordId.Hex("image", 246), RecordId.Decimal("mapset", 0),
        new Vector2(35, 29), 4,
        new Vector2(6.15f, 6.68f));

    /// <summary>Camping: the prompt, the permit flag, setup timing, dialogue flags, the footprint map and the camp thresholds.</summary>
    internal static CampingRecord BuildCamping(EngineTables tables) => new(
        RecordId.Decimal("camping", 0), "The party cannot camp here.",
        DbRecordIds.Flag(5004),
        15, 10, 60f / 900f, 0.5f, 24000,
        DbRecordIds.Flag(4240),
        [.. tables.CampDialogueFlags.Select(f => DbRecordIds.Flag(f))], RecordId.Hex("map", 6236),
        [5, 10, 15, 20]);

    /// <summary>The new game: the first overworld spawn and Alaron.</summary>
    internal static NewGameRecord BuildNewGame(GameDb db, IReadOnlyList<MapChunk> chunks)
    {
        SpawnPoint spawn = MapSets.Spawns(MapSet.Overworld, chunks).Single(p => p.Portal == 0);

        return new NewGameRecord(RecordId.Decimal("newgame", 0),
            new ChunkRef(RecordId.Decimal("mapset", 0), spawn.Row, spawn.Column),
            spawn.Position, 10,
            DbRecordIds.For(db.Entities[153].Id) ?? throw new InvalidDataException(
                "The entity DB has no Alaron at position 153."),
            1u);
    }

    /// <summary>The title: the flycams' scenes, positions and skip targets.</summary>
    internal static TitleRecord BuildTitle(RomImage rom, BorgArchive archive)
    {
        IReadOnlyList<Flycam> flycams = TitleTables.ReadFlycams(rom);

        return new TitleRecord(RecordId.Decimal("title", 0), [.. flycams.Select((f, i) =>
        {
            Borg6Animation positions = Borg6Animation.Parse(archive.Read(f.Animation));

            return new TitleFlycam(RecordId.Hex("scene", positions.Scene), RecordId.Hex("animation", f.Animation),
                positions.Length, f.Row, f.Column, f.OriginRow, f.OriginColumn, i == 4);
        })]);
    }

    /// <summary>The sky: the sun, the moon and its phase images, the stars, the clouds and the lens flare.</summary>
    private static SkyRecord BuildSky(RomImage rom, BorgArchive archive)
    {
        HashSet<int> uiImages = archive.Listings.Where(l => l.Type == BorgType.UiImage).Select(l => l.Index).ToHashSet();

        RecordId Image(int index) => uiImages.Contains(index)
            ? RecordId.Hex("image", index)
            : throw new InvalidDataException($"The sky's image 0x{index:X} isn't a Borg8 in {rom.Version.Name}.");

        SkyBody Body(SkyObjectEntry o, int image, float? scale = null) => new(Image(image), scale ?? o.Scale, o.Height, o.Azimuth, o.Color);

        IReadOnlyList<SkyObjectEntry> objects = Skies.ReadSkyObjects(rom);
        var (first, second, third, fourth, fifth, moon) = Skies.MoonImages;
        MoonImages moons = new(Image(first), Image(second), Image(third), Image(fourth), Image(fifth), Image(moon));

        return new SkyRecord(RecordId.Decimal("sky", 0),
            Body(objects.Single(o => o.Kind == SkyObjectKind.Sun), 418),
            Body(objects.Single(o => o.Kind == SkyObjectKind.Moon), moon),
            moons,
            [.. objects.Where(o => o.Kind == SkyObjectKind.Star)
                .Select(o => Body(o, 417, 0.19f))],
            [.. Skies.CloudImages.Select(i => Image(i))],
            [.. Skies.ReadClouds(rom).Select(c => new Cloud(c.Image, c.X, c.Z, c.Alpha, c.Cover))],
            [.. Skies.FlareImages.Select(i => Image(i))],
            [.. Skies.ReadLensFlare(rom).Select(f => new FlarePiece(f.Image, f.Distance, f.Scale, f.Color))]);
    }
}
