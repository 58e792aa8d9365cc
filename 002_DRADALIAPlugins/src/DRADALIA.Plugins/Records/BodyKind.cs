namespace DRADALIA.Plugins.Records;


/// <summary>Body kind with its loudness and per-surface sound rules.</summary>
public sealed record BodyKind(
    float Loudness,
    IReadOnlyList<FootstepSurface> Surfaces);    // per-surface sound rules
