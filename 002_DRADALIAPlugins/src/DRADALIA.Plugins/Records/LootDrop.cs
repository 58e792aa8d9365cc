using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// A single chance for an item drop from a container's loot table as defined by a plugin message in HBSCR.
/// </summary>
public sealed record LootDrop(RecordId? Item, int Chance, int Min = 1, int Max = 1);
