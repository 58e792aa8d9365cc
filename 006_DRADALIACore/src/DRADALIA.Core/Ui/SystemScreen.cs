/*
 * Two colour presets share one record shape: the pause preset borrows its colours from the party,
 * options and save menus, while the title preset uses fixed greys and the menu pulse scroll
 * colours. A separate record groups the current system page with its submenus.
 */
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

#region SYSTEM STYLES

/// <summary>
/// Each instance is the palette for one screen style, and Parchment is the only non-colour member.
/// </summary>
public sealed record SystemStyle(
	Rgba Text,
	Rgba CursorFrom,
	Rgba CursorTo,
	Rgba OptionsCursor,
	Rgba Blank,
	Rgba Heading,
	Rgba BarEmpty,
	bool Parchment)
{
	/// <summary>
	/// Parchment + ink style used by the pause menu.
	/// </summary>
	public static readonly SystemStyle Pause = new(
		Text:          PartyMenu.TextColor,
		CursorFrom:    PartyMenu.HighlightFrom,
		CursorTo:      PartyMenu.HighlightColor,
		OptionsCursor: OptionsMenu.HighlightColor,
		Blank:         SaveMenu.BlankColor,
		Heading:       new(90, 55, 45, 255),
		BarEmpty:      OptionsMenu.BarEmpty,
		Parchment:    true);

	/// <summary>
	/// Dark style used by the title screen.
	/// </summary>
	public static readonly SystemStyle Title = new(
		Text:          new(225, 225, 225, 255),
		CursorFrom:    MenuPulse.ScrollFrom,
		CursorTo:      MenuPulse.ScrollTo,
		OptionsCursor: MenuPulse.ScrollFrom,
		Blank:         new(160, 160, 160, 255),
		Heading:       new(160, 160, 160, 255),
		BarEmpty:      new(100, 100, 100, 63),
		Parchment:    false);
}

/// <summary>
/// Groups the current page with the options, save, rename and theatre submenus in one
/// value-compared record.
/// </summary>
public sealed record SystemScreen(
	SystemPage Page,
	OptionsMenu Options,
	SaveMenu Saves,
	NameEntry Rename,
	TheatreMenu Theatre);

#endregion
