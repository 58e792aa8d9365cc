/*
 * Converts the ROM's Borg9 collision maps into map records and assets. Import writes minimap
 * records and parses each distinct collision map named by the chunk table. It applies corrections,
 * then passes object lists, spatial grids and neighbour bits to BuildMaps. The records are written
 * grouped by map set, plus one collision glTF per map. BuildMap turns each voxel object into a
 * typed MapObject according to its data. It checks references to other objects, archive entries,
 * chunks and database items, and throws InvalidDataException when one doesn't resolve.
 */
using System.Numerics;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Borg;
using DRADALIA.Rom.Db;
using DRADALIA.Rom.Engine;
using DRADALIA.Rom.Graphics;
using DRADALIA.Rom.Maps;

namespace DRADALIA.Rom.Import;

internal static class MapImporter
{
    /// <summary>
    /// Borg index compared against a scene object's second model; a match sets GoesOut on the
    /// resulting SceneObject.
    /// </summary>
    internal const int OrianaLight = 14154;

    /// <summary>
    /// Order matters: maps are parsed and corrected before BuildMaps, Grid and DrawnNeighbours read
    /// from them.
    /// </summary>
    public static void Import(ImportContext ctx)
    {
        ctx.Report("Minimaps");
        ctx.WriteRecords("minimaps.json", MinimapImporter.Build(Minimaps.Read(ctx.Rom)));

        ctx.Report("Maps and collision");
        var chunks = ctx.Chunks;
        // Several chunks can share one collision map, so indices are deduplicated and sorted and
        // each map is parsed once; MapCorrections then receives this same dictionary.
        var maps = chunks.Select(c => c.Collision).Distinct().Order().ToDictionary(i => i, i => Borg9Map.Parse(ctx.Archive.Read(i)));
        MapCorrections.Apply(chunks, maps, ctx.Options);
        // Loot ids are passed in database order because lootRecord indexes this list by position.
        var records = BuildMaps(ctx.Archive, chunks, maps.ToDictionary(m => m.Key, m => m.Value.Objects),
            [.. ctx.Db.Loot.Select(l => l.Id)],
            maps.ToDictionary(m => m.Key, m => Grid(m.Value)),
            maps.ToDictionary(m => m.Key, m => m.Value.DrawnNeighbours));
        // Maps each record id back to the sets of the chunks using it; the Single below throws if
        // one map is used by chunks of different sets.
        var setOf = chunks.ToLookup(c => RecordId.Hex("map", c.Collision), c => c.Set);
        foreach (var group in records.GroupBy(m => setOf[m.Id].Distinct().Single()))
            ctx.WriteRecords(Path.Combine("maps", $"{group.Key}.json"), group.ToList());

        foreach (var (index, map) in maps)
        {
            // When several chunks share a collision map, the first in chunk order is the one
            // exported with it.
            var chunk = chunks.First(c => c.Collision == index);
            ctx.WriteAsset(RecordId.Hex("map", index), "glb", CollisionGltf.Export([(chunk, map)], false));
        }
    }

    /// <summary>
    /// Returns one record per entry of maps in ascending index order; a map missing from grids or
    /// neighbours gets a null Grid or DrawnNeighbours.
    /// </summary>
    internal static List<MapRecord> BuildMaps(BorgArchive archive, IReadOnlyList<MapChunk> chunks,
        IReadOnlyDictionary<int, IReadOnlyList<VoxelObject>> maps, IReadOnlyList<ItemId> lootTables,
        IReadOnlyDictionary<int, ObjectGrid>? grids = null, IReadOnlyDictionary<int, byte>? neighbours = null)
    {
        // ToDictionary throws if the archive lists the same index twice.
        var types = archive.Listings.ToDictionary(l => l.Index, l => l.Type);
        var empty = new Dictionary<int, bool>();
        // Reports whether a scene Borg draws nothing: false for anything not listed as a Scene,
        // otherwise true when no draw passes SceneGltf.IsDrawn. Results are cached in empty so a
        // scene used by many objects is parsed once.
        bool ScenePair(int borg)
        {
            if (types.GetValueOrDefault(borg) != BorgType.Scene) return false;
            if (!empty.TryGetValue(borg, out var hidden))
            {
                var scene = Borg5Scene.Parse(archive.Read(borg));
                // Models are parsed in scene order so a draw's Model value indexes this list
                // directly.
                var models = scene.Models.Select(m => Borg2Geometry.Parse(archive.Read(m))).ToList();
                empty[borg] = hidden = !scene.Draws.Any(d => SceneGltf.IsDrawn(models[d.Model], d.DisplayList));
            }
            return hidden;
        }
        // Lets teleporters and dialogues resolve a (set, row, column) destination to its collision
        // map; duplicate coordinates make ToDictionary throw.
        var chunkMaps = chunks.ToDictionary(c => (c.Set, c.Row, c.Column), c => c.Collision);
        return maps.OrderBy(m => m.Key).Select(m =>
        {
            // Neighbour bits of zero, or a map absent from neighbours, become null rather than an
            // empty Neighbours value.
            var record = BuildMap(m.Key, m.Value, types, chunkMaps, maps, lootTables, ScenePair) with
            {
                Grid = grids?.GetValueOrDefault(m.Key),
                DrawnNeighbours = neighbours is { } n && n.GetValueOrDefault(m.Key) is > 0 and var bits
                ? (Neighbours)bits : null,
            };
            return record;
        }).ToList();
    }

    private static ObjectGrid Grid(Borg9Map map)
    {
        // Code objects are removed from the cell lists just as BuildMap skips them, so grid
        // entries only name objects that appear in the record.
        var code = map.Objects.Where(o => o.Type == VoxelType.Code).Select(o => o.Index).ToHashSet();
        // The grid lies in the horizontal plane, so the origin takes X and Z and drops the height.
        var origin = new Vector2(map.Origin.X, map.Origin.Z);
        var size = map.CellSize;
        var columns = map.Columns; var rows = map.Rows;
        return new ObjectGrid(origin, size, columns, rows,
            [.. map.Cells.Select(IReadOnlyList<int> (c) => [.. c.Objects.Where(i => !code.Contains(i))])]);
    }

    private static MapRecord BuildMap(int index, IReadOnlyList<VoxelObject> objects, IReadOnlyDictionary<int, BorgType> types,
        IReadOnlyDictionary<(MapSet, int, int), int> chunkMaps, IReadOnlyDictionary<int, IReadOnlyList<VoxelObject>> maps,
        IReadOnlyList<ItemId> lootTables, Func<int, bool> empty)
    {
        var id = RecordId.Hex("map", index);
        var result = new List<MapObject>();
        foreach (var o in objects)
        {
            // Code objects produce no record, and the link check below rejects them as targets.
            if (o.Type == VoxelType.Code) continue;
            // ExpansionPak is tested first, so an object carrying both flags counts as With.
            var pak = o.Flags.HasFlag(VoxelFlags.ExpansionPak)
                ? PakVariant.With : o.Flags.HasFlag(VoxelFlags.NoExpansionPak) ? PakVariant.Without : PakVariant.Any;
                // Monster parties, dialogues and save points pass null instead of this gate;
                // containers use it, and enabled, only for kinds 4 to 7.
                var visible = Gate(o.Visible);
            var enabled = Gate(o.Enabled);
            // A FlagB of zero means the object writes no flag when used.
            var used = o.FlagB == 0 ? null : new FlagWrite(DbRecordIds.Flag(o.FlagB),
                o.Flags.HasFlag(VoxelFlags.ClearFlagBOnUse));
            // Scene models become actor records only when the scene has the Actor flag and the
            // Borg is listed as an Actor; that bit is then stripped from the copied flags.
            // Teleporters treat a RefPoint of 32760, a camera ref point of 0 and a secret flag of
            // 0 or 1 as absent, and look ref points up in the destination map, while cameras use
            // this map. A dialogue whose map tuple has a zero row has no destination chunk.
            // Triggers fill only the fields their kind uses.
            MapObject body = o.Data switch
            {
                SceneData s => new SceneObject(o.Index, o.Position, o.Radius, pak, visible,
                    [.. s.Models.Select(m => new SceneModel(!s.SceneFlags.HasFlag(RomSceneObjectFlags.Actor)
                        || types.GetValueOrDefault(m.Borg) != BorgType.Actor
                        ? RecordId.Hex("scene", m.Borg) : RecordId.Hex("actor", m.Borg), m.DrawDistance){Empty = empty(m.Borg)})],
                    s.Lods, s.Rotation, s.Scale, s.Tint,
                    (SceneObjectFlags)(s.SceneFlags & ~RomSceneObjectFlags.Actor)) { GoesOut = s.Models.Count > 1 && s.Models[1].Borg == OrianaLight },
                ContainerData { Kind: <= 7 } d
                    => new ContainerObject(o.Index, o.Position, o.Radius, pak, d.Kind >= 4 ? visible : null,
                        (ContainerKind)d.Kind, FlagOrNull(d.OpenFlag), FlagOrNull(d.ExplodeFlag), d.LockLevel, d.TrapLevel,
                        lootRecord(d.Loot),
                        (int)d.Gold, optional(d.Item), d.Reach)
                    { Enabled = d.Kind >= 4 ? enabled : null, Used = used },
                ContainerData d => throw new InvalidDataException($"Borg9 {index}: container {o.Index} is kind {d.Kind}."),
                LightData l => new LightObject(o.Index, o.Position, o.Radius, pak, visible, l.From, l.To, l.Kind, l.Speed,
                    o.Flags.HasFlag(VoxelFlags.Occludable), o.Flags.HasFlag(VoxelFlags.FacesCamera)),
                AudioData a => new SoundObject(o.Index, o.Position, o.Radius, pak, visible,
                    borgRecord(BorgType.Sequence, a.Sequence, "sequence"), a.Volume, a.MinWait, a.MaxWait, a.AudioFlags),
                WanderNodeData w => new WanderNodeObject(o.Index, o.Position, o.Radius, pak, visible, w.Radius,
                    w.Scatter, w.Chance, w.Wait, w.WanderFlags, [.. w.Next.Select(n => voxelRecord(n, VoxelType.WanderNode, "wander node"))]),
                MonsterPartyData p => new MonsterPartyObject(o.Index, o.Position, o.Radius, pak, null,
                    [.. p.Enemies.Select(e => new PartyEnemy(required(e.Item1), e.Item2, e.Item3))], required(p.Entity),
                    optional(p.Loot), p.MinSize, p.MaxSize,
                    voxelRecord(p.WanderNode, VoxelType.WanderNode, "home node"), p.PartyFlags,
                    p.Dialogue == 0 ? null : borgRecord(BorgType.Dialogue, p.Dialogue, "dialogue"),
                    p.Dialogue == 0 ? null : FlagOrNull(o.FlagC))
                { Enabled = enabled, Used = used == null ? null : used with { Clear = false } },
                ReferencePointData r => new ReferencePointObject(o.Index, o.Position, o.Radius, pak, visible,
                    r.Id, r.Name, r.Facing == Vector3.Zero ? null : r.Facing),
                TeleporterData t => new TeleporterObject(o.Index, o.Position, o.Radius, pak, visible,
                    Chunk(t.Destination), t.RefPoint != 32760 ? refOf(chunkOf(t.Destination), t.RefPoint) : null,
                    t.CameraRefPoint != 0 ? refOf(chunkOf(t.Destination), t.CameraRefPoint) : null,
                    t.LockLevel, FlagOrNull(t.LockFlag), FlagOrNull(t.UnlockFlag), t.TrapLevel, FlagOrNull(t.TrapFlag), FlagOrNull(t.DisarmFlag),
                    t.SecretFlag <= 1 ? null : DbRecordIds.Flag(t.SecretFlag), t.SecretLevel, t.Name)
                { Enabled = enabled, Tangible = o.Flags.HasFlag(VoxelFlags.Tangible) },
                CameraData c => new CameraObject(o.Index, o.Position, o.Radius, pak, visible,
                    c.RefPoint != 0 ? refOf(index, c.RefPoint) : null, c.CameraFlags, c.Values),
                DialogueData d => new DialogueObject(o.Index, o.Position, o.Radius, pak, null,
                    borgRecord(BorgType.Dialogue, d.Script, "dialogue"), d.Map.Item2 == 0 ? null : Chunk(d.Map), d.RefPoint, d.Name)
                { Enabled = enabled, Tangible = o.Flags.HasFlag(VoxelFlags.Tangible) },
                TriggerData t => (t.Kind switch
                {
                    TriggerKind.SetFlag => new TriggerObject(o.Index, o.Position, o.Radius, pak, visible, t.Kind,
                        DbRecordIds.Flag(t.A), null, null, null, null),
                    TriggerKind.Animate => new TriggerObject(o.Index, o.Position, o.Radius, pak, visible, t.Kind, null,
                        t.A, null, null, null),
                    TriggerKind.ChangeCollision => new TriggerObject(o.Index, o.Position, o.Radius, pak, visible, t.Kind,
                        null, null, t.A, t.B, t.C),
                    _ => new TriggerObject(o.Index, o.Position, o.Radius, pak, visible, t.Kind, null, null, null, null, null),
                }) with { Enabled = enabled, Used = used, Tangible = o.Flags.HasFlag(VoxelFlags.Tangible) },
                null when o.Type == VoxelType.SavePoint => new SavePointObject(o.Index, o.Position, o.Radius, pak, null),
                _ => throw new InvalidDataException($"Borg9 {index}: object {o.Index} is a {o.Type} with no data."),
            };
            // Both link slots must hold the same index, below the object count and not a Code
            // object; negative means no link, so Links (-1, -1) gives a null Link while (3, 5)
            // throws.
            var link = o.Links[0];
            if (link >= objects.Count || link >= 0 && objects[link].Type == VoxelType.Code || o.Links[1] != link)
                throw new InvalidDataException($"Borg9 {index}: object {o.Index} links to {o.Links[0]} and {o.Links[1]}.");
            result.Add(body with { Reachable = o.Flags.HasFlag(VoxelFlags.Reachable), Link = link < 0 ? null : VoxelId(index, link) });
            // Ends the iteration; the local functions below capture index, objects and this call's
            // lookups.
            continue;

            // Calls chunkOf only to make sure the chunk exists, then builds the reference from set
            // number, row and column.
            ChunkRef Chunk((MapSet set, int row, int column) c)
            {
                chunkOf(c);
                return new ChunkRef(RecordId.Decimal("mapset", (byte)c.set), c.row, c.column);
            }
            int chunkOf((MapSet set, int row, int column) c)
            {
                if (!chunkMaps.TryGetValue(c, out var found))
                    throw new InvalidDataException($"Borg9 {index}: no chunk {c.set} {c.row},{c.column}.");
                return found;
            }
            RecordId? refOf(int map, int refPoint)
            {
                // Matches the reference point by its Id field, not its object index; an unknown id
                // yields null, but a map missing from maps makes the indexer throw.
                var found = maps[map].FirstOrDefault(p => p.Data is ReferencePointData r && r.Id == refPoint);
                return found == null ? null : VoxelId(map, found.Index);
            }
            RecordId voxelRecord(int i, VoxelType type, string what)
            {
                // The index must name an object of the expected type in this same map, e.g. a
                // monster party's home node must be a WanderNode here.
                if (i >= objects.Count || objects[i].Type != type) throw new InvalidDataException($"Borg9 {index}: {what} {i} isn't a {type}.");
                return VoxelId(index, i);
            }
            RecordId borgRecord(BorgType type, int borg, string recordType)
            {
                // Confirms the archive lists the Borg with the expected type before naming a
                // record after it.
                if (types.GetValueOrDefault(borg) != type) throw new InvalidDataException($"Borg9 {index}: Borg {borg} isn't a {type}.");
                return RecordId.Hex(recordType, borg);
            }
            RecordId required(ItemId item) => DbRecordIds.Required(item, $"Borg9 {index}");
            RecordId? optional(ItemId item) => item.IsNone ? null : required(item);
            // None gives no loot and Loot ids are used directly. A Potion-typed id whose index
            // lies within lootTables is read as a position in that list, so index 2 resolves to
            // lootTables[2]; anything else throws.
            RecordId? lootRecord(ItemId loot)
            {
                switch (loot.Type)
                {
                    case DbType.None:
                        return null;
                    case DbType.Loot:
                        return required(loot);
                    case DbType.Potion when loot.Index < lootTables.Count:
                        return required(lootTables[(int)loot.Index]);
                }
                throw new InvalidDataException($"Borg9 {index}: loot {loot} isn't a loot table.");
            }
        }

        // Objects keep their source order, minus Code objects.
        return new MapRecord(id, result, null);
    }

    /// <summary>
    /// Wraps a ROM flag gate as a database flag id plus its inversion bit.
    /// </summary>
    private static FlagGate? Gate(RomFlagGate gate) => new(DbRecordIds.Flag(gate.Flag), gate.Inverted);
    /// <summary>
    /// Object ids are scoped by the owning map's record id, so the same index in two maps gives
    /// distinct ids.
    /// </summary>
    internal static RecordId VoxelId(int map, int i) => MapRecord.VoxelId(RecordId.Hex("map", map), i);
    /// <summary>
    /// Flag 0 means no flag.
    /// </summary>
    internal static RecordId? FlagOrNull(int flag) => flag != 0 ? DbRecordIds.Flag(flag) : null;
}
