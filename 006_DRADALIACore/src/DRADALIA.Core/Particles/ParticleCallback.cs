/*
 * A callback given a ParticleHead, an Emitter and a Particle by ref, so it can change the particle
 * in place.
 */
namespace DRADALIA.Core.Particles;

public delegate void ParticleCallback(ParticleHead head, Emitter emitter, ref Particle particle);
