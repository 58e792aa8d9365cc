/*
 * Decodes the map-object table of a Borg9 map blob. The header at offset 40 gives the object
 * count, and offsets 68 and 72 give where the table starts and where the next section begins. Each
 * 0x6c-byte object is checked, and then its position, flags and type-specific payload are read
 * big-endian into a VoxelObject. Object types that have no payload reader still produce an object,
 * with null data.
 */
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Db;
using DRADALIA.Rom.Engine;
using DRADALIA.Rom.Text;
using System.Numerics;
namespace DRADALIA.Rom.Maps;


    /// <summary>
    /// A trigger map object's payload: its kind and three operands.
    /// </summary>
    public sealed record TriggerData(

        TriggerKind Kind, ushort A, ushort B, ushort C) : VoxelData;


/// <summary>
/// Reads the 108-byte map objects of a Borg9 map: position + heading, the type at +0x16,
/// the flags at +0x14 and the type's payload behind +0x28.
/// </summary>
public static class Borg9Voxels
{
    /// <summary>
    /// HeaderSize covers the last header field read, the U32 at 72. PayloadOffset is the +0x28
    /// where each object's payload begins.
    /// </summary>
    private const int HeaderSize = 76, PayloadOffset = 40;

    public static IReadOnlyList<VoxelObject> Read(byte[] data)
    {
        if (data.Length < HeaderSize) throw new InvalidDataException($"A Borg9 is at least 0x{HeaderSize:X} bytes, not 0x{data.Length:X}.");
        var number = Be.U16(data, 40);
        var offset = Be.U32(data, 68);
        var end = Be.U32(data, 72);
        // The table must end within 8 bytes before the next section, and that section must start
        // inside the data. For offset 0x100 with 2 objects, the table ends at 0x1D8, so end must
        // be 0x1D8 to 0x1DF. The sums are done in long so a large count cannot overflow.
        if (offset + (long)number * 0x6c > end || end - (offset + (long)number * 0x6c) >= 8 || end > data.Length)
            throw new InvalidDataException($"Borg9 map objects at 0x{offset:X} ({number}) don't end where its collision starts (0x{end:X}).");
        var objects = new VoxelObject[number];
        for (var index = 0; index < number; index++)
            objects[index] = ReadObject(data.AsSpan((int)offset + index * 0x6c, 0x6c), index);
        return objects;
    }

    private static VoxelObject ReadObject(ReadOnlySpan<byte> v, int index)
    {
        var type = (VoxelType)Be.U16(v, 22);
        // Types 0 to 12 are accepted; a type in that range without a case below gets null data.
        if ((ushort)type > 12) throw new InvalidDataException($"Map object {index} has unknown type {(ushort)type}.");
        // These fields must be zero in the file; a non-zero value rejects the whole map.
        if (Be.U32(v, 16) != 0 || Be.U16(v, 34) != 0 || Be.U32(v, 36) != 0) throw new InvalidDataException($"Map object {index} has run-time fields set.");
        var p = v[PayloadOffset..];
        // Every payload offset below is relative to +0x28. For the map-set tuples, only the low
        // byte of the U16 is used as the MapSet.
        VoxelData? data = type switch
        {
            VoxelType.Scene => Scene(p),
            VoxelType.Light => new LightData(CodeSegment.Colour(p, 4), CodeSegment.Colour(p, 8), (LightKind)Be.U16(p, 12), Be.F32(p, 20)),
            VoxelType.Audio => new AudioData((int)Be.U32(p, 0), Be.F32(p, 8), Be.F32(p, 12), Be.F32(p, 16), (SoundFlags)Be.U16(p, 20)),
            VoxelType.WanderNode => new WanderNodeData(Be.F32(p, 8), Be.F32(p, 12), Be.F32(p, 16), Be.U16(p, 20), (WanderFlags)Be.U16(p, 22), [Be.U16(p, 24), Be.U16(p, 26)]),
            VoxelType.Camera => new CameraData(Be.U16(p, 0), (CameraFlags)Be.U16(p, 2), new Vector3(Be.F32(p, 8), Be.F32(p, 12), Be.F32(p, 16))),
            VoxelType.Container => new ContainerData(Be.U16(p, 8), Be.U16(p, 10), Be.U16(p, 14), new ItemId(Be.U16(p, 16)), Be.U16(p, 18), Be.U16(p, 20), Be.U16(p, 22), new ItemId(Be.U16(p, 24)), Be.F32(p, 4)),
            VoxelType.Teleporter => new TeleporterData(((MapSet)(byte)Be.U16(p, 0), Be.U16(p, 2), Be.U16(p, 4)), Be.U16(p, 6), Be.U16(p, 10), Be.U16(p, 12), Be.U16(p, 14), Be.U16(p, 16), Be.U16(p, 18), Be.U16(p, 20), Be.U16(p, 22), Be.U16(p, 24), Be.U16(p, 26), GameText.Field(p.Slice(28, 16))),
            VoxelType.MonsterParty => new MonsterPartyData(Enemies(p), new ItemId(Be.U16(p, 32)), new ItemId(Be.U16(p, 34)), Be.U16(p, 40), Be.U16(p, 42), Be.U16(p, 46), (PartyFlags)Be.U16(p, 48), (int)Be.U32(p, 52)),
            VoxelType.ReferencePoint => new ReferencePointData(Be.U16(p, 0), GameText.Field(p.Slice(4, 16)), new Vector3(Be.F32(p, 20), Be.F32(p, 24), Be.F32(p, 28))),
            VoxelType.Dialogue => new DialogueData((int)Be.U16(p, 0), ((MapSet)(byte)Be.U16(p, 2), Be.U16(p, 4), Be.U16(p, 6)), Be.U16(p, 8), GameText.Field(p.Slice(12, 56))),
            VoxelType.Trigger => new TriggerData((TriggerKind)(short)Be.U16(p, 0), Be.U16(p, 4), Be.U16(p, 6), Be.U16(p, 8)),
            _ => null,
        };
        // Position is at 0, 4 and 8, heading at 12, flags at 20, and the two values at 24 and 26
        // are read as signed.
        return new VoxelObject(index, new Vector3(Be.F32(v, 0), Be.F32(v, 4), Be.F32(v, 8)), Be.F32(v, 12), type, (VoxelFlags)Be.U16(v, 20),
            [(short)Be.U16(v, 24), (short)Be.U16(v, 26)], Be.U16(v, 28), Be.U16(v, 30), Be.U16(v, 32), data);
    }

    /// <summary>
    /// There are up to three 12-byte model slots: a float at the slot start and a file number at
    /// +4. The first zero file ends the list, so later slots are ignored.
    /// </summary>
    private static SceneData Scene(ReadOnlySpan<byte> p)
    {
        var parts = new List<RomSceneModel>();
        for (var slot = 0; slot < 3; slot++)
        {
            var file = Be.U32(p, slot * 12 + 4);
            if (file == 0) break;
            parts.Add(new RomSceneModel((int)file, Be.F32(p, slot * 12)));
        }
        return new SceneData(parts, Be.U16(p, 64), new Vector3(Be.F32(p, 36), Be.F32(p, 40), Be.F32(p, 44)),
            new Vector3(Be.F32(p, 48), Be.F32(p, 52), Be.F32(p, 56)), CodeSegment.Colour(p, 60), (RomSceneObjectFlags)Be.U16(p, 66));
    }

    /// <summary>
    /// There are eight 4-byte entries holding a monster id, a count byte and a formation byte.
    /// Unlike Scene, an empty (zero) entry is skipped and later entries are still read.
    /// </summary>
    private static List<(ItemId Monster, byte Count, byte Formation)> Enemies(ReadOnlySpan<byte> p)
    {
        var list = new List<(ItemId, byte, byte)>();
        for (var i = 0; i < 8; i++)
        {
            var monster = Be.U16(p, i * 4);
            if (monster != 0) list.Add((new ItemId(monster), p[i * 4 + 2], p[i * 4 + 3]));
        }
        return list;
    }
}
