using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>Remove conditions from the targeted character.
/// <para>
/// <paramref name="Spells"/> — every spell the carrier can
/// remove.
/// </para>
/// <para>
/// <paramref name="BeatsMargin"/> — caster's margin must clear
/// the spell's level.
/// </para>
/// </summary>
public sealed record CureEffect(
	IReadOnlyList<RecordId> Spells,
	bool BeatsMargin = false)
	: Effect;
