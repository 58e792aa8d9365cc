/*
 * A host for the trek and the pause menu that keeps only what tests check: each Transition handed
 * to it, in order, and a count of arrivals. Every other call does nothing, actors get still
 * motion, and Save always returns null.
 */
using DRADALIA.Core;
using DRADALIA.Core.Actors;
using DRADALIA.Core.MapObjects;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Scripts;
using DRADALIA.Core.Trek;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Tests.Core;

/// <summary>A trek's and pause menu's host that keeps what the trek hands it.</summary>
public sealed class TrekHost : ITrekHost, IPauseMenuHost
{
    public List<Transition> Transitions { get; } = [];
    /// <summary>
    /// Counted on each Arrived call; TrekTests expects 1 after a gate.
    /// </summary>
    public int Arrivals { get; private set; }

    public void Cue(ScriptCue cue) { }
    public void Transition(Transition next) => Transitions.Add(next);
    public void Arrived() => Arrivals++;
    public void ConversationChanged() { }
    public IRootMotion Motion(Wanderer wanderer) => IActorMotion.Still;
    public void Animate(LoadedMap map, SceneObject actor, int request) { }
    public void Changed(LoadedMap map, SceneObject scene) { }
    public void Log(string text) { }
    public void Warn(string text) { }
    public void Cue(PauseMenuCue cue) { }
    public string? Save(string path) => null;
}
