/*
 * One combat menu row: its choice, label, icon and colour, with an optional spell, potion and
 * charge count.
 */
using DRADALIA.Core.Combat;
using DRADALIA.Core.Items;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

public sealed record CombatMenuRow(CombatMenuChoice Choice, string Text, RecordId? Icon, Rgba Color, SpellChoice Spell = default, Item? Potion = null, int? Charges = null);
