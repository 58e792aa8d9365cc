using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Borg;
using DRADALIA.Rom.Engine;
using DRADALIA.Rom.Graphics;
using System.Collections.Concurrent;
using System.Numerics;

namespace DRADALIA.Rom.Import;

// scene & texture & image — Models, materials, maps, and images
internal static class GraphicsImporter
{
    internal const int ExplosionSlot = 2;

    // The explosion record, naming the texture held in its particle slot when there is one.
    internal static ExplosionRecord Explosion(IReadOnlyList<int?> textures)
    {
        // Null when the slot list is too short to reach the explosion slot or that slot holds no
        // texture.
        RecordId? texture = ExplosionSlot < textures.Count && textures[ExplosionSlot] is int index
            ? RecordId.Hex("texture", index) : null;
        return new(RecordId.Decimal("explosion", 0), texture);
    }

    private const int AlaronActor = 9721;
    private const int AlaronHead = 9642;

    /// <summary>A scene's particle emitter as a record.</summary>
    internal static ParticleEmitter Emitter(Borg5ParticleEmitter e, IReadOnlyList<int?> textures) => new(
        new((int)e.Locator.Index, (int)e.Locator.Scene),
        new((int)e.Target.Index, (int)e.Target.Scene),
        e.Flags.HasFlag(ParticleEmitterFlags.ActorRequest) ? (int)e.Request : null,
        e.Flags, (int)e.Lifetime, (int)e.ParticleLifetime, (int)e.Delay, (int)e.Interval,
        (int)e.Burst,
        e.Texture >= 0 && e.Texture < textures.Count && textures[e.Texture] is int t
            ? RecordId.Hex("texture", t) : null,
        (int)e.Texture, e.EmitterSpeed, e.Position, e.SpawnJitter, e.TargetPosition, e.TargetJitter,
        e.VelocityJitter,
        new(e.Acceleration.X, e.Acceleration.Y, e.Acceleration.Z), e.Acceleration.W,
        new(e.AccelerationChange.X, e.AccelerationChange.Y, e.AccelerationChange.Z), e.AccelerationChange.W,
        new(e.Acceleration2.X, e.Acceleration2.Y, e.Acceleration2.Z), e.Acceleration2.W,
        new(e.Acceleration2Change.X, e.Acceleration2Change.Y, e.Acceleration2Change.Z), e.Acceleration2Change.W,
        e.Direction, e.Speed, e.MinScale, e.MaxScale, e.EndScale,
        Rgba(e.MinColor), Rgba(e.MaxColor), Rgba(e.FadeColor), e.Unknown40);

    /// <summary>
    /// Scales 0..1 channels to bytes with round-half-to-even, so 0.5 gives 127.5, which rounds to
    /// 128.
    /// </summary>
    internal static Rgba Rgba(Vector4 c) => new(
        (byte)MathF.Round(c.X * 255), (byte)MathF.Round(c.Y * 255),
        (byte)MathF.Round(c.Z * 255), (byte)MathF.Round(c.W * 255));

    internal static Vector3 Rgb(Vector4 v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// Writes the actor records, every scene with its particle emitters, the explosion record,
    /// and the decoded textures and HUD images.
    /// </summary>
    public static void Import(ImportContext ctx)
    {
        var archive = ctx.Archive;

        // actor — The engine's autonomous objects and their specification's lifecycle
        ctx.Report("Actors");
        // The code's own list of actors constructed with musculoskeletal animation
        var alwaysAnimated = ActorTables.ReadAlwaysAnimated(ctx.Rom).ToHashSet();
        var actorRecords = new List<ActorRecord>();
        // Sorted so that actors.json lists actors in the same order on every run.
        foreach (var i in archive.Listings.Where(l => l.Type == BorgType.Actor).Select(l => l.Index).Order())
        {
            var actor = Borg7Actor.Parse(archive.Read(i));
            // Every actor needs at least one state, since the actor's scene is taken from the
            // first state's animation.
            var animation = Borg6Animation.Parse(archive.Read(actor.States[0].Animation));
            actorRecords.Add(new(
                RecordId.Hex("actor", i), RecordId.Hex("scene", animation.Scene),
                actor.RootTransform, actor.InitialState,
                [.. actor.States.Select(s => new ActorState(
                    RecordId.Hex("animation", s.Animation),
                    [.. s.Branches.Select(b => new ActorBranch(
                        (int)b.Request, (int)b.Chance, b.Interrupts, b.State))]))],
                i == AlaronActor
                    ? new(RecordId.Hex("scene", AlaronHead), 3) : null, // Appearance overlays
                alwaysAnimated.Contains(i)));
        }
        // The set removes duplicates first, so this fails only when some listed index has no actor
        // record, not when an index is repeated.
        if (alwaysAnimated.Count(i => actorRecords.Any(a => a.Id == RecordId.Hex("actor", i))) != alwaysAnimated.Count)
            throw new InvalidDataException($"The code's always-animated list names an actor that isn't a Borg7 in the archive.");
        ctx.WriteRecords("actors.json", actorRecords);

        // animation & scene & texture & image — Models, materials, maps, and images
        ctx.Report("Scenes");

        // Every animation, grouped by the scene it moves
        var animations = archive.Listings.Where(l => l.Type == BorgType.Animation)
            .Select(l => (l.Index, Animation: Borg6Animation.Parse(archive.Read(l.Index))))
            .ToLookup(a => a.Animation.Scene);
        var scenes = archive.Listings.Where(l => l.Type == BorgType.Scene).Select(l => l.Index).ToList();
        // The scenes a map chunk lists in its header, main and alternate
        var chunkScenes = ctx.Chunks.SelectMany(c => new[] { c.Scene, c.AltScene }).ToHashSet();
        // The seam welds of the map chunk scenes, worked out once over all chunks
        var chunkWelds = ctx.Options.WeldSeams
            ? SeamWelds.ForChunks(ctx.Chunks, archive.Read,
                s => animations[s].Any())
            : new Dictionary<int, Dictionary<DrawVertex, Vector3>>();
        var done = 0;
        var particleTextures = ctx.ParticleSlots;
        var emitters = new ConcurrentBag<EmittersRecord>();
        // Scenes are exported in parallel, so the shared counter and emitter bag must be
        // thread-safe, and emitter order is not fixed.
        Parallel.ForEach(scenes, index =>
        {
            var scene = Borg5Scene.Parse(archive.Read(index));
            // A map chunk scene takes the welds worked out across the chunks; any other scene
            // is welded on its own
            var welds = !ctx.Options.WeldSeams ? null
                : chunkScenes.Contains(index) ? chunkWelds.GetValueOrDefault(index)
                : SeamWelds.ForScene(index, scene, archive.Read);
            ctx.WriteAsset(RecordId.Hex("scene", index), "glb",
                SceneGltf.Export(scene, archive.Read, index, [.. animations[index]], welds));
            // Scenes without emitters get no emitters record at all.
            if (scene.ParticleEmitters.Count > 0)
                emitters.Add(new(RecordId.Hex("emitters", index),
                    [.. scene.ParticleEmitters.Select(e => Emitter(e, particleTextures))]));
            // Progress is reported every 200 scenes; the increment's return value is used so that
            // each count is seen by only one thread.
            if (Interlocked.Increment(ref done) % 200 == 0) ctx.Report($"Scenes {done}/{scenes.Count}");
        });
        // An ordinal sort by key restores a stable file order after the unordered parallel
        // collection.
        ctx.WriteRecords("emitters.json", emitters.OrderBy(e => e.Id.Key, StringComparer.Ordinal).ToList());
        // The explosion record, with its texture taken from the particle slots
        ctx.WriteRecords("explosion.json", new[] { Explosion(particleTextures) });

        // texture — Decoded textures
        ctx.Report("Textures");
        var textures = archive.Listings.Where(l => l.Type == BorgType.Texture).Select(l => l.Index).ToList();
        Parallel.ForEach(textures, index =>
            ctx.WriteAsset(RecordId.Hex("texture", index), "png",
                Png.Encode(Borg1Texture.Parse(archive.Read(index)).Decode(0))));

        // image — HUD art
        ctx.Report("Images");
        var images = archive.Listings.Where(l => l.Type == BorgType.UiImage).Select(l => l.Index).ToList();
        Parallel.ForEach(images, index =>
            ctx.WriteAsset(RecordId.Hex("image", index), "png",
                Png.Encode(Borg8Image.Parse(archive.Read(index)).Decode())));
    }
}
