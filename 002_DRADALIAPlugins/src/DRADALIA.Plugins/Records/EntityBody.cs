/*
 * Holds an actor's body size along with its strike, stopping and turning values; each parameter
 * after Height takes the matching constant below when a caller leaves it out.
 */
namespace DRADALIA.Plugins.Records;

/// <summary>
/// Actor body dimensions with default combat and movement values.
/// </summary>
public sealed record EntityBody(
    RecordId Actor,
    float Radius,
    float Scale,
    float Height,
    float Strike = EntityBody.DefaultStrike,
    float ShotStrike = EntityBody.DefaultShotStrike,
    float ThrowStrike = EntityBody.DefaultShotStrike,
    float CastStrike = EntityBody.DefaultCastStrike,
    float StopReach = EntityBody.DefaultStopReach,
    float StopPace = EntityBody.DefaultStopPace,
    int Stride = EntityBody.DefaultStride,
    float SetOffTurn = EntityBody.DefaultSetOffTurn)
{
    public const float DefaultStrike = 0.4f;
    /// <summary>
    /// Used as the default for both ShotStrike and ThrowStrike, since no separate throw constant is
    /// declared.
    /// </summary>
    public const float DefaultShotStrike = 0.4f;
    /// <summary>
    /// Zero, unlike the 0.4 used for the other strike kinds.
    /// </summary>
    public const float DefaultCastStrike = 0f;
    public const float DefaultStopReach = 0.3f;
    public const float DefaultStopPace = 3f;
    public const float DefaultSetOffTurn = 20f;
    public const int DefaultStride = 10;
}
