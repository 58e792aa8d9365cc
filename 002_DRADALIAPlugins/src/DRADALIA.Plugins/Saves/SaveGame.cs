using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Plugins.Saves;

/// <summary>A save's own answer, as read from the save.</summary>
public sealed record SaveGame
{
    /// <summary>The format today.</summary>
    public const int CurrentFormat = 1;

    public SaveGame() { }

    public int Format { get; init; } = CurrentFormat;

    /// <summary>What the player wrote when they saved - blank is a valid one.</summary>
    public string? Label { get; init; }

    /// <summary>The plugins the save was made under, in load order.</summary>
    public IReadOnlyList<SavedPlugin> Plugins { get; init; } = [];

    public uint PlayTime { get; init; }

    public uint Time { get; init; }

    /// <summary>Where the player was when the game was saved.</summary>
    public SavePlace? Place { get; init; }

    public IReadOnlyList<RecordId> Flags { get; init; } = [];

    public IReadOnlyList<RecordId> Journal { get; init; } = [];

    public SaveParty Party { get; init; } = new();

    public IReadOnlyList<SaveMemory> Memories { get; init; } = [];

    public SaveRandom? Random { get; init; }

    /// <summary>Weather in progress; absent where the save has none.</summary>
    public SaveWeather? Weather { get; init; }

    public IReadOnlyList<SaveMinimap> Minimaps { get; init; } = [];
}
