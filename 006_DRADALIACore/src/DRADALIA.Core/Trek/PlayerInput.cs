using System.Numerics;
using DRADALIA.Core.Movement;

namespace DRADALIA.Core.Trek;

/// <summary>
/// What the player's hands asked for this frame.
/// 
/// Stick is the input (-1..1 each way). Orbit hands the camera a second stick (OrbitStick).
/// With Free the camera swings while the player is still set; without Free the player is
/// Locked, so one stick moves them without turning.
/// 
/// Sneak arrives merely held like the others.
/// </summary>
public readonly record struct PlayerInput(Vector2 Stick, bool Sneak = false, bool Orbit = false,
	                                          Vector2 OrbitStick = default, bool Free = false)
{
	public bool Locked => Orbit && !Free;
	public bool Pushed => Stick.Length() > .05f;
	public MoveInput Move => new(Stick, Sneak, Locked);
}
