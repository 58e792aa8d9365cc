namespace DRADALIA.Rom.Graphics;

/// <summary>
/// One thing a Borg5 draws: the texture, transform and model that were current when the
/// instruction list said to draw something (see <see cref="Borg5Scene.Draws"/>).
/// </summary>
public readonly record struct Borg5Draw(int? Texture, int Transform, int Model, int DisplayList);
