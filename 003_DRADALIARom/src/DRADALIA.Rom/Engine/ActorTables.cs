using System.Collections.Generic;

namespace DRADALIA.Rom.Engine;

/// <summary>
/// The code's own lists, for cross-checking the metadata against.
/// </summary>
public static class ActorTables
{
    /// <summary>
    /// The always-animated species, read from the code's table.
    /// </summary>
    public static IReadOnlyList<int> ReadAlwaysAnimated(RomImage rom) =>
        Be.U16sUntilZero(rom.Table(CodeTable.AlwaysAnimated), 0);
}
