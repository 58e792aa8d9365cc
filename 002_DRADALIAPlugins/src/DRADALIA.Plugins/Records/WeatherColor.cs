/*
 * Declares an immutable value-equal record holding four float components: R, G, B and A.
 */
namespace DRADALIA.Plugins.Records
{
    public sealed record WeatherColor(float R, float G, float B, float A);
}
