using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// A recipe record as defined by a plugin message in HBSCR.
/// </summary>
public sealed record RecipeRecord(
    RecordId Id,
    RecordId Skill,
    RecordId Product,
    [property: KeyedList("Item")] System.Collections.Generic.IReadOnlyList<Ingredient> Ingredients,
    int Level,
    int Step,
    int? Unk5 = null);
