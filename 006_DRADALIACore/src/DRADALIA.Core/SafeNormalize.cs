using System.Numerics;

namespace DRADALIA.Core;

/// <summary>
/// This runtime's normalize of a zero or NaN vector is NaN where the
/// original's is 0 (probed, Vector3Probe). A slide's first destination is
/// the start point, so its direction is zero, and the move in it is NaN
/// where the original's is nothing.
/// </summary>
public static class SafeNormalize
{
    public static Vector2 Of(Vector2 v, Vector2 fallback = default) =>
        v.LengthSquared() > 0 ? Vector2.Normalize(v) : fallback;

    public static Vector3 Of(Vector3 v, Vector3 fallback = default) =>
        v.LengthSquared() > 0 ? Vector3.Normalize(v) : fallback;

    /// <summary>
    /// The thresholded form: a vector long enough to care about by the given
    /// squared length is normalised, anything shorter than it falls back.
    /// </summary>
    public static Vector2 Above(Vector2 v, float minLengthSquared, Vector2 fallback = default) =>
        v.LengthSquared() > minLengthSquared ? Vector2.Normalize(v) : fallback;
}
