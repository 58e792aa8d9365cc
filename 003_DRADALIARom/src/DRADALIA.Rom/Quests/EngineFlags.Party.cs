using DRADALIA.Rom.Db;

namespace DRADALIA.Rom.Quests;

/// <summary>
/// A party member's join, leave and death flags.
/// </summary>
/// <param name="Member">The member.</param>
/// <param name="Joined">The flag set when the member joins.</param>
/// <param name="Left">The flag set when the member leaves.</param>
/// <param name="Died">The flag set when the member dies.</param>
public sealed record PartyMemberFlags(ItemId Member, ushort Joined, ushort Left, ushort Died);

/// <summary>
/// A rom-flag item's held and region flags.
/// </summary>
/// <param name="Item">The rom-flag item.</param>
/// <param name="Held">Whether the party holds it.</param>
/// <param name="Region">The region flag.</param>
public sealed record RomKeyItemFlags(ItemId Item, ushort Held, ushort Region);
