/*
 * Immutable weather definition grouping seasons, fog and wind ranges, rates, lightning settings
 * and optional sky, rain and snow looks.
 */
using System.Collections.Generic;

namespace DRADALIA.Plugins.Records {

/// <summary>
/// RainSky, Rain and Snow default to null, so callers may leave them out.
/// </summary>
public sealed record WeatherRecord (
	RecordId Id,
	IReadOnlyList<int> Seasons,
	int KeepAtMost,
	int FallBelow,
	float IntensitySpread,

	WeatherRange FallFog,
	WeatherRange Fog,

	float WindChance,
	float WindTurn,
	WeatherRange WindRise,
	float WindGust,
	float WindMaxSpeed,
	float FallRate,
	float FogRate,

	int LightningEvery,
	float LightningShare,

	RecordId? RainSky = null,
	PrecipitationLook? Rain = null,
	PrecipitationLook? Snow = null
);

}
