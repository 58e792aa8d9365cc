using System.Collections.Generic;
using System.Numerics;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Plugins.Saves;

/// <summary>
/// A saved minimap: which minimap it is and the indices of the cells the
/// player has seen on it.
/// </summary>
public sealed record SaveMinimap(RecordId Minimap, IReadOnlyList<int> Seen);

/// <summary>
/// A saved plugin: its <see cref="Id"/> and the <c>Version</c> of the build
/// that wrote the save.
/// </summary>
public sealed record SavedPlugin(string Id, string Version);

/// <summary>
/// The player's position: the map set and chunk they are in, plus the exact
/// position and heading within it.
/// </summary>
public sealed record SavePlace(RecordId MapSet, string Chunk, Vector3 Position, Vector2 Heading);

/// <summary>
/// The party's shared resources: its gold, who is in the party (in order),
/// the other characters kept aside, and the party's shared goods.
/// </summary>
public sealed record SaveParty
{
    public uint Gold { get; init; }
    /// <summary>
    /// Lists default to empty rather than null, so a party built without them still reads as having
    /// no members, no kept characters and no goods.
    /// </summary>
    public IReadOnlyList<SaveCharacter> Members { get; init; } = [];
    public IReadOnlyList<SaveCharacter> Kept { get; init; } = [];
    public IReadOnlyList<SaveStack> Inventory { get; init; } = [];
}

/// <summary>
/// A character: who it is and whether it has a name to give; the experience it
/// holds and how much of it is still spendable; its stats as trained and as
/// they currently are; its skill levels; what sits in each slot; what it
/// carries; its spells and potions.
/// </summary>
public sealed record SaveCharacter(RecordId Entity)
{
    public string? Name { get; init; }
    /// <summary>
    /// Nullable, so an unset value stays distinct from false.
    /// </summary>
    public bool? TrueName { get; init; }
    public uint TotalExp { get; init; }
    public uint SpendableExp { get; init; }
    /// <summary>
    /// Both stat sets are required, so a character can only be built with its trained and its
    /// current stats set explicitly.
    /// </summary>
    public required SaveStats Trained { get; init; }
    public required SaveStats Current { get; init; }
    /// <summary>
    /// Each character gets its own fresh skill-level objects.
    /// </summary>
    public SkillLevels Skills { get; init; } = new();
    public WeaponSkillLevels WeaponSkills { get; init; } = new();
    public int? ShieldSkill { get; init; }
    /// <summary>
    /// Null means nothing sits in that slot.
    /// </summary>
    public SaveItem? Weapon { get; init; }
    public SaveItem? Armor { get; init; }
    public SaveItem? Shield { get; init; }
    public IReadOnlyList<SaveItem> Gear { get; init; } = [];
    public IReadOnlyList<KnownSpell> Spells { get; init; } = [];
    public IReadOnlyList<SavePotion> Potions { get; init; } = [];
}
