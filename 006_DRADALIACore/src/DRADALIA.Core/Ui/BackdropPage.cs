using System.Collections.Generic;
using System.Linq;
using DRADALIA.Core.Scripts;
using DRADALIA.Plugins;
using Records=DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// <summary>
/// X and Y are the shadow's offset from the text; the styles below use 1 or -1.
/// </summary>
public readonly record struct TextShadow(Records.Rgba Color, int X, int Y);

// A popup's look — the backdrop picture, the text colours, an optional
// text shadow and where the type wraps — kept apart from `BackdropPage`,
// which only lays out and fades. `For` maps a picture number to one of a
// handful of styles; any other number, or none, gets `Book`.
public sealed record BackdropStyle(
	RecordId Picture,
	Records.Rgba Text,
	Records.Rgba PulseFrom,
	Records.Rgba PulseTo,
	TextShadow? Shadow,
	int TextRight) {
	// The default style, wrapping at x = 256.
	public static readonly BackdropStyle Book = new(
		MenuImages.Book,
		new Records.Rgba(103, 70, 60, 255),
		MenuPulse.ScrollFrom,
		MenuPulse.ScrollTo,
		null,
		BackdropPage.Right);

	private static readonly Records.Rgba Black = new(0, 0, 0, 255);
	private static RecordId Image(int id) => RecordId.Hex("image", id);
	/// <summary>
	/// Numbers 3 and 9 change only the picture, and 4 also wraps the text at 240 instead of 256.
	/// </summary>
	public static BackdropStyle For(int? picture) => picture switch {
		1 => Book with { Picture = Image(13830), Text = new(54, 64, 0, 255), PulseFrom = Black, PulseTo = new(189, 99, 205, 255) },
		2 => Book with { Picture = Image(13827), Text = new(0, 41, 68, 255), PulseFrom = Black, PulseTo = new(173, 162, 51, 255) },
		3 => Book with { Picture = Image(13829) },
		4 => Book with { Picture = Image(13832), TextRight = BackdropPage.NarrowRight },
		9 => Book with { Picture = Image(13832) },
		10 => Book with { Picture = Image(13826), Text = new(30, 26, 0, 255), PulseFrom = new(14, 0, 61, 255), PulseTo = new(254, 254, 222, 255), Shadow = new(new(217, 209, 204, 177), 1, -1) },
		11 => Book with { Picture = Image(13831), Text = new(0, 0, 0, 255), PulseFrom = new(133, 13, 13, 255), PulseTo = new(226, 144, 63, 255), Shadow = new(new(230, 225, 221, 177), 1, 1) },
		12 => Book with { Picture = Image(13828), Text = new(65, 27, 0, 255), PulseFrom = Black, PulseTo = new(220, 128, 30, 255), Shadow = new(new(255, 242, 166, 204), 1, 1) },
		_ => Book,
	};
}

public sealed record BackdropLayout(
	BackdropStyle Style,
	TextBlock Text,
	IReadOnlyList<TextBlock> Choices,
	int Highlight);

// A framed text panel. `Show` lays one script page out — its text, then
// its choices, sliding the list the minimum needed to keep the
// highlighted line between the top of the choice area and the bottom —
// and `MoveCursor` steps the highlight, which pulses between the style's
// two colours. `Close` fades the box out, and `Step` drives both the
// fade and the pulse.
public sealed class BackdropPage {
	public BackdropPage(TextLayout font, BackdropStyle style) {
		this.font = font;
		Style = style;
		Pulse = new(1, 20);
	}

	public const int TextX = 64, TextY = 30, Right = 256, NarrowRight = 240;
	public const int Bottom = 205, ChoiceX = 75, ChoiceTop = 55, ChoiceGap = 4, RowGap = 4;
	private static readonly ScreenRect Menu = new(ChoiceX, ChoiceTop, Right, Bottom);

	public BackdropStyle Style { get; }
	public BackdropLayout? Layout { get; private set; }
	public int Highlight { get; private set; }
	public MenuPulse Pulse { get; }
	public int Alpha { get; private set; }
	public bool Closing { get; private set; }
	public bool Closed => Closing && Alpha == 0;
	public Records.Rgba HighlightNow => Pulse.Now(Style.PulseFrom, Style.PulseTo);

	private readonly TextLayout font;
	private ScriptPage? _page;
	private int _slide;

	public BackdropLayout Show(ScriptPage page) {
		// The slide starts over with each page, so a new list is shown from its first choice.
		_page = page; Highlight = 0; _slide = 0;
		return Lay();
	}

	// Steps the highlight up or down one choice, wrapping at either end.
	public void MoveCursor(int by) {
		// Without a page, or with no choices, the highlight stays where it is.
		if (_page?.Choices is not { Count: > 0 } choices) return;
		int count = choices.Count;
		// C#'s % keeps the sign of the left side, so the count is added back before a second %.
		// From 0 with by = -1 and 3 choices, (-1 % 3 + 3) % 3 = 2, the last choice.
		Highlight = ((Highlight + by) % count + count) % count;
		Lay();
	}

	// Starts the fade out: once Alpha has run back to 0, `Closed` is
	// true and the popup is done with.
	public void Close() => Closing = true;

	// One tick — the fade plus the highlight pulse.
	public void Step() {
		// The fade keeps rising until Close, then falls to 0.
		Alpha = Closing ? WidgetFade.Out(Alpha) : WidgetFade.In(Alpha);
		Pulse.Step();
	}

	private BackdropLayout Lay() {
		var page = _page!;
		var text = new TextBlock(page.Line.Text, TextX, TextY, new ScreenRect(TextX, TextY, Style.TextRight, Bottom));
		// Choices begin ChoiceGap below the foot of the text, before any slide.
		int y = TextY + font.Height(page.Line.Text, TextX, Style.TextRight) + ChoiceGap;
		var heights = page.Choices.Select(c => font.Height(c.Text, ChoiceX, Right)).ToList();
		if (heights.Count > 0) {
			// This is the highlighted choice's top: each earlier choice's height plus its gap,
			// plus the slide kept from the last layout.
			int at = y + _slide + heights.Take(Highlight).Sum(h => h + ChoiceGap);
			// The slide changes only by what brings the highlight back in. A choice at y 190 and
			// 30 high ends 15 past Bottom, so the list rises 15. When it already fits, the slide
			// is kept, so the list does not jump with each move.
			if (at + heights[Highlight] > Bottom) _slide -= at + heights[Highlight] - Bottom;
			else if (at < ChoiceTop) _slide += ChoiceTop - at;
		}
		var choices = new List<TextBlock>();
		int row = y + _slide;
		for (int i = 0; i < heights.Count; i++) {
			// Every choice is clipped to the same menu rectangle, so rows slid past its edges are
			// cut off.
			choices.Add(new TextBlock(page.Choices[i].Text, ChoiceX, row, Menu));
			row += heights[i] + ChoiceGap;
		}
		return Layout = new(Style, text, choices, Highlight);
	}
}
