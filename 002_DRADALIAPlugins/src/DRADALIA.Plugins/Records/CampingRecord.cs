/*
 * Immutable positional record holding camping settings; AmbushLevels is optional and stays null
 * when omitted.
 */
using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// Record equality compares the two lists by reference, not by their items.
/// </summary>
public sealed record CampingRecord(
    RecordId Id,
    string CannotCamp,
    RecordId Ambushes,
    int AmbushBase,
    int RangerCap,
    float AmbushScale,
    float Heal,
    int EffectTicks,
    RecordId Checking,
    IReadOnlyList<RecordId> Scenes,
    RecordId Campsite,
    IReadOnlyList<int>? AmbushLevels = null);
