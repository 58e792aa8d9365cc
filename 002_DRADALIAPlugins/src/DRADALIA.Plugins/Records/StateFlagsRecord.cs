/*
 * Groups, under one id, lists of record ids for each world-state category, plus a journal-entry id
 * and an optional skill-check id.
 */
using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// Value equality compares the list properties by reference, not by their elements.
/// </summary>
public sealed record StateFlagsRecord(
    RecordId Id,
    IReadOnlyList<RecordId> MoonPhase,
    IReadOnlyList<RecordId> TimeOfDay,
    IReadOnlyList<RecordId> DayOfSeason,
    IReadOnlyList<RecordId> Season,
    IReadOnlyList<RecordId> DayOfWeek,
    IReadOnlyList<RecordId> Week,
    IReadOnlyList<RecordId> Rain,
    IReadOnlyList<RecordId> Terrain,
    RecordId NewJournalEntry,
    RecordId? RandomSkillChecks = null
);
