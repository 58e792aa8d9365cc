using DRADALIA.Core.Flags;
using DRADALIA.Core.Rng;
using DRADALIA.Core.Scripts;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Events;

/// <summary>The triggers the plugins provide.
/// A trigger names a <see cref="GameEvents">Game Event</see>; when the core fires that event the
/// trigger's conditions are read and its effects carried out.</summary>
public sealed partial class Triggers
{
    private readonly ILookup<string, TriggerRecord> _byEvent;
    public Triggers(PluginSet plugins) : this(plugins.All<TriggerRecord>("trigger")) { }

    private readonly List<string> _problems = [];

    public Triggers(IEnumerable<TriggerRecord> triggers)
    {
        // Copied once because the triggers are read twice, for problems and for the lookup.
        List<TriggerRecord> list = [.. triggers];
        foreach (TriggerRecord t in list)
        {
            if (!GameEvents.All.Contains(t.On))
                _problems.Add($"{t.Id} is on {t.On}, which the core never fires.");
            // An effect whose type is the base TriggerEffect itself, not one of its kinds, is one
            // this build can't read.
            foreach (TriggerEffect d in t.Do.Where(e =>
                         e.GetType() == typeof(TriggerEffect)))
                _problems.Add($"{t.Id} has an effect of a type this build doesn't know, which does nothing.");
        }
        // An event no trigger names gives an empty sequence from the lookup rather than throwing.
        _byEvent = list.ToLookup(t => t.On);
    }

    /// <summary>Anything about the triggers that the core will quietly ignore — a Game Event it
    /// never fires, an effect of a kind the build predates.  Returned rather than thrown: a
    /// trigger for a later core is still meant to be loaded by this one.</summary>
    public IReadOnlyList<string> Problems => _problems;

    /// <summary>The triggers that name the event <paramref name="name"/>.</summary>
    public IEnumerable<TriggerRecord> On(string name) => _byEvent[name];

    /// <summary>Fire the event said to bear <paramref name="subject"/>, and carry out what it
    /// names.  Returns the first effect that wants to take over from the player — an all-cam play,
    /// the Python, the credits, the game being over — so the caller can do it; the rest are
    /// carried out here.</summary>
    public TriggerEffect? Fire(GameState game, string name, RecordId? subject, Action<string> warn,
        IScriptHost? host = null)
    {
        var ops = new ScriptOps(game.Flags, game, game.Random.World, game.StateFlagsRecord.RandomSkillChecks, host);
        TriggerEffect? first = null;
        foreach (TriggerRecord t in _byEvent[name])
        {
            // A trigger without a subject fires for any subject; one with a subject fires only on
            // a match, so never on a null subject.
            if (t.Subject is { } s && s != subject)
                continue;
            // No conditions, or an empty list, means the trigger always fires.
            if (t.If is { } conditions && !conditions.All(c => Holds(ops, c)))
                continue;
            foreach (TriggerEffect d in t.Do)
            {
                // Only the first take-over effect across all triggers is returned and later ones
                // are dropped, while ordinary effects after it are still applied.
                if (TakesOver(d))
                    first ??= d;
                else
                    Apply(game, ops, t, d, warn);
            }
        }
        return first;
    }

    public static bool TakesOver(TriggerEffect effect) => effect
        is TriggerEffect.Cinematic or TriggerEffect.Script or TriggerEffect.Credits or TriggerEffect.GameOver;

    private static bool Holds(ScriptOps ops, TriggerCondition condition)
    {
        int result = ops.Condition(condition.Command, condition.Target, condition.Value ?? 0, condition.Target);
        // Without a range the condition holds only when the command returns exactly 1.
        return condition.Range is { } range ? range.Holds(result) : result == 1;
    }
}
