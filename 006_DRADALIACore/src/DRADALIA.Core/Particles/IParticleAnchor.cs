using System.Numerics;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Particles;

/// <summary>
/// What an attached emitter follows: the placed thing that owns it, its locators and
/// whether it still stands.
/// </summary>
public interface IParticleAnchor
{
    bool Alive { get; }

    /// <summary>
    /// Where on it the locator sits now, or <see langword="false"/> when its model
    /// has none by that name: the emitter has nowhere to come from that frame.
    /// </summary>
    bool TryLocator(ParticleLocator locator, out Matrix4x4 world);

    /// <summary>The alpha the anchored effects are drawn at.</summary>
    byte Alpha => 255;
}
