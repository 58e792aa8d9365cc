/*
 * Four integers and two float lists; equality compares the lists by reference.
 */
using System.Collections.Generic;

namespace DRADALIA.Plugins.Records {
    public sealed record CastChance(int Intelligence, int Level, int CharacterLevel, int Minimum, IReadOnlyList<float> ByPartOfDay, IReadOnlyList<float> ByMoon);
}
