using System.Collections.Generic;
using System.Linq;

namespace DRADALIA.Plugins.Records;

/// <summary>The per-movement footstep sounds of one <c>SURF</c> surface type.</summary>
/// <param name="Sneak">The sneaking movement's footstep.</param>
/// <param name="Walk">The walking movement's footstep.</param>
/// <param name="Run">The running movement's footstep.</param>
public sealed record FootstepSurface(SoundKey Sneak, SoundKey Walk, SoundKey Run)
    {
    /// <summary>Every footstep sound one surface type can play across its three movements.</summary>
    public IEnumerable<SoundKey> Keys => new[] { Sneak, Walk, Run }.OfType<SoundKey>();
    }
