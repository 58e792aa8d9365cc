/*
 * Immutable value record of an int image, distance, scale and Rgba colour, compared field by
 * field.
 */
using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Engine;

public readonly record struct FlareEntry(
    int Image,
    float Distance,
    float Scale,
    Rgba Color);
