/*
 * Defines immutable records for member status, per-element damage resistance, six base attributes
 * and optional skill ranks, all compared by value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DRADALIA.Plugins.Records
{
    /// <summary>
    /// Only Left may be null; Kept is false when omitted.
    /// </summary>
    public sealed record MemberFlags(RecordId Joined, RecordId? Left, RecordId Died, bool Kept = false);

    public sealed record Resistance(Element Element, float Damage);

    /// <summary>
    /// Positional calls and deconstruction follow this parameter order, so reordering it silently
    /// swaps values at existing call sites.
    /// </summary>
    public sealed record Attributes(int Intelligence, int Willpower, int Dexterity, int Endurance, int Strength, int Stamina);

    /// <summary>Skill ranks. Null entry = skill not present.</summary>
    public sealed record SkillLevels(
        int? Alchemist = null, int? Diplomat = null, int? Healer = null, int? Loremaster = null,
        int? Mechanic = null, int? Merchant = null, int? Ranger = null, int? Stealth = null,
        int? Thief = null, int? Troubadour = null, int? Warrior = null, int? Wizard = null);
}
