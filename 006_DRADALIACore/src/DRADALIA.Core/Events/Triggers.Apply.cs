using DRADALIA.Core.Scripts;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Events;

public sealed partial class Triggers
{
    /// <summary>Carries out one of a trigger's effects that leaves the player in charge: a script
    /// command, or a member's true name; what cannot be done goes to <paramref name="warn"/>.</summary>
    private static void Apply(GameState game, ScriptOps ops, TriggerRecord trigger, TriggerEffect effect, Action<string> warn)
    {
        switch (effect)
        {
            case TriggerEffect.Op op when op.Command.IsEffect():
                if (!ops.Effect(op.Command, op.Target, op.Value ?? 0, op.Target))
                    warn($"{trigger.Id}: {op.Command} could not be carried out.");
                break;
            case TriggerEffect.Op op:
                warn($"{trigger.Id}: {op.Command} is not a command that changes anything.");
                break;
            case TriggerEffect.TrueName name:
                if (game.Party.Get(name.Member) is { } member) member.TrueName = true;
                else warn($"{trigger.Id}: {name.Member} isn't in the party to learn a true name.");
                break;
        }
    }
}
