namespace DRADALIA.Plugins.Records;

/// <summary>
/// The progression curve for one creature race: its level boundaries,
/// the experience awarded for killing a creature of that race, and its
/// trainer pricing.
/// </summary>
public sealed record ProgressionRecord(
    RecordId Id,
    IReadOnlyList<int> Levels,
    float ExpAward,
    TrainingPrices Training);
