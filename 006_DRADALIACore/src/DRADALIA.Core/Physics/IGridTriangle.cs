/*
 * An internal interface that exposes a triangle's three Vector3 corners: A, B and C.
 */
using System.Numerics;

namespace DRADALIA.Core.Physics;

interface IGridTriangle
{
    Vector3 A { get; }

    Vector3 B { get; }

    Vector3 C { get; }
}
