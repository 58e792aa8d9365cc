using DRADALIA.Plugins;
using Records=DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

// One choice of the buy-confirm box: its label and a quantity.
public sealed record BarterOption(string Text, int Quantity);

// The buy-confirm box: a question over a list of options, for an item
// at a price.
public sealed record BarterConfirm(string Text, MenuList<BarterOption> Options, RecordId Item, int Price) {
	public const int Width = 160, Gap = 8;
	/// <summary>
	/// Colours come from MenuMessage and MenuChoice, so restyling those also restyles this box.
	/// </summary>
	public static readonly Records.Rgba TextColor = MenuMessage.White;
	public static readonly Records.Rgba OptionColor = MenuChoice.Tan;
}
