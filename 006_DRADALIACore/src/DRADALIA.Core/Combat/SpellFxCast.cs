using System.Collections.Generic;
using System.Linq;
using DRADALIA.Core.Magic;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Combat;

/// <summary>
/// The handle for one cast's visuals, tied to the effects it shows.
/// </summary>
public sealed class SpellFxCast : IEffectVisual
{
	private readonly SpellFx _fx;

	internal SpellFxCast(SpellFx fx, int handle, RecordId source, IReadOnlyList<Effect> effects)
	{
		_fx = fx;
		Handle = handle;
		Source = source;
		Effects = effects;
	}

	public int Handle { get; }

	public RecordId Source { get; }

	internal IReadOnlyList<Effect> Effects { get; }

	/// <summary>Whether any of its effects is a part-of-day effect.</summary>
	internal bool HoldsTime => Effects.Any(e => e is PartOfDayEffect);

	/// <summary>Whether any of its effects immobilises.</summary>
	internal bool HoldsPose => Effects.Any(e => e is ImmobiliseEffect);

	/// <summary>
	/// All five start at -1 until a value is assigned.
	/// </summary>
	internal int Caster = -1, Target = -1;
	internal int First = -1, Second = -1, Lasting = -1;

	/// <summary>Whether the effect's blow has landed, as the effects report it.</summary>
	public bool Struck => _fx.Struck(this);

	internal bool Live, Ended, StrikesAtTarget;

	/// <summary>
	/// Implemented explicitly because the class already has a field named Ended, which a method of
	/// the same name would clash with.
	/// </summary>
	void IEffectVisual.Ended() => _fx.EndEffect(this);
}
