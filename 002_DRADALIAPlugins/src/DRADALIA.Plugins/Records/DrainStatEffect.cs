using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>Drain a target's stat.
/// <para>
/// <paramref name="Stats"/> — which stats the spell can target.
/// </para>
/// <para>
/// <paramref name="Dice"/> — dice the carrier drains the
/// targeted stat by.
/// </para>
/// </summary>
public sealed record DrainStatEffect(
	IReadOnlyList<RecordId> Stats,
	Dice Dice)
	: Effect;
