/*
 * Names each menu image as a record id. Every public field and both icon lookups build their id
 * through Image, which keys an "image" record by one number. The icon lookups return null for any
 * enum value they do not list, so callers must handle a missing icon.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// Every menu image the retail executable drew, as a record.
public static class MenuImages
{
	public static readonly RecordId PartyTab = Image(217), SystemTab = Image(216), WorldTab = Image(218);
	public static readonly RecordId Today = Image(220), CampTitle = Image(221), JournalTitle = Image(230);
	public static readonly RecordId Book = Image(386), BookUp = Image(214), BookDown = Image(213);
	public static readonly RecordId MenuTitle = Image(242), OptionsTitle = Image(253), LoadTitle = Image(241);
	public static readonly RecordId SaveTitle = Image(255), EnterNameTitle = Image(249), TheatreTitle = Image(256);
	public static readonly RecordId VolumeBar = Image(215), KeyCursor = Image(248);
	public static readonly RecordId Parchment = Image(226), ParchmentShadow = Image(228), HealthBar = Image(224);
	public static readonly RecordId InventoryTitle = Image(233), SkillsTitle = Image(236), SpellsTitle = Image(237);
	public static readonly RecordId StatsTitle = Image(238), TreasureTitle = Image(240);
	public static readonly RecordId BuyTitle = Image(231), SellTitle = Image(235), TrainTitle = Image(239);
	public static readonly RecordId ScrollUp = Image(14544), ScrollDown = Image(14543);
	public static readonly RecordId SliderBoth = Image(14166), SliderLeft = Image(14165), SliderRight = Image(14167);

	/// The aspect icons, in `Aspect` value order.
	public static RecordId? AspectIcon(Aspect aspect) => aspect switch
	{
		Aspect.Lunar => Image(419),
		Aspect.Solar => Image(420),
		_ => null,
	};

	/// The school icons; the inner sphere has none.
	public static RecordId? SchoolIcon(MagicSchool school) => school switch
	{
		MagicSchool.Chaos => Image(425),
		MagicSchool.Elemental => Image(421),
		MagicSchool.Naming => Image(422),
		MagicSchool.Necromancy => Image(423),
		MagicSchool.Star => Image(424),
		_ => null,
	};

	/// <summary>
	/// Passes borg8 to RecordId.Hex under the kind "image", with an empty collection as the last
	/// argument; every image id in this class comes from here.
	/// </summary>
	static RecordId Image(int borg8) => RecordId.Hex("image", borg8, []);

	/// <summary>
	/// The slot ids stay in this array's order, not sorted, so reordering the numbers changes which
	/// image each index of EmptySlots gives.
	/// </summary>
	public static readonly IReadOnlyList<RecordId> EmptySlots = [.. new[] { 13825, 13816, 13818, 13817,
		13811, 13815, 13812, 13813, 13814, 13823, 13824, 13819, 13820, 13821, 13822 }.Select(Image)];
}
