/*
 * Weather kinds stored in a byte; Clear is the zero default, then Fog and Precipitation.
 */
namespace DRADALIA.Core.Calendar;

public enum WeatherKind : byte
{
    Clear,
    Fog,
    Precipitation,
}
