namespace DRADALIA.Core.Characters;

/// <summary>
/// What a trainer has on offer, and what it would cost.
/// </summary>
public readonly record struct TrainingQuote(TrainingRefusal Refusal, uint Exp, uint Gold)
{
    /// <summary>
    /// Any refusal other than None blocks the training.
    /// </summary>
    public bool Allowed => Refusal == TrainingRefusal.None;
}
