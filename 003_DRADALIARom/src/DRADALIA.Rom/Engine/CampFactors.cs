using DRADALIA.Plugins;

namespace DRADALIA.Rom.Engine;

/// <summary>The camp factor table, as floats.</summary>
public static class CampFactors
{
    /// <summary>
    /// The whole table is passed, with no slice or fixed count.
    /// </summary>
    public static float[] Read(RomImage rom) => Be.F32s(rom.Table(CodeTable.CampFactors));
}
