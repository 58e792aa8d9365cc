namespace DRADALIA.Core.Physics;

/// <summary>
/// Display names for the surface indices a collider carries.
/// </summary>
public static class SurfaceNames
{
    /// <summary>The name of a surface index, or "Surface n" for one outside the list.</summary>
    public static string Of(int surface) => surface >= 0 && surface < All.Count ? All[surface] : $"Surface {surface}";

    /// <summary>Indexed by surface index.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        "Default",
        "Player and camera",
        "Player",
        "Snow",
        "Grass",
        "Sand",
        "Mucky",
        "Sizzle",
        "Cave",
        "Wood",
        "Wood echo",
        "Stone",
        "Stone echo",
        "Stone huge echo",
        "Water",
        "Trans snow",
        "Trans grass",
        "Trans sand",
        "Trans mucky",
        "Trans sizzle",
        "Trans cave",
        "Trans wood",
        "Trans wood echo",
        "Trans stone",
        "Trans stone echo",
        "Trans stone huge echo",
    ];
}
