using System;
using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>Subtype-owned data for TERR: per-zone engine terrain behaviour.</summary>
/// <param name="Id">The record's local source id, unique within the TERR subtype.</param>
/// <param name="Sky">The sky model to draw; absent draws none.</param>
/// <param name="SkyDrawn">Whether the world map draws the sky; absent draws it.</param>
/// <param name="Precipitation">The precipitation kind: 0 none, 1 rain; the engine's snow flag forces 2.</param>
public sealed record TerrainRecord(
    RecordId Id,
    RecordId Sky,
    bool SkyDrawn,
    float Camp = 0f,
    int Precipitation = 0,
    float PrecipitationScale = 0f,
    bool Snow = false,
    IReadOnlyList<ArenaRange>? Arenas = null,
    IReadOnlyList<CampAmbush>? Ambushes = null)
    {
    /// <summary>
    /// Looks up a zone's TERR data by building its id from the terrain number in decimal form, so
    /// terrain 12 is found under RecordId.Decimal("terrain", 12). The nullable result lets callers
    /// handle a zone that has no terrain record.
    /// </summary>
    public static TerrainRecord? Find(PluginSet plugins, int terrain) => plugins.TryGet<TerrainRecord>(RecordId.Decimal("terrain", terrain));
    }

/// <summary>One camp ambush group: the exact encounter opponent set.</summary>
/// <param name="Enemies">The group's enemies in original group order.</param>
public sealed record CampAmbush(IReadOnlyList<PartyEnemy> Enemies);

/// <summary>One inclusive ARENAP block index bounded block-index range.</summary>
/// <param name="Min">The first block index covered by this entry.</param>
/// <param name="Max">The last block index covered by this entry.</param>
public sealed record ArenaRange(int Min, int Max);
