using Godot;

namespace DRADALIA.Game;

/// <summary>The game's start: project.godot names this main loop, which puts the game's root in the window.</summary>
[GlobalClass]
public partial class GameLoop : SceneTree
{
    public override void _Initialize() => Root.AddChild(new GameRoot());
}
