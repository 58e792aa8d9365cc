namespace DRADALIA.Plugins.Records;

/// <summary>Weather changes. Two windows.
/// <para>
/// <paramref name="During"/> — rounds the weather lasts while
/// the spell is in play.
/// </para>
/// <para>
/// <paramref name="AtEnd"/> — rounds setting after the spell
/// ends.
/// </para>
/// </summary>
public sealed record WeatherEffect(int? During = null, int? AtEnd = null)
	: Effect;
