using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Db;

/// <summary>A monster's native resistance to one element.</summary>
/// <param name="Element">The element.</param>
/// <param name="Amount">The resistance amount.</param>
public readonly record struct RomResistance(Element Element, byte Amount);
