namespace DRADALIA.Plugins.Records;

/// <summary>Stamina carrier (positive = give, negative = damage).
/// <para>
/// <paramref name="Amount"/> — how much.
/// </para>
/// <para>
/// <paramref name="ToBase"/> — also raise the permanent base.
/// </para>
/// <para>
/// <paramref name="ToCaster"/> / <paramref name="RaisesMaximum"/>
/// — flag-style behaviors.
/// </para>
/// </summary>
public sealed record StaminaEffect(
	Magnitude Amount,
	bool ToBase = false,
	bool ToCaster = false,
	bool RaisesMaximum = false)
	: Effect;
