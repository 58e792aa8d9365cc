using DRADALIA.Core.Trek;

namespace DRADALIA.Core.Scenes;

public sealed record ObjectDistance(float Scale = 1f, bool NearestDetail = false)
{
    public static readonly ObjectDistance Original = new();

    public float Bodies => MathF.Min(20f * Scale, Wanderers.ReachFor(Scale));

    /// <summary>
    /// What a live mesh reaches: 20 scaled by the setting, held to 30 at most.
    /// </summary>
    public float Actors => MathF.Min(20f * Scale, 30f);
}
