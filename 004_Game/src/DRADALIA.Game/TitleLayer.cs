using Godot;
using DRADALIA.Core;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Views;
using System.Collections.Generic;
using System.Linq;

namespace DRADALIA.Game;

/// <summary>The boot cards (Nintendo 64 / THQ / H2O, plus the copyright page) followed by the
/// title screen's PRESS START / system menu face. Everything is drawn with the plugin's sprites
/// through UiPainter, as the game UI is. Drawn only while the title owns the screen.</summary>
public partial class TitleLayer : CanvasLayer
{
	public UiScreen Screen => _screen;

	private readonly UiScreen _screen;
	private readonly ColorRect _black;
	private readonly ColorRect _fade;
	private readonly TitleView _view;
	private readonly NintendoLogoView _logo;
	private SystemTabView? _menu;
	private readonly PluginSet _plugins;

	public TitleLayer(PluginSet plugins, Models models)
	{
		_screen = new UiScreen { ForwardsMouse = true };
		_black = new ColorRect { Name = "Cards' black", Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Ignore };
		_fade = new ColorRect { Name = "Fade", Color = Colors.Transparent, MouseFilter = Control.MouseFilterEnum.Ignore };
		_plugins = plugins;

		Name = "Title";
		Layer = 12;
		Visible = false;
		_black.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		AddChild(_black);
		_screen.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		AddChild(_screen);
		_logo = new NintendoLogoView(models) { Visible = false };
		_screen.Canvas.AddChild(_logo);
		_view = new TitleView(new UiPainter(plugins), plugins.All<StringsRecord>("strings")
			.FirstOrDefault(s => s.Name == "Copyright")?.Lines ?? []);
		_view.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		_screen.Canvas.AddChild(_view);
		_fade.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		AddChild(_fade);
	}

	public void Show(TitleScreen title)
	{
		_view.Title = title;
		Visible = true;
		Draw(title);
	}

	/// <summary>Per frame: paint the phase.</summary>
	public void Draw(TitleScreen title)
	{
		_view.Title = title;
		// Black behind the boot cards.
		_black.Visible = title.Phase == TitlePhase.Cards;
		// The 3D logo is drawn in its own SubViewport, which draws before this whole Control
		// tree, so it sits under the sprites besides.
		var card = title.Cards;
		_logo.Visible = card is { Ended: false, Card: IntroCard.Nintendo };
		if (_logo.Visible) _logo.Pose(card!.LogoAngle, card.Alpha, _view.Origin);
		if (title.Menu is { } menu)
		{
			// The PRESS START screen's face; the title view draws the logo under it.
			if (_menu is null)
			{
				_menu = new SystemTabView(_plugins, menu);
				_screen.Canvas.AddChild(_menu);
			}
			_menu.Menu = menu;
			_menu.QueueRedraw();
		}
		_fade.Color = new Color(0, 0, 0, 1 - title.Brightness);
		_view.QueueRedraw();
	}

	public void End()
	{
		Visible = false;
		_view.Title = null;
		_logo.Visible = false;
		_menu?.QueueFree(); _menu = null;
	}

	/// <summary>Repaints the title's views.</summary>
	public void Redraw()
	{
		_view.QueueRedraw();
		_menu?.QueueRedraw();
	}

	/// <summary>The title's 320x240 compositions, drawn centred in the view.</summary>
	private sealed partial class TitleView : Control
	{
		private UiPainter _ui;
		private IReadOnlyList<string> _legal;
		private const int FrameWidth = 320;
		private const int FrameHeight = 240;

		public TitleView(UiPainter ui, IReadOnlyList<string> legal)
		{
			_ui = ui;
			_legal = legal;
		}

		public TitleScreen? Title { get; set; } = null;

		/// <summary>The cell's offset within the view.</summary>
		public Vector2I Origin => new(((int)Size.X - FrameWidth) / 2, ((int)Size.Y - FrameHeight) / 2);

		public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

		public override void _Notification(int what)
		{
			if (what == NotificationResized) QueueRedraw();
		}
		public override void _Draw()
		{
			if (Title is not { } title) return;
			DrawSetTransform(Origin);
			if (title.Cards is { Ended: false } cards) Card(cards);
			else if (title.LogoAlpha > 0) Logo(title); // The menu's backdrop: the faded logo + blink
			DrawSetTransform(Vector2.Zero);
		}

		/// <summary>The current intro card at its alpha: the centred Expansion Pak, THQ and H2O
		/// images, the Nintendo Licensed image tinted by the alpha, or the legal page.</summary>
		private void Card(IntroCards cards)
		{
			var shade = (byte)cards.Alpha;
			if (shade == 0) return; // Fully faded: nothing to draw.
			switch (cards.Card)
			{
				case IntroCard.ExpansionPak:
					Centred(IntroCards.ExpansionPakImage, new(255, 255, 255, shade));
					break;
				case IntroCard.Thq:
					Centred(IntroCards.ThqImage, new(255, 255, 255, shade));
					break;
				case IntroCard.H2o:
					Centred(IntroCards.H2oImage, new(255, 255, 255, shade));
					break;
				case IntroCard.Nintendo:
					var gem = _ui.Size(IntroCards.LicensedImage);
					_ui.Image(this, IntroCards.LicensedImage, 160 - gem.X / 2, 190, null, new Rgba(shade, shade, shade, shade));
					break;
				case IntroCard.Legal:
					Legal(new(shade, shade, shade, shade));
					break;
			}
		}

		private void Legal(Rgba color)
		{
			var y = 59;
			for (var i = 0; i < _legal.Count; i++)
			{
				_ui.Text(this, _ui.Slim, _legal[i], (FrameWidth - _ui.Slim.Width(_legal[i])) / 2, y, color);
				y += 9 + (IntroCards.LegalBreaks.Contains(i) ? 5 : 0);
			}
		}

		/// <summary>The logo's shadow and the logo at the title's alpha, then the PRESS START
		/// blink when it is shown and no menu has taken over.</summary>
		private void Logo(TitleScreen title)
		{
			var ink = new Rgba(255, 255, 255, (byte)title.LogoAlpha);
			_ui.Image(this, TitleScreen.LogoShadow, TitleScreen.LogoShadowAt.Item1, TitleScreen.LogoShadowAt.Item2, null, ink);
			_ui.Image(this, TitleScreen.Logo, TitleScreen.LogoAt.Item1, TitleScreen.LogoAt.Item2, null, ink);
			if (title.PressStartShown && title.Menu is null)
				_ui.Image(this, TitleScreen.PressStart, TitleScreen.PressStartAt.Item1, TitleScreen.PressStartAt.Item2, null, ink);
		}

		private void Centred(RecordId image, Rgba color)
		{
			var at = _ui.Size(image);
			_ui.Image(this, image, (FrameWidth - at.X) / 2, (FrameHeight - at.Y) / 2, null, color);
		}
	}

	/// <summary>The intro's 3D Nintendo logo, rendered in its own SubViewport and posed by the
	/// title's state.</summary>
	private sealed partial class NintendoLogoView : SubViewportContainer
	{
		private readonly SubViewport _viewport;
		private readonly Camera3D _camera;
		private readonly Models _models;
		private Node3D? _scene;
		private OwnLights? _lights;

		public NintendoLogoView(Models models)
		{
			_viewport = new SubViewport
			{
				OwnWorld3D = true, HandleInputLocally = false,
				Size = new Vector2I(320, 240),
			};
			_camera = new Camera3D { Fov = 45, Near = 1, Far = 256 };
			_models = models;
			Name = "N64 logo";
			Stretch = true;
			MouseFilter = MouseFilterEnum.Ignore;
			Size = new Vector2(320, 240);
			var environment = new Godot.Environment { BackgroundMode = Godot.Environment.BGMode.Color, BackgroundColor = Colors.Black };
			OnScreenOutput.Apply(environment);
			_viewport.AddChild(new WorldEnvironment { Environment = environment });
			_viewport.AddChild(_camera);
			AddChild(_viewport);
		}

		/// <summary>Loads the logo on first use, orbits the camera to the given angle, fades by
		/// the card's alpha and places the view at the cell's offset.</summary>
		public void Pose(float degrees, int alpha, Vector2I origin)
		{
			if (_scene is null && _models.Instantiate(IntroCards.NintendoLogo) is { } logo)
			{
				_scene = logo; _viewport.AddChild(logo);
				if (_models.Glb(IntroCards.NintendoLogo) is { } glb) _lights = new OwnLights(logo, glb.Extras);
				_camera.MakeCurrent();
			}
			var angle = degrees * Mathf.Pi / 180f;
			_camera.LookAtFromPosition(new Vector3(Mathf.Sin(angle) * 40, 15, Mathf.Cos(angle) * 40),
				Vector3.Zero, Vector3.Up);
			if (_scene is not null) N64Material.SetEye(_scene, _camera.GlobalPosition);
			_lights?.Apply();
			var ink = alpha / 255f;
			Modulate = new Color(ink, ink, ink, 1);
			Position = origin;
			Size = new Vector2(320f, 240f);
		}
	}
}
