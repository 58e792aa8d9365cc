namespace DRADALIA.Core.Ui;

// A panel band with its feathered margins.
public readonly record struct FeatheredPanel(ScreenRect Band, int Top, int Bottom, int Left, int Right)
{
	// Moves the band by the frame origin.
	public FeatheredPanel Offset(int x, int y) => this with
	{
		Band = new ScreenRect(Band.Left + x, Band.Top + y, Band.Right + x, Band.Bottom + y),
	};
}
