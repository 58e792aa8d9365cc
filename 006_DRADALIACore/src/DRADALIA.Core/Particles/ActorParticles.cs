using System.Numerics;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Particles;

/// <summary>
/// One actor's particle effects: the anchor they're pinned to, the emitters to start, and
/// the alpha the actor is drawn at, so the effects can fade with it.
/// </summary>
public sealed class ActorParticles
{
    private readonly ActorShown _anchor;
    private ParticleHead head;
    private EmittersRecord emitters;

    public ActorParticles(ParticleHead head, EmittersRecord emitters, IParticleAnchor anchor)
    {
        this.head = head;
        this.emitters = emitters;
        _anchor = new ActorShown(anchor);
        Starting = true;
    }

    public IParticleAnchor Anchor => _anchor;

    /// <summary>The alpha the anchored effects are drawn at.</summary>
    public byte Alpha
    {
        get => _anchor.Alpha;
        set => _anchor.Alpha = value;
    }

    public bool Starting { get; set; }

    public void Entered(int request)
    {
        if (!Starting) return;
        foreach (var emitter in emitters.Emitters)
        {
            if (!emitter.Flags.HasFlag(ParticleEmitterFlags.ActorRequest) || emitter.Request != request) continue;
            head.Start(emitter, _anchor);
        }
    }

    public void Stop() => head.Stop(_anchor);

    /// <summary>One actor's anchor with its alpha riding along on it.</summary>
    private sealed class ActorShown(IParticleAnchor inner) : IParticleAnchor
    {
        public bool Alive => inner.Alive;

        public byte Alpha { get; set; } = 255;

        public bool TryLocator(ParticleLocator locator, out Matrix4x4 world) => inner.TryLocator(locator, out world);
    }
}
