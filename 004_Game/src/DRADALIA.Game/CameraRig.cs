using DRADALIA.Core.Cameras;
using Godot;
using DRADALIA.Views;

namespace DRADALIA.Game;

/// <summary>
/// The camera and the two things it can be: a play camera that follows a body, and a free fly.
///
/// The follow camera is told each frame where to stand and where to look. The fly camera moves
/// with the movement keys and turns while the right mouse button is held.
/// </summary>
public partial class CameraRig : Node3D
{
    public override void _Ready()
    {
        Name = "Camera";
        AddChild(_camera);
        AddChild(_fly);
        _camera.MakeCurrent();
    }

    public FollowCamera Follow { get; set; }

    /// <summary>
    /// How far the follow camera can see.
    /// </summary>
    public float Far { get => _camera.Far; set => _camera.Far = value; }

    public float Yaw { get; set; }
    public float Pitch { get; set; }

    public bool Flying { get; private set; }
    public bool MouseLook { get; set; }

    /// <summary>
    /// Whether the mouse is steering: when mouse look is on, or while the camera hold is pressed.
    /// _UnhandledInput below only collects drag while this holds.
    /// </summary>
    public bool MouseSteers => MouseLook || Input.IsActionPressed("camera_hold");

    public Camera3D Current => Flying ? _fly : _camera;

    public void ToggleFly()
    {
        Flying = !Flying;
        if (Flying)
        {
            _fly.GlobalTransform = _camera.GlobalTransform;
            _fly.MakeCurrent();
        }
        else
        {
            _camera.MakeCurrent();
        }
    }

    /// <summary>
    /// Place the follow camera where it wants to be, looking at its aim. LookAtFromPosition
    /// fails on a position the two coincide at, so that case is skipped.
    /// </summary>
    public void Sync()
    {
        if (Follow is null) return;
        var position = Follow.Position.ToGodot();
        var aim = Follow.Aim.ToGodot();
        if (position.IsEqualApprox(aim)) return;
        _camera.LookAtFromPosition(position, aim, Vector3.Up);
    }

    /// <summary>
    /// Put the follow camera at the given transform.
    /// </summary>
    public void ShowFrom(Transform3D transform)
    {
        _camera.GlobalTransform = transform;
    }

    /// <summary>
    /// The mouse's travel while steering since the last take; taking it clears it.
    /// </summary>
    public Vector2 TakeDrag()
    {
        var drag = _drag;
        _drag = Vector2.Zero;
        return drag;
    }

    private Vector2 _drag;

    public override void _UnhandledInput(InputEvent e)
    {
        if (e is not InputEventMouseMotion motion) return;
        if (Flying)
        {
            if ((motion.ButtonMask & MouseButtonMask.Right) == 0) return;
            var turn = _fly.Rotation;
            turn.Y -= motion.Relative.X * MouseSpeed;
            turn.X = Mathf.Clamp(turn.X - motion.Relative.Y * MouseSpeed, -1.5f, 1.5f);
            _fly.Rotation = turn;
        }
        else if (MouseSteers)
        {
            _drag += motion.Relative;
        }
    }

    private readonly Camera3D _camera = new()
    {
        Name = "Follow",
        Fov = 45f,
        Near = 0.1f,
        Far = 180f
    };

    private readonly Camera3D _fly = new()
    {
        Name = "Fly",
        Fov = 45f,
        Near = 0.1f,
        Far = 2000f,
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off
    };

    private const float FlySpeed = 15f;
    private const float MouseSpeed = 0.005f;

    public override void _Process(double delta)
    {
        if (!Flying) return;

        var move = Input.GetVector("move_left", "move_right", "move_forward", "move_back");
        var rise = (Input.IsActionPressed("fly_up") ? 1 : 0) - (Input.IsActionPressed("fly_down") ? 1 : 0);
        var speed = Input.IsActionPressed("walk") ? FlySpeed * 4 : FlySpeed;

        var direction = FreeFly.Direction(_fly.GlobalTransform.Basis, move.X, rise, move.Y);
        _fly.GlobalPosition += direction * speed * (float)delta;
    }
}
