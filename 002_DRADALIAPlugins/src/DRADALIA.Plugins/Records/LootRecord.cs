using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// A loot record as defined by a plugin message in HBSCR.
/// </summary>
public sealed record LootRecord(
    RecordId Id,
    string Name,
    int GoldMin,
    int GoldMax,
    int ArmorChance,
    int ShieldChance,
    System.Collections.Generic.IReadOnlyList<int> WeaponChances,
    int ReagentChance,
    int ReagentMin,
    int ReagentMax,
    System.Collections.Generic.IReadOnlyList<LootDrop> Drops);
