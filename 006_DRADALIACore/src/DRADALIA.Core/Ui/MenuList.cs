using System;
using System.Collections.Generic;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// A scrolling menu: a cursor held on screen, never off it.
public sealed class MenuList<TRow>
{
	IReadOnlyList<TRow> _rows = Array.Empty<TRow>();
	int _visible;

	public MenuList(IReadOnlyList<TRow> rows, int visible = int.MaxValue)
	{
		// At least one row is always visible, which Scroll relies on; the default shows every row.
		_visible = Math.Max(1, visible);
		Rows = rows;
	}

	public IReadOnlyList<TRow> Rows
	{
		get => _rows;
		// New rows pull the cursor back inside them, and an empty list leaves it at 0. The scroll
		// is then redone.
		set { _rows = value; Cursor = Math.Clamp(Cursor, 0, Math.Max(0, value.Count - 1)); Scroll(); }
	}
	public int Cursor { get; private set; }
	public int First { get; private set; }
	public int Visible { get => _visible; set { _visible = Math.Max(1, value); Scroll(); } }
	/// <summary>
	/// With no rows this gives default rather than throwing.
	/// </summary>
	public TRow Current => _rows.Count == 0 ? default! : _rows[Cursor];
	public bool MoreAbove => First > 0;
	public bool MoreBelow => First + _visible < _rows.Count;

	/// The cursor wraps round; scrolling shows another row and leaves the cursor.
	public void Move(int by)
	{
		if (_rows.Count == 0) return;
		// Wraps both ways: with 5 rows, 4 + 1 gives 0 and 0 - 1 gives 4.
		Cursor = ((Cursor + by) % _rows.Count + _rows.Count) % _rows.Count;
		Scroll();
	}

	public void Point(int row)
	{
		if (_rows.Count == 0) return;
		// Unlike Move this clamps, so -1 lands on the first row and a large index on the last.
		Cursor = Math.Clamp(row, 0, _rows.Count - 1);
		Scroll();
	}

	/// A row can go, so the cursor may not stay past the end.
	public void Replace(IReadOnlyList<TRow> rows, bool resetCursor = false)
	{
		// Only a cursor past the new end is reset to the top; otherwise the Rows setter pulls it
		// back to the last row.
		if (resetCursor && Cursor >= rows.Count) { Cursor = 0; First = 0; }
		Rows = rows;
	}

	void Scroll()
	{
		// Scrolls the least that brings the cursor into view.
		if (Cursor < First) First = Cursor;
		else if (Cursor >= First + _visible) First = Cursor - _visible + 1;
		// Keeps the last page full: 10 rows, 4 visible and the cursor on 9 give First 6.
		First = Math.Clamp(First, 0, Math.Max(0, _rows.Count - _visible));
	}
}

/// Every fade in the menu steps by a fixed amount and stops at either end.
public static class WidgetFade
{
	public const int Step = 60;
	public const int Opaque = 255;

	/// <summary>
	/// Stops exactly at the ends: 200 fades in to 255, not 260, and 50 fades out to 0.
	/// </summary>
	public static int In(int alpha, int step = Step) => alpha < Opaque - step ? alpha + step : Opaque;
	public static int Out(int alpha, int step = Step) => alpha <= step ? 0 : alpha - step;
}

/// A pane sliding across the screen. The curves run from zero to one.
public static class MenuTween
{
	public static float Ease(int frame, int frames)
	{
		var p = Math.Clamp((float)frame / frames, 0f, 1f);
		// Starts and ends slowly: 0 at the first frame, 0.5 half way, 1 at the last.
		return 0.5f * MathF.Sin(MathF.PI * p - MathF.PI / 2f) + 0.5f;
	}

	/// <summary>
	/// Fast at the start, slowing into 1.
	/// </summary>
	public static float EaseOut(int frame, int frames) =>
		MathF.Sin(MathF.PI / 2f * Math.Clamp((float)frame / frames, 0f, 1f));

	/// <summary>
	/// The cast truncates toward zero.
	/// </summary>
	public static int Value(int from, int to, float ease) => (int)(from + (to - from) * ease);
}

/// A pane leaving, or sliding back.
public sealed class MenuSlide<T>(T from, int direction, int frames, Func<int, int, float> curve)
{
	public T From { get; } = from;
	public int Direction { get; } = direction;
	public int Frame { get; private set; }
	public float Change => curve(Frame, frames);

	/// <summary>
	/// Returns true for the first frames steps and false from the next one on.
	/// </summary>
	public bool Step() => ++Frame <= frames;
}

/// The screen's top layer: message, help, then question. Keys go to it until it
/// is dismissed.
public sealed class MenuOverlay
{
	readonly MenuPulse _pulse = new(1, 20, null, 0);
	public MenuMessage? Message { get; private set; }
	public string? Help { get; private set; }
	public MenuChoice? Choice { get; private set; }
	public DetailsPane Details { get; } = new();
	/// <summary>
	/// Message before help before choice before details.
	/// </summary>
	public MenuPopupLayer? Top => Message is not null ? MenuPopupLayer.Message
		: Help is not null ? MenuPopupLayer.Help
		: Choice is not null ? MenuPopupLayer.Choice
		: Details.Showing ? MenuPopupLayer.Details
		: null;
	public Rgba Highlight => _pulse.Now(MenuPulse.ScrollFrom, MenuPulse.ScrollTo);
	public bool HasPopup => Message is not null || Help is not null || Choice is not null;

	public void Say(MenuMessage message) => Message = message;
	public void Say(string text) => Message = new MenuMessage(text);
	public void ShowHelp(string text) => Help = text;
	public void Ask(MenuChoice choice) { Choice = choice; ResetPulse(); }
	public void ResetPulse() => _pulse.Reset();
	public bool CloseMessage() { if (Message is null) return false; Message = null; return true; }
	public bool CloseHelp() { if (Help is null) return false; Help = null; return true; }
	/// <summary>
	/// Closes the message if there is one, otherwise the help; one per call.
	/// </summary>
	public bool Dismiss() => CloseMessage() || CloseHelp();
	public void CloseChoice() => Choice = null;

	public bool MoveCursor(int by)
	{
		// Moves only when the choice is the top layer, so a message or help over it takes no
		// cursor keys.
		if (Top != MenuPopupLayer.Choice) return false;
		Choice!.Choices.Move(by);
		return true;
	}

	public void PressDetails(bool open) => Details.Press(open);
	public void ReleaseDetails() => Details.Release();

	public void Step()
	{
		_pulse.Step();
		Details.Advance();
	}
}

/// One line on the message pane. `Box`, when present, is the x and width it is
/// wrapped into; `Wrap` is the widest a line may get inside it.
public sealed record MenuMessage(string Text, bool FromCrafting = false,
	(int X, int Width)? Box = null, int Wrap = MenuMessage.MaxWidth)
{
	public const int MaxWidth = 150;
	public static readonly Rgba Color = new(225, 225, 225, 255);
	public static readonly Rgba White = new(255, 255, 255, 255);
}

/// The question pane: a line, and options the cursor moves over.
public sealed record MenuChoice(string Text, int Width, int Gap, Rgba Color, Rgba ChoiceColor,
	MenuList<string> Choices)
{
	public static readonly Rgba Tan = new(200, 180, 100, 255);

	public static MenuChoice Question(string text, IReadOnlyList<string> answers) => new(text,
		MenuMessage.MaxWidth, 0, MenuMessage.White, Tan, new MenuList<string>(answers));
}

/// A row of the crafting menu: its text, and the recipe, task, party member,
/// health or stat it stands for.
public sealed record CraftingRow(string Text, RecipeRecord? Recipe = null,
	CraftingTask? Task = null, int? Member = null, string? Health = null, Characters.Stat? Stat = null);
