using System;
using Godot;

namespace DRADALIA.Editor;

/// <summary>
/// How a <see cref="Camera3D"/> moves about a point it looks toward. It has no process of its own: whatever holds
/// the camera passes its input to <see cref="Handle"/>, or calls <see cref="Apply"/> after changing it.
/// </summary>
public sealed class Orbit
{
    /// <summary>Which way the camera looks, in radians: <c>0</c> toward <c>-Z</c>, <c>+</c> turns to <c>-X</c>.</summary>
    public float Yaw { get; set; } = 0.6f;

    /// <summary>The camera's tilt, in radians: negative looks down at the target.</summary>
    public float Pitch { get; set; } = -0.35f;

    /// <summary>How far it stands from the target.</summary>
    public float Distance { get; set; } = 5f;

    /// <summary>The near clipping plane; a thousandth of <see cref="Distance"/> when not given.</summary>
    public float? Near { get; set; }

    /// <summary>The far clipping plane; a hundred times <see cref="Distance"/> when not given.</summary>
    public float? Far { get; set; }

    /// <summary>What it looks at, and orbits and zooms about.</summary>
    public Vector3 Target { get; set; }

    /// <summary>
    /// What lies under a point of the screen, or null for nothing - what a scroll wheel zooms toward. Without it the
    /// wheel only moves the camera nearer or further along the way it looks.
    /// </summary>
    public Func<Vector2, Vector3?>? PointUnder { get; set; }

    /// <summary>Looks at the centre of a sphere of the given radius from far enough off to fill the frame.</summary>
    public void Frame(Camera3D camera, Vector3 centre, float radius)
    {
        Target = centre;
        Distance = Mathf.Max(radius, 0.01f) / Mathf.Sin(Mathf.DegToRad(camera.Fov / 2f)) * 1.1f;
        Apply(camera);
    }

    /// <summary>Flies the viewpoint by a distance, leaving the direction it looks alone.</summary>
    public void Fly(Camera3D camera, Vector3 by)
    {
        Target += by;
        Apply(camera);
    }

    /// <summary>
    /// Reports <paramref name="e"/> if it is one of this view's - left drag orbits, middle or right drag pans, the
    /// wheel zooms - applying where it goes, and leaves the rest to whatever holds the camera.
    /// </summary>
    public bool Handle(InputEvent e, Camera3D camera)
    {
        switch (e)
        {
            case InputEventMouseMotion drag when (drag.ButtonMask & MouseButtonMask.Left) != 0:
                Yaw -= drag.Relative.X * 0.01f;
                Pitch = Mathf.Clamp(Pitch - drag.Relative.Y * 0.01f, -1.55f, 1.55f);
                break;

            case InputEventMouseMotion drag when (drag.ButtonMask & (MouseButtonMask.Middle | MouseButtonMask.Right)) != 0:
                var sideways = camera.GlobalTransform.Basis;
                Target += (-sideways.X * drag.Relative.X + sideways.Y * drag.Relative.Y) * Distance * 0.0015f;
                break;

            case InputEventMouseButton { Pressed: true, ButtonIndex: var button } scroll
                when button is MouseButton.WheelUp or MouseButton.WheelDown:
                if (PointUnder == null)
                {
                    Distance = button == MouseButton.WheelUp ? Distance * 0.9f : Distance / 0.9f;
                }
                else
                {
                    Dolly(camera, scroll.Position, button == MouseButton.WheelUp ? 0.2f : -0.25f);
                }

                break;

            default: return false;
        }

        Apply(camera);
        return true;
    }

    /// <summary>
    /// Moves a fraction of the way toward whatever lies under the point: the closer it stands the less it goes per
    /// notch, so it meets what it looks at instead of flying through it.
    /// </summary>
    private void Dolly(Camera3D camera, Vector2 point, float fraction)
    {
        var from = camera.GlobalPosition;
        var direction = -camera.GlobalBasis.Z;

        if (PointUnder?.Invoke(point) is { } hit)
        {
            var reached = from + (hit - from) * fraction;
            Distance = Mathf.Max((hit - reached).Dot(direction), 0.01f);
            Target = reached + direction * Distance;
        }
        else
        {
            var reached = from + camera.ProjectRayNormal(point) * Distance * fraction;
            Distance *= 1f - fraction;
            Target = reached + direction * Distance;
        }
    }

    /// <summary>Writes the orientation out: it stands <see cref="Distance"/> back along the direction it looks.</summary>
    public void Apply(Camera3D camera)
    {
        var offset = new Vector3(0f, 0f, Distance)
            .Rotated(Vector3.Right, Pitch)
            .Rotated(Vector3.Up, Yaw);
        camera.Position = Target + offset;
        camera.Near = Near ?? Distance / 1000f;
        camera.Far = Far ?? Distance * 100f;
        camera.LookAt(Target);
    }
}
