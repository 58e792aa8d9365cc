namespace DRADALIA.Plugins.Records;

/// <summary>
/// Per-race trainer pricing: the gold cost of the first level and of each
/// level after it, the trainer experience value, the trainers that are
/// free, the race's spell level ceiling and an optional first-spell flag.
/// </summary>
public sealed record TrainingPrices(
    int FirstLevelGold,
    int GoldPerLevel,
    float TrainerExp,
    IReadOnlyList<RecordId> FreeTrainers,
    int SpellMaxLevel,
    RecordId? FirstSpellFlag = null);
