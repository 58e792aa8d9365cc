using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// An animated actor: a transform that a rig plays clips on. <see cref="States"/> index the clips,
/// <see cref="InitialState"/> is the one an untouched instance starts on, and <see cref="Head"/> is where the actor's
/// head sits, given by a locator.
/// </summary>
public sealed record ActorRecord(
    RecordId Id,
    RecordId Scene,
    int RootTransform,
    int InitialState,
    IReadOnlyList<ActorState> States,
    ActorHead? Head = null,
    /// <summary>Kept animating while out of sight, for a rig that drives the world and so owes its mesh nothing.</summary>
    bool AlwaysAnimated = false);

/// <summary>Where an actor's head is: <see cref="Locator"/> in the scene <see cref="Scene"/>.</summary>
public sealed record ActorHead(RecordId Scene, int Locator);

/// <summary>
/// One clip the actor can play, with the moves out of the state it begins on.
/// </summary>
public sealed record ActorState(
    RecordId Animation,
    IReadOnlyList<ActorBranch> Branches);

/// <summary>
/// One move out of the state that lists it. State is an int like InitialState, so it is read
/// against the same actor's States list.
/// </summary>
public sealed record ActorBranch(
    int Request,
    int Chance,
    bool Interrupts,
    int State);
