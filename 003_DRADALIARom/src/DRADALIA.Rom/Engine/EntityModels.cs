using System.Collections.Generic;
using DRADALIA.Rom.Db;

namespace DRADALIA.Rom.Engine;

/// <summary>A model-viewer entity: its entity id, actor, portrait and body shape floats.</summary>
public sealed record EntityModel(ItemId Entity, int Actor, int Portrait,
    float Strike, float Height, float Radius, float Scale);

/// <summary>A model-viewer line-entity: its entity id, actor, portrait and line shape floats.</summary>
public sealed record DialogEntityModel(ItemId Entity, int Actor, int Portrait, float Height, float Scale, int SpriteGroup);

/// <summary>
/// The model-viewer's entity list and line (rendered) entity list, each ended by a zero index.
/// </summary>
public sealed record EntityModels(IReadOnlyList<EntityModel> Entities, IReadOnlyList<DialogEntityModel> DialogEntities)
{
    /// <summary>
    /// An entity entry has an index halfword, two unread bytes, two words and four floats, 28 bytes
    /// in all. A dialogue entry has the sprite group in those two bytes and only two floats, 20
    /// bytes in all.
    /// </summary>
    private const int EntitySize = 28, DialogEntitySize = 20;

    public static EntityModels Read(RomImage rom)
    {
        var entities = rom.Table(CodeTable.EntityList);
        var dialogEntities = rom.Table(CodeTable.DialogEntityList);
        var list = new List<EntityModel>();
        var b = rom.Table(CodeTable.EntityModels);
        // Only a zero index ends the list, so the table must end with one.
        for (int i = 0; ; i += EntitySize)
        {
            ushort n = Be.U16(b, i);
            if (n == 0) break;
            // The index is 1-based into the entity list, and 0 is kept as the end marker.
            list.Add(new(ItemId.Of(DbType.Entity, entities[n - 1]), (int)Be.U32(b, i + 4), (int)Be.U32(b, i + 8),
                Be.F32(b, i + 12), Be.F32(b, i + 16), Be.F32(b, i + 20), Be.F32(b, i + 24)));
        }
        var line = new List<DialogEntityModel>();
        b = rom.Table(CodeTable.DialogEntityModels);
        for (int i = 0; ; i += DialogEntitySize)
        {
            ushort n = Be.U16(b, i);
            if (n == 0) break;
            // The sprite group is the halfword right after the index, at offset 2.
            line.Add(new(ItemId.Of(DbType.DialogEntity, dialogEntities[n - 1]), (int)Be.U32(b, i + 4), (int)Be.U32(b, i + 8),
                Be.F32(b, i + 12), Be.F32(b, i + 16), Be.U16(b, i + 2)));
        }
        return new(list, line);
    }
}
