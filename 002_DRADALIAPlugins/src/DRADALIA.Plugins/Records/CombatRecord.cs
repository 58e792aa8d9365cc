
/*
 * Holds one immutable set of combat settings, mostly lists of record ids, and looks up encounter
 * rules by flag.
 */
namespace DRADALIA.Plugins.Records;

/// <summary>
/// The first seven members are required; every later one defaults to null, so readers must treat
/// null as absent.
/// </summary>
public sealed record CombatRecord(
    RecordId Id,
    RecordId Ally,
    IReadOnlyList<RecordId> Bystanders,
    RecordId Fallback,
    IReadOnlyList<RecordId> NoFlee,
    IReadOnlyList<RecordId> Flee,
    [property: KeyedList("Flag")]
    IReadOnlyList<EncounterFlee> FleeByEncounter,
    IReadOnlyList<RecordId>? Rooted = null,
    [property: KeyedList("Weapon")]
    IReadOnlyList<Missile>? Missiles = null,
    IReadOnlyList<RecordId>? CloseRange = null,
    [property: KeyedList("Entity")]
    IReadOnlyList<BossFlag>? Bosses = null,
    IReadOnlyList<RecordId>? BossStyles = null,
    IReadOnlyList<WeaponClass>? DroppedClasses = null,
    [property: KeyedList("Flag")]
    IReadOnlyList<EncounterRule>? Encounters = null,
    GameOverScene? GameOver = null,
    CombatText? Text = null,
    [property: KeyedList("Item")]
    IReadOnlyList<FlaskDanger>? FlaskDanger = null,
    ShadowRule? Shadow = null,
    IReadOnlyList<RecordId>? UndrawnWeapons = null,
    IReadOnlyList<RecordId>? OtherHand = null,
    IReadOnlyList<RecordId>? Untargetable = null)
{
    /// <summary>
    /// Returns null when flag is null, Encounters is null, or no rule matches; with duplicate flags
    /// the earliest rule wins.
    /// </summary>
    public EncounterRule? Encounter(RecordId? flag) =>
        flag is { } f ? Encounters?.FirstOrDefault(e => e.Flag == f) : null;
}
