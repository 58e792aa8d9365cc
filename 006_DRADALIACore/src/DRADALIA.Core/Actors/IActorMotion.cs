using DRADALIA.Core.Movement;

namespace DRADALIA.Core.Actors;

/// <summary>
///     A scene's animated actors: the root motion they tick and the state they play.
/// </summary>
public interface IActorMotion : IRootMotion
{
    /// <summary>Whether the last tick entered a state.</summary>
    public bool Entered => true;

    /// <summary>The current tick's state-machine clock: 1 at a state's start, 2 after one 30 Hz tick, and so on.</summary>
    public int Frame => 1;

    /// <summary>The current body state's animation length in 30 Hz ticks.</summary>
    public int StateLength { get; }

    /// <summary>A motion whose ticks leave the actor still.</summary>
    public static readonly IActorMotion Still = new StillMotion();

    /// <summary>
    /// Stateless, so one shared instance serves every still actor; it keeps the defaults and
    /// reports an entry every tick at clock 1.
    /// </summary>
    private sealed class StillMotion : IActorMotion
    {
        public int StateLength => 1;
        public float Tick(int request) => 0f;
    }
}
