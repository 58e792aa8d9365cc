using System.Numerics;
using System.Text.Json.Serialization;

namespace DRADALIA.Plugins.Records;

/// <summary>One map chunk: a grid cell with its scene, map, terrain, music and region ids.
/// </summary>
public sealed record ChunkEntry(
    int Row,
    int Column,
    RecordId? Scene,
    RecordId? AltScene,
    RecordId Map,
    int Terrain,
    RecordId? Music = null,
    RecordId? Region = null)
{
    /// <summary>
    /// Rows 1 to 26 become letters, so row 3, column 7 is "C07". Any other row gives "3,7".
    /// </summary>
    [JsonIgnore]
    public string Name => Row is >= 1 and <= 26 ? $"{(char)('A' + Row - 1)}{Column:D2}" : $"{Row},{Column}";

    /// <summary>The chunk's region, null when its terrain does not draw the sky or a minimap
    /// covers the map set (see <see cref="TerrainRecord.SkyDrawn"/>).</summary>
    public RecordId? RegionFound(PluginSet plugins, RecordId mapSet)
        => Region is { } region
           && (TerrainRecord.Find(plugins, Terrain)?.SkyDrawn ?? false)
           && !plugins.All<MinimapRecord>("minimap").Any(m => m.MapSet == mapSet)
            ? region : null;
}

/// <summary>One map: its id, its objects, the optional object grid and the neighbour planes.</summary>
public sealed record MapRecord(
    RecordId Id,
    [property: KeyedList("Index")] IReadOnlyList<MapObject> Objects,
    ObjectGrid? Grid = null)
{
    /// <summary>The voxel's id: the map's namespace and key followed by the map object
    /// index.</summary>
    public static RecordId VoxelId(RecordId map, int index)
        => RecordId.Parse(FormattableString.Invariant($"{map.Namespace}:{"voxel"}/{map.Key}/{index}"));

    /// <summary>
    /// The map key is the voxel key up to the first '/'. A key without '/' throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static RecordId MapOf(RecordId voxel)
        => RecordId.Parse($"{voxel.Namespace}:{"map"}/{voxel.Key[..voxel.Key.IndexOf('/', StringComparison.Ordinal)]}");

    /// <summary>
    /// Only the digits after the last '/' are parsed. NumberStyles.None rejects signs and
    /// whitespace with FormatException, and values above int.MaxValue throw OverflowException.
    /// </summary>
    public static int IndexOf(RecordId voxel)
        => int.Parse(voxel.Key.AsSpan(voxel.Key.LastIndexOf('/') + 1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The object a voxel id refers to, null when the map or index is absent.</summary>
    public static MapObject? Find(PluginSet plugins, RecordId voxel)
    {
        // The index is parsed before the map lookup, so a malformed id throws even when the map is
        // absent.
        int index = IndexOf(voxel);
        // Objects are matched by their Index property, not by list position.
        return plugins.TryGet<MapRecord>(MapOf(voxel))?.Objects.FirstOrDefault(o => o.Index == index);
    }

    /// <summary>The neighbour planes drawn around the map, null when not known.</summary>
    public Neighbours? DrawnNeighbours { get; init; }
}

/// <summary>An object grid: an origin, cell extents in world units, the grid shape, and one cell
/// per grid square listing the map object indices registered there.</summary>
public sealed record ObjectGrid(Vector2 Origin, Vector2 CellSize, int Columns, int Rows,
    IReadOnlyList<IReadOnlyList<int>> Cells)
{
    /// <summary>The cell under a world point; the first cell for points outside the grid. The
    /// division truncates before the bounds are compared, so points just outside the grid on the
    /// negative sides land in the edge cells.</summary>
    public IReadOnlyList<int> At(Vector3 point)
    {
        int column = (int)((point.X - Origin.X) / CellSize.X);
        // World Z is measured against Origin.Y. For example, Z 57 with origin Y 20 and cell height
        // 10 gives row 3.
        int row = (int)((point.Z - Origin.Y) / CellSize.Y);
        // Cells are row-major. Row 3, column 2 with 8 columns gives cell 26.
        return column >= 0 && row >= 0 && column < Columns && row < Rows
            ? Cells[row * Columns + column]
            : Cells[0];
    }
}
