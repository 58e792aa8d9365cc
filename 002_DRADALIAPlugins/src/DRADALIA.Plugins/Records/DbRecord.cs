
/*
 * Declares immutable record shapes for aura-sense text, credits cards and the shared db record.
 */
namespace DRADALIA.Plugins.Records;

public sealed record SenseAuraText(
    string Follower,
    string Leader,
    string Hitpoints,
    string Level,
    string Protection,
    string Immune,
    string Resistant,
    string Vulnerable,
    float ResistantBelow,
    IReadOnlyDictionary<Element, string> Elements);

/// <summary>
/// The credits type is registered as a singleton, so its one record sits under key 0.
/// </summary>
public sealed record CreditsRecord(
    RecordId Id,
    IReadOnlyList<CreditsCard> Cards,
    int Shown,
    string End);

public sealed record CreditsCard(
    string Heading,
    IReadOnlyList<string> Names);

/// <summary>
/// Class of dialogentity and a view of entity, weapon, armor, spell, item and loot, so each of
/// those seven types reads as DbRecord.
/// </summary>
public sealed record DbRecord(
    RecordId Id,
    string Name,
    RecordId? Portrait = null,
    EntityBody? Body = null);
