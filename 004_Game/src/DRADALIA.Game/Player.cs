/*
 * Puts this node at the feet of a PlayerMotion and turns the attached model to face its heading.
 * Call Sync to refresh the node: outside Modern movement it shows the midpoint of the last two
 * foot positions. SetModel swaps the model and re-syncs, and Snap drops that history so the next
 * Sync jumps straight to the feet.
 */
using System.Linq;
using System.Numerics;
using Godot;
using DRADALIA.Core.Movement;
using DRADALIA.Views;
using G = Godot.Vector3;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace DRADALIA.Game;

public partial class Player : Node3D
{
    private Node3D? _model;
    /// <summary>
    /// Feet from the previous Sync. It is null before the first Sync and after Snap.
    /// </summary>
    private Vector3? _last;

    public PlayerMotion Motion { get; }

    public Godot.GeometryInstance3D[] Meshes { get; private set; } = [];

    public Player(PlayerMotion motion)
    {
        Motion = motion;
        Name = "Player";
    }

    public Player() : this(new PlayerMotion(Vector3.Zero, Vector2.UnitY))
    {
    }

    public void SetModel(Node3D model)
    {
        // Frees the old model first so replacing it does not leave two models under the player.
        _model?.QueueFree();
        _model = model;
        Meshes = Nodes.FindAll<Godot.GeometryInstance3D>(model).ToArray();
        AddChild(model);
        Sync();
    }

    public void Sync()
    {
        var feet = Motion.Feet;
        // Outside Modern movement the display sits halfway between the last and current feet. For
        // example, last x=0 and now x=2 shows x=1. With no previous value, feet is averaged with
        // itself.
        var display = Motion.Movement == MovementMode.Modern
            ? feet
            : ((_last ?? feet) + feet) / 2.0f;
        Position = display.ToGodot();
        _last = feet;
        if (_model != null)
        {
            // Atan2(X, Y) turns the planar heading into yaw: heading (0,1) gives 0 and (1,0) gives
            // π/2.
            _model.Rotation = new G(0.0f, Mathf.Atan2(Motion.Heading.X, Motion.Heading.Y), 0.0f);
        }
    }

    public void Snap()
    {
        // Clearing _last before Sync stops the midpoint from pulling toward an old spot, and the
        // interpolation reset stops Godot from tweening the jump.
        _last = null;
        Sync();
        ResetPhysicsInterpolation();
    }
}
