/*
 * Immutable precipitation appearance: drop and splash ids, colour, and base values each paired
 * with per-intensity counterparts.
 */
namespace DRADALIA.Plugins.Records {
public sealed record PrecipitationLook (
	RecordId Drop,
	RecordId Splash,
	WeatherColor Color,
	bool Splashes,
	double Fall,
	double FallPerIntensity,
	float Interval,
	float IntervalPerIntensity,
	float Life,
	float LifePerIntensity,
	int SplashesSooner
);
}
