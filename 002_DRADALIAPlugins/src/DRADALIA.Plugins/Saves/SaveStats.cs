/*
 * Seven integer stats that convert to and from a list in one fixed order.
 */
using System.Collections.Generic;

namespace DRADALIA.Plugins.Saves;

public sealed record SaveStats(
    int Intelligence,
    int Willpower,
    int Dexterity,
    int Endurance,
    int Strength,
    int Stamina,
    int Level)
{
    /// <summary>
    /// Reads indexes 0 to 6 in the order ToArray writes them, so a round trip keeps every value;
    /// extra entries are ignored.
    /// </summary>
    public static SaveStats From(IReadOnlyList<int> values) => new(
        values[0], values[1], values[2], values[3], values[4], values[5], values[6]);

    public int[] ToArray() => [Intelligence, Willpower, Dexterity, Endurance, Strength, Stamina, Level];
}
