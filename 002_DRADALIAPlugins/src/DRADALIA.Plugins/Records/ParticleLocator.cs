/*
 * Two-int value type; copies and equality work field by field.
 */
using System;

namespace DRADALIA.Plugins.Records {
    public readonly record struct ParticleLocator(int Index, int Scene);
}
