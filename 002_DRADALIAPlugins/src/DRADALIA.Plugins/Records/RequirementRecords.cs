/*
 * Immutable positional records holding encounter settings, endings, flee rules, missiles and
 * combat text; EncounterRule nests optional EncounterEnd and KeelOver values.
 */
using System.Numerics;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// Only Flag is required; every other option defaults to false or null.
/// </summary>
public sealed record EncounterRule(RecordId Flag, bool NonLethal = false, bool QuietVictory = false,
  RecordId? Speaker = null, EncounterEnd? End = null, bool HealsLeader = false, KeelOver? KeelOver = null);

public sealed record KeelOver(RecordId Member, int Hits);

public sealed record EncounterEnd(RecordId? Flag, ChunkRef Place, Vector3 Position, Vector2 Heading,
  RecordId? Healed, bool RestoresStrength);

/// <summary>
/// Turn defaults to 0 when omitted.
/// </summary>
public sealed record Missile(RecordId Weapon, RecordId? Scene, float Speed, float Turn = 0f);

public sealed record EncounterFlee(RecordId Flag, bool CanFlee);

public sealed record CombatText(string LayOnHands, string HealWithHerbs, string Perform,
  string NoSpells, string NoItems, SenseAuraText Aura);
