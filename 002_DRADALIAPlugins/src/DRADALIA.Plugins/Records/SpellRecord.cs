/*
 * An immutable positional record holding a spell's data: required core stats come first, and the
 * optional properties default to null, None, Never, false or DefaultStrike when omitted.
 */
namespace DRADALIA.Plugins.Records;

public sealed record SpellRecord(
    RecordId Id, string Name, MagicSchool School,
    int Damage, int Stamina, SpellTargetCount TargetCount, SpellTargetType TargetType,
    int Wizard, SpellSpecial Special, int Range, Reagent Reagent,
    int TrainingCost, int Unk1E,
    RecordId? Icon = null, string? Description = null, int? Position = null,
    RecordId? Cast = null, IReadOnlyList<Effect>? Effects = null, EffectDuration? Duration = null,
    Aspect Aspect = Records.Aspect.None, bool Placed = false, Resisted Resisted = Records.Resisted.Never,
    IReadOnlyList<RecordId>? NotResistedBy = null, TargetFilter? Filter = null, int? AiValue = null,
    MagicVisuals? Visuals = null, bool Area = false, float Strike = SpellRecord.DefaultStrike)
{
    /// <summary>
    /// This must be a compile-time constant so that it can serve as the Strike parameter's default
    /// value.
    /// </summary>
    public const float DefaultStrike = 1f;
}
