#nullable enable

namespace DRADALIA.Plugins.Records;

/// <summary>
/// At the subject's turn, heals HP from the emitter to the subject.
/// When <paramref name="DayOnly"/> is set, healing applies only during day.
/// </summary>
public sealed record HealPerRoundEffect(
    bool DayOnly = true) : Effect;
