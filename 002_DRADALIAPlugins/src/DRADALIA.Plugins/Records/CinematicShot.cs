using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// A shot within a cinematic, with its captions and fades.
/// </summary>
public sealed record CinematicShot(
    RecordId Scene,
    RecordId Animation,
    int Length,
    RecordId Music,
    float Near,
    float Far,
    IReadOnlyList<CinematicCaption> Captions,
    IReadOnlyList<CinematicFade> Fades);
