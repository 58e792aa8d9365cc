namespace DRADALIA.Core.Combat;

/// <summary>
/// The state the battle is in: <see cref="Running"/>, <see cref="Paused"/> or <see cref="Ended"/>.
/// </summary>
public abstract record BattleStep
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so Running, Paused and Ended
    /// are the only states a BattleStep can be.
    /// </summary>
    private BattleStep()
    {
    }

    /// <summary>The shared <see cref="Running"/> state.</summary>
    public static readonly BattleStep Ran = new Running();

    /// <summary>The battle is in progress.</summary>
    public sealed record Running : BattleStep;

    /// <summary>The battle is paused. <c>PartyTab</c>/<c>CanFlee</c> are the menu's state at
    /// the moment it was paused.</summary>
    public sealed record Paused(bool PartyTab, bool CanFlee) : BattleStep;

    /// <summary>The battle is over; the outcome is final.</summary>
    public sealed record Ended(BattleOutcome Outcome) : BattleStep;
}
