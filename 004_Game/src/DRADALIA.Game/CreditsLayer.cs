/*
 * Shows the credits on a full-screen canvas layer, with a black backdrop under a UiScreen whose
 * canvas holds the private view that paints the lines. Play shows the layer, and each Draw hands
 * the view the current roll and asks for a repaint. End clears the roll and hides the layer again.
 */
using Godot;

using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Views;
using GColors = Godot.Colors;

namespace DRADALIA.Game;

/// <summary>
/// The credits roll, drawn over a black backdrop on its own
/// full-screen layer.
/// </summary>
public partial class CreditsLayer : CanvasLayer
{
	/// <summary>
	/// The page the roll draws on.
	/// </summary>
	public UiScreen Screen => _screen;

	private readonly CreditsView _view;
	private readonly UiScreen _screen = new();

	public CreditsLayer(PluginSet plugins)
	{
		Name = "Credits";
		// Layer 11 keeps the credits above canvas layers with lower numbers.
		Layer = 11;
		Visible = false;

		var backdrop = new ColorRect
		{
			Name = "Backdrop",
			Color = GColors.Black,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};

		// Backdrop and view both ignore the mouse, so clicks pass through the credits.
		backdrop.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		AddChild(backdrop);

		_screen.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		AddChild(_screen);

		_view = new CreditsView(new UiPainter(plugins));

		_view.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		_screen.Canvas.AddChild(_view);
	}

	public void Play()
	{
		Visible = true;
	}

	public void Draw(CreditsRoll roll)
	{
		_view.Roll = roll;
		_view.QueueRedraw();
	}

	public void End()
	{
		_view.Roll = null;
		Visible = false;
	}

	private sealed partial class CreditsView : Control
	{
		public UiPainter Ui { get; }

		public CreditsRoll Roll { get; set; }

		public CreditsView(UiPainter ui)
		{
			Ui = ui;
		}

		public override void _Ready()
		{
			MouseFilter = MouseFilterEnum.Ignore;
		}

		public override void _Draw()
		{
			if (Roll is null)
				return;

			int width = (int)Size.X;

			// Each line is centred across the width.
			foreach (var line in Roll.Lines)
			{
				// The x position is (width minus text width) / 2, so on a 640-wide view a 200-wide
				// line starts at 220.
				Ui.Text(this,
					Ui.Main,
					line.Text,
					(width - Ui.Main.Width(line.Text)) / 2,
					line.Y,
					line.Color);
			}
		}
	}
}
