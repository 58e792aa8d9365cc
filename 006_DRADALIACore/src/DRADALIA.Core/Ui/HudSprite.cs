using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

// The battle HUD sprites.
public record struct HudSprite(RecordId Image, float X, float Y, float Scale, Rgba Color, (float Width, float Height)? Size = null, ScreenRect? Clip = null)
{
	// Truncates to a quarter step.
	public static float Quarter(float at) => (int)(at * 4) / 4f;

	/// <summary>
	/// Alpha is scaled with the colour, so a brightness below 1 fades the sprite as well as
	/// darkening it.
	/// </summary>
	public static Rgba Times(Rgba color, float brightness) => new(ColorBytes.Single(color.R * brightness),
		ColorBytes.Single(color.G * brightness), ColorBytes.Single(color.B * brightness), ColorBytes.Single(color.A * brightness));

	// The engine's image index as a record id.
	internal static RecordId Id(int index) => RecordId.Hex("image", index);
}
