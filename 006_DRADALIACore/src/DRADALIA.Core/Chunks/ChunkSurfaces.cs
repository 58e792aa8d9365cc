using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using DRADALIA.Core.MapObjects;
using DRADALIA.Core.Physics;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Assets;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Chunks;

/// <summary>
/// Builds the drawn surfaces of a chunk. The triangles of each scene are converted once and
/// shared by every chunk and object that uses the scene.
/// </summary>
public sealed class ChunkSurfaces
{
    private readonly PluginSet _plugins;
    /// <summary>
    /// Converted arrays are shared by every caller and must not be modified; placed copies are made
    /// with 'with'.
    /// </summary>
    private readonly ConcurrentDictionary<RecordId, DrawnTriangle[]> _scenes = new();

    public ChunkSurfaces(PluginSet plugins) => _plugins = plugins;

    /// <summary>
    /// The surfaces of a chunk: its own scenes, then each active object of its map by its current
    /// look, placed in the map.
    /// </summary>
    public IEnumerable<DrawnTriangle> For(ChunkEntry chunk, LoadedMap map)
    {
        // The sequence is lazy: activity and looks are read when it is enumerated, not when For is
        // called. Absent scene ids are skipped.
        foreach (var id in new[] { chunk.Scene, chunk.AltScene }.OfType<RecordId>())
            foreach (var t in Scene(id)) yield return t;
        foreach (var obj in map.Record.Objects.OfType<SceneObject>())
        {
            // Objects with no models, or with zero LODs, draw nothing.
            if (!map.IsActive(obj.Index) || Math.Min(obj.Lods, obj.Models.Count) == 0) continue;
            int look = (int)map.Look(obj.Index);
            // A look beyond the model list falls back to the first model.
            var id = (look < obj.Models.Count ? obj.Models[look] : obj.Models[0]).Model;
            if (id.Type == "actor")
            {
                var actor = _plugins.TryGet<ActorRecord>(id);
                // An actor that cannot be found draws nothing for this object.
                if (actor == null) continue;
                id = actor.Scene;
            }
            // System.Numerics multiplies row vectors, so this scales, then rotates, then
            // translates into map space.
            var transform = Matrix4x4.CreateScale(obj.Scale)
                          * Matrix4x4.CreateFromQuaternion(obj.Orientation())
                          * Matrix4x4.CreateTranslation(obj.Position);
            foreach (var t in Scene(id))
                yield return t with { A = Vector3.Transform(t.A, transform),
                                      B = Vector3.Transform(t.B, transform),
                                      C = Vector3.Transform(t.C, transform) };
        }
    }

    /// <summary>Blended or scrolling triangles are marked as absorbing.</summary>
    public static bool Absorbs(SceneTriangle t) => t.Blend != SurfaceBlend.Opaque || t.Scrolls;

    /// <summary>
    /// Converts every scene the surfaces of <paramref name="chunk"/> may use: its own scenes and
    /// every model of every object of its map, whatever look the object shows. A model naming an
    /// actor stands for the actor's scene.
    /// </summary>
    public void Warm(ChunkEntry chunk)
    {
        // Warms every model regardless of the current look, so a later change of look finds its
        // scene converted.
        foreach (var id in new[] { chunk.Scene, chunk.AltScene }.OfType<RecordId>()) Scene(id);
        var record = _plugins.TryGet<MapRecord>(chunk.Map);
        if (record == null) return;
        foreach (var obj in record.Objects.OfType<SceneObject>())
            foreach (var model in obj.Models.Select(m => m.Model))
            {
                if (model.Type != "actor") { Scene(model); continue; }
                var actor = _plugins.TryGet<ActorRecord>(model);
                if (actor != null) Scene(actor.Scene);
            }
    }

    private DrawnTriangle[] Scene(RecordId id) => _scenes.GetOrAdd(id,
        a => SceneMesh.For(_plugins, a)
            .Select(t => new DrawnTriangle(t.A, t.B, t.C, Absorbs(t))).ToArray());
}
