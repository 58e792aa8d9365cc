/*
 * Immutable value record of a SkyObjectKind with scale, height, azimuth and Rgba colour, compared
 * field by field.
 */
using System.Numerics;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Engine;

public readonly record struct SkyObjectEntry(
    SkyObjectKind Kind,
    float Scale,
    float Height,
    float Azimuth,
    Rgba Color);
