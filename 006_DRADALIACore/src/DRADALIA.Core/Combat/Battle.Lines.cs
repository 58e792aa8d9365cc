namespace DRADALIA.Core.Combat;

public sealed partial class Battle
{
    /// <summary>A combat line naming the one acting and the one acted on, in that order.</summary>
    private string Line2(int offset, Combatant a, Combatant t) => Format(CombatText(offset), a.Sheet.Name, t.Sheet.Name);
}
