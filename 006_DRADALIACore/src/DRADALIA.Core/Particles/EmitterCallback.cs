/*
 * A callback that is handed a ParticleHead and an Emitter.
 */
namespace DRADALIA.Core.Particles;

public delegate void EmitterCallback(ParticleHead head, Emitter emitter);
