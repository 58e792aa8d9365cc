/*
 * Lays out a dialogue panel for one script page in a 320x240 frame at the screen's bottom. Choices
 * stack upward from the foot, the line's panel sits above them, and everything is then shifted by
 * the frame origin. Show must come first, since it sets the page and resets the choices-only flag,
 * the highlight and the pulse. When the first choice shares the line's speaker, the line shows
 * alone and Accept reveals the choices; otherwise Accept advances the ScriptRunner.
 */
using DRADALIA.Core.Scripts;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

public sealed class DialogueBox(TextLayout font, int borderWidth, int borderHeight, RecordId player)
{
	public const int BaseTop = 180;

	public const int FrameWidth = 320;
	public const int FrameHeight = 240;
	public const int OverscanSide = 16;
	public const int OverscanBottom = 12;
	public const int GradientHeight = 10;
	public const int PulseFrames = 24;
	private const int Margin = 26;
	private const int BorderX = 20;
	private const int PortraitInset = 6;
	private const int ChoiceIndent = 10; // each choice indented a little
	private const int ChoiceSpacing = 4;

	public static readonly Rgba LineColor = new(200, 200, 200);
	public static readonly Rgba ChoiceColor = new(200, 180, 100);
	public static readonly Rgba HighlightColor = new(50, 45, 25, 255 / 4); // a quarter alpha

	public const int BorderSize = 52;
	private ScriptPage? _page;
	/// <summary>
	/// The screen starts at the frame's size, so Frame is (0, 0) until Resize; a 400x300 screen
	/// gives (40, 60).
	/// </summary>
	private int _screenWidth = FrameWidth;
	private int _screenHeight = FrameHeight;
	private bool _choicesAlone;
	private int _borderY = BaseTop;
	public DialogueBoxLayout? Layout { get; private set; }
	public int Highlight { get; private set; }
	private readonly MenuPulse _pulse = new(2, PulseFrames);

	public static DialogueBox For(PluginSet plugins) =>
		new(new TextLayout(plugins.Get<FontRecord>(RecordId.Decimal("font", 0))), BorderSize, BorderSize, GameState.Alaron);

	/// <summary>
	/// True only while a line is up with choices waiting behind it: the page has choices, they are
	/// not yet shown alone, and the first choice's speaker is the line's speaker.
	/// </summary>
	public bool ShowsLineBeforeChoices =>
		_page is { Choices.Count: > 0 } && !_choicesAlone && _page.Choices[0].Speaker == _page.Line.Speaker;

	public void Resize(int width, int height)
	{
		_screenWidth = width;
		_screenHeight = height;
		// Lay reads the page without a null check, so nothing is laid out before Show.
		if (_page is not null) Lay();
	}

	// The 320x240 frame sits at the bottom of the display, centered in width.
	public (int X, int Y) Frame => ((_screenWidth - FrameWidth) / 2, _screenHeight - FrameHeight);

	// The layout is computed into the frame's own 320x240 space and shifted
	// by the frame's origin afterwards.
	public DialogueBoxLayout Show(ScriptPage page)
	{
		_page = page;
		_choicesAlone = false;
		Highlight = 0;
		_pulse.Restart();
		return Lay();
	}

	// A choice turns up once the line has been read and accepted.
	public DialogueBoxLayout ShowChoices()
	{
		// Once the choices show alone this test is false, so a second call throws.
		if (!ShowsLineBeforeChoices) throw new InvalidOperationException("The page has no choices waiting behind its line.");
		_choicesAlone = true;
		return Lay();
	}

	public static bool PicksChoice(ScriptRunner runner) => runner.Page is { Choices.Count: > 0 } && runner.Wait != ScriptWait.Player;

	public DialogueAccept Accept(ScriptRunner runner, Action<Action>? press = null)
	{
		// The first accept on a line with waiting choices only reveals them; after that, or when
		// none wait, the highlighted choice is passed on. A given press wraps the step, otherwise
		// Run calls it at once.
		if (!ShowsLineBeforeChoices) return Advance(runner, Highlight, press);
		(press ?? Run)(() => ShowChoices());
		return DialogueAccept.ShowedChoices;
	}

	public static DialogueAccept Advance(ScriptRunner runner, int choice, Action<Action>? press = null)
	{
		press ??= Run;
		if (!PicksChoice(runner))
		{
			press(runner.Continue);
			return DialogueAccept.Continued;
		}
		press(() => runner.Choose(choice));
		return DialogueAccept.Chose;
	}

	private static void Run(Action advance) => advance();

	public void MoveCursor(int by)
	{
		if (Layout is { Choices.Count: > 0 } layout)
		{
			// With three choices, moving down from 2 stays at 2 and moving up from 0 stays at 0.
			Highlight = Math.Clamp(Highlight + by, 0, layout.Choices.Count - 1);
			Layout = layout with { Highlight = Highlight };
		}
	}

	public void Step() => _pulse.Step();
	public Rgba HighlightNow => _pulse.Now(ChoiceColor, HighlightColor);

	private DialogueBoxLayout Lay()
	{
		var page = _page!;
		// With the 52-pixel border from For, bottom is 232, the text runs from 78 to 294, and the
		// choices' foot line below is 228.
		var bottom = BaseTop + borderHeight;
		var textLeft = borderWidth + Margin;
		var textRight = FrameWidth - Margin;

		var choiceBlocks = new List<TextBlock>();
		var choicesTop = bottom;
		// Choices are laid out now only when they show: alone, or beside a line whose speaker
		// differs from the first choice's.
		if (page.Choices.Count > 0 && !ShowsLineBeforeChoices)
		{
			// The lowest choice's foot sits 4 pixels above the bottom; each choice is indented.
			var left = textLeft + ChoiceIndent;
			var bottomline = BaseTop - 4 + borderHeight;
			var heights = page.Choices.Select(c => font.Height(c.Text, left, textRight)).ToList();
			// Two 12-pixel choices give 228 - (24 + 4) = 200.
			choicesTop = bottomline - (heights.Sum() + ChoiceSpacing * (heights.Count - 1));
			var y = choicesTop;
			for (var i = 0; i < heights.Count; i++)
			{
				// Every choice's bounds are the whole choice area, not its own rows.
				choiceBlocks.Add(new TextBlock(page.Choices[i].Text, left, y, new ScreenRect(left, choicesTop, textRight, bottomline)));
				y += heights[i] + ChoiceSpacing;
			}
		}

		TextBlock? lineBlock = null;
		if (!_choicesAlone)
		{
			// The line's panel sits just above the choices' top and rises with its line count.
			var panelBottom = choicesTop - 2;
			var panelTop = panelBottom - font.Height(page.Line.Text, textLeft, textRight) - 4;
			// A panel that would start below BaseTop, or above the frame, starts at BaseTop. A
			// 24-pixel line with no choices gives 232 - 2 - 24 - 4 = 202, which is raised to 180.
			if (panelTop is < 0 or > BaseTop) panelTop = BaseTop;
			lineBlock = new TextBlock(page.Line.Text, textLeft, panelTop + 4, new ScreenRect(textLeft, panelTop + 4, textRight, panelBottom));
			choicesTop = panelTop;
			_borderY = panelTop;
		}

		choicesTop = Math.Min(choicesTop, BaseTop);
		if (_choicesAlone) _borderY = choicesTop;
		// The sides stop 16 pixels inside the frame and the foot 12 above its bottom; the feathers
		// are 10 at the top, 12 at the foot and 16 at each side.
		var panel = new FeatheredPanel(new ScreenRect(OverscanSide, choicesTop, FrameWidth - OverscanSide, Math.Min(bottom, FrameHeight - OverscanBottom)), GradientHeight, OverscanBottom, OverscanSide, OverscanSide);
		(var frameX, var frameY) = Frame;
		var placed = panel.Offset(frameX, frameY);

		// When only the choices show, the bubble is the player's.
		var window = _choicesAlone ? player : page.Line.Speaker;

		// Content moves to the same frame.
		var borderX = BorderX + frameX;
		var borderY = _borderY + frameY;
		var portraitX = Margin + frameX;
		var portraitY = _borderY + PortraitInset + frameY;
		var shiftedLine = lineBlock is null ? null : Shift(lineBlock, frameX, frameY);
		IReadOnlyList<TextBlock> shiftedChoices = [.. choiceBlocks.Select(c => Shift(c, frameX, frameY))];
		return Layout = new DialogueBoxLayout(placed, window, borderX, borderY, portraitX, portraitY, shiftedLine, shiftedChoices, Highlight);
	}

	// Moves a block and its bounds by the frame origin.
	private static TextBlock Shift(TextBlock block, int x, int y) => block with
	{
		X = block.X + x,
		Y = block.Y + y,
		Bounds = new ScreenRect(block.Bounds.Left + x, block.Bounds.Top + y, block.Bounds.Right + x, block.Bounds.Bottom + y),
	};
}
