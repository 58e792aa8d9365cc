using System;
using System.Globalization;
using System.Numerics;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Combat;

/// <summary>
/// One number floating up off a combatant: damage done to it or healing of it. Its colour is pale yellow for damage
/// and periwinkle for healing, and it sways as it rises and fades.
/// </summary>
public sealed class CombatNumber
{
	public CombatNumber(int slot, Vector3 at, int amount, bool healing) { Slot = slot; At = at; Amount = amount; Healing = healing; }

	public int Slot { get; }

	public Vector3 At { get; }

	public int Amount { get; }

	public bool Healing { get; }

	/// <summary>Ticks the number has been up.</summary>
	public int Ticks { get; internal set; }

	public Rgba Color => Healing ? new Rgba(128, 128, 255, Alpha) : new Rgba(255, 255, 128, Alpha);

	/// <summary>The amount's digits as text, for the font to set out.</summary>
	public string Digits => Amount.ToString(CultureInfo.InvariantCulture);

	/// <summary>
	/// The number's place, from the ticks it has been up: its height over the combatant, its scale, and its width.
	/// Damage and healing start from different sizes and sway opposite ways.
	/// </summary>
	public (float Y, float Scale, float Width) Place(float scale)
	{
		// S is negative for healing, so healing sinks and narrows from 1.5 towards 0.5 while
		// damage rises and grows.
		float s = S;
		float outY, outScale, outWidth;
		if (Healing) { outY = 1.5f; outScale = 0.6f; outWidth = 0.6f; }
		else { outY = 0.5f; outScale = 0.2f; outWidth = 0.2f; }
		// Damage at scale 1: at tick 0, S is 0, so the result is (At.Y, 0.5, 0.2). By tick 120, S
		// is near 1, so it is (At.Y + 0.5, 1.5, 0.6).
		return (At.Y + (s * 0.5f) * scale, outY + s * scale, outWidth + s * 0.4f * scale);
	}

	/// <summary>The number's scale, from its distance to the listener.</summary>
	public float Scale(Vector3 listener) => Vector3.Distance(At, listener) * 0.15f;

	public byte Alpha => (byte)((Healing ? 0 : 255) - (sbyte)(int)(S * 255));

	/// <summary>
	/// The oscillating fraction: a quarter sine wave over 120 ticks. Healing counts the other way.
	/// </summary>
	private float S => MathF.Sin(Ticks / 120f * 1.5708f) * (Healing ? -1 : 1);
}
