using DRADALIA.Core.Rng;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Actors;

// The state file a scene's actors carry: a body state names its animation clip and
// its branches; every tick the machine reads the host's request against the branches.
// When the clock reaches the end the state rolls for a branch that hears the request
// (or any request) and stays where it is when none is taken; a changed request rolls
// for an interrupting branch; otherwise the clock advances.
/// <summary>
///     An actor's state file: its body states, the branches they take, and the 30 Hz tick that
///     walks them on request.
/// </summary>
public sealed class ActorStateMachine
{
    /// <summary>The branch request that hears any request at all.</summary>
    public const int AnyRequest = 255;

    readonly ActorRecord _actor;
    readonly Func<int, int> _length;
    readonly IRandom _rolls;
    int _lastRequest;
    /// <summary>
    /// _settle counts the still ticks left after a change; _lastRequest holds the previous tick's
    /// Taken value.
    /// </summary>
    int _settle;

    /// <summary>The record this machine reads.</summary>
    public ActorRecord Actor => _actor;

    /// <summary>The state being played, by index into the record's states.</summary>
    public int State { get; private set; }

    /// <summary>The request the host last made — a stimulus its branches may be waiting on.</summary>
    public int Request { get; set; }

    /// <summary>The state's clock: 1 at its start, one more each tick it advances.</summary>
    public int Clock { get; private set; } = 1;

    /// <summary>
    ///     Whether the root's clip frame moves on this tick: false on a tick that changed state and
    ///     on the two ticks after it.
    /// </summary>
    public bool RootMoves { get; private set; }

    /// <param name="length">A state's animation length in 30 Hz ticks: its record's, clamped to the clip's own by the caller.</param>
    public ActorStateMachine(ActorRecord actor, Func<int, int> length, IRandom rolls)
    {
        _actor  = actor;
        _length = length;
        _rolls  = rolls;
        Enter(actor.InitialState);
    }

    /// <summary>A body state's animation length in 30 Hz ticks; at least 1, so the clock always advances.</summary>
    public int Length(int state) => Math.Max(1, _length(state));

    /// <summary>Enter a body state, as the host does: the clock resets.</summary>
    public void Enter(int state)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(state);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(state, Actor.States.Count);

        State = state;
        Clock = 1;
    }

    /// <summary>
    ///     Take the current state's branch for <paramref name="request" /> and enter its state at
    ///     a position on its timeline, clamped to the state's length.
    /// </summary>
    public void Join(int request, int clock)
    {
        ActorBranch branch = Actor.States[State].Branches.FirstOrDefault(b => b.Request == request)
         ?? throw new ArgumentException($"{Actor.Id}'s state {State} has no branch for request {request}.", nameof(request));

        Enter(branch.State);
        // Clamped after Enter has reset it: with length 20, 0 becomes 1 and 50 becomes 20.
        Clock = Math.Clamp(clock, 1, Length(State));
    }

    /// <summary>
    ///     Read one tick: advance, take an interrupting branch, or take a branch's state at the
    ///     state's end. Reports whether the state changed.
    /// </summary>
    public bool Tick()
    {
        bool changed = Advance();
        // RootMoves reads _settle before the decrement; a change during settling restarts the
        // count at 2.
        RootMoves = !changed && _settle == 0;

        if (changed)
            _settle = 2;
        else if (_settle > 0)
            _settle--;

        return changed;
    }

    /// <summary>The request by which the state at this tick would move on — the request itself if one of its branches takes it, else zero.</summary>
    public int Taken =>
        Actor.States[State].Branches.Any(b => b.Request == Request) ? Request : 0;

    bool Advance()
    {
        int request = Taken;
        // Only a newly taken request counts as changed, so an interrupt is rolled once, on the
        // tick it first appears.
        bool changed = request != _lastRequest;
        _lastRequest = request;

        // The end of the state is checked before any interrupt, so it wins on the last tick.
        if (Clock >= Length(State))
        {
            // With no branch taken the same state is re-entered at clock 1, which still reports a
            // change.
            Enter(Roll(b => b.Request == request || b.Request == AnyRequest)?.State ?? State);
            return true;
        }

        if (changed)
        {
            ActorBranch? interrupt = Roll(b => b.Request == request && b.Interrupts);
            // When no interrupt is taken, the clock does not advance on this tick.
            if (interrupt is null)
                return false;

            Enter(interrupt.State);
            return true;
        }

        Clock++;
        return false;
    }

    /// <summary>Roll the dice and take the first matching branch whose chances, summed in order, pass the roll.</summary>
    ActorBranch? Roll(Func<ActorBranch, bool> matches)
    {
        int roll = _rolls.Range(0, 99);
        foreach (ActorBranch branch in Actor.States[State].Branches)
        {
            // Non-matching branches leave the roll alone. A roll of 45 against chances 30 then 40
            // leaves 15, then -25, so the second branch is taken.
            if (matches(branch) && (roll -= branch.Chance) < 1)
                return branch;
        }

        return null;
    }
}
