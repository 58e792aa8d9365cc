/*
 * Immutable pair of float bounds with value equality, used by WeatherRecord for its fog and
 * wind-rise ranges.
 */
namespace DRADALIA.Plugins.Records {

public sealed record WeatherRange (float Min, float Max);

}
