using System.Linq;
using System.Numerics;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.MapObjects;

/// <summary>Where a teleporter puts the party: the map set, the chunk, the position, the facing and the
/// camera. The facing is flattened onto the ground plane and normalised.</summary>
public sealed record TeleportArrival(MapSetRecord Set, ChunkEntry Chunk, Vector3 Position, Vector2? Heading, Vector3? Camera)
{
    /// <summary>Where `teleporter` puts the party, or nothing when the chunk it names is not here.</summary>
    public static TeleportArrival? For(PluginSet plugins, TeleporterObject teleporter)
    {
        var reference = teleporter.Destination;
        // Null when the map set is absent or has no chunk at that row and column.
        if (plugins.TryGet<MapSetRecord>(reference.MapSet) is not { } set || set.Chunk(reference.Row, reference.Column) is not { } chunk)
            return null;

        var arrival = teleporter.Arrival is { } marker ? Point(plugins, marker) : null;
        Vector2? heading = null;
        // Heading is set only when the facing has a non-zero ground-plane part; a marker facing
        // straight up or down leaves it null rather than normalising a zero vector.
        if (arrival?.Facing is { } face && new Vector2(face.X, face.Z) is var mark && mark.Length() > 1e-6f)
            heading = Vector2.Normalize(mark);

        var camera = teleporter.Camera is { } view ? Point(plugins, view)?.Position : null;
        // Without a marker, or when the marker cannot be found, the party lands on the
        // teleporter's own position.
        return new(set, chunk, arrival?.Position ?? teleporter.Position, heading, camera);
    }

    /// <summary>The reference point the id names in its own map.</summary>
    private static ReferencePointObject? Point(PluginSet plugins, RecordId voxel)
    {
        var located = plugins.TryGet<MapRecord>(MapRecord.MapOf(voxel));
        // Null when the map is absent or holds no reference point with that index.
        return located?.Objects.OfType<ReferencePointObject>().FirstOrDefault(o => o.Index == MapRecord.IndexOf(voxel));
    }
}
