
namespace DRADALIA.Plugins.Records;

/// <summary>
/// Subject forced to move away from the caster every round.
/// </summary>
public sealed record CharmEffect : Effect;
