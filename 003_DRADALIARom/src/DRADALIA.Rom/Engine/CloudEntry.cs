/*
 * Immutable value record of an int image, X and Z floats, byte alpha and cover, compared field by
 * field.
 */
using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Engine;

public readonly record struct CloudEntry(
    int Image,
    float X,
    float Z,
    byte Alpha,
    float Cover);
