using System.Collections.Generic;
using System.Linq;
using Godot;
using DRADALIA.Plugins.Assets;

namespace DRADALIA.Views;

/// <summary>
/// The geometry a mirrored hierarchy showed flipped, and the material that lets it.
/// Flipping the geometry is the wrong fix: it reverses which triangles are front-facing, and back-face culling is on.
/// So each mesh is followed, and while its world basis is left-handed its materials are swapped for mirrored twins.
/// </summary>
public sealed class MirroredMeshes
{
    private readonly List<MeshInstance3D> _meshes;
    private readonly Dictionary<MeshInstance3D, Material[]> _mirrored = [];

    private MirroredMeshes(Node root) => _meshes = Nodes.FindAll<MeshInstance3D>(root);

    /// <summary>The followers of a scene whose parent carries the X flip, or none.</summary>
    public static MirroredMeshes For(Node root, SceneExtras extras) =>
        extras.Mirrored ? new(root) : null;

    /// <summary>Follows the mesh's own orientation: mirrored while its basis is left-handed.</summary>
    public void Update()
    {
        foreach (var mesh in _meshes)
        {
            // A mesh out of the tree keeps its present state until it is back.
            if (!mesh.IsInsideTree())
                continue;
            // A negative determinant means the world basis has an odd number of axis flips, so it
            // is left-handed.
            var mirrored = mesh.GlobalBasis.Determinant() < 0;
            // A mesh is in _mirrored exactly while its twins are applied, so only a change of
            // handedness does any work.
            if (mirrored == _mirrored.ContainsKey(mesh))
                continue;
            if (mirrored)
            {
                // Every slot is saved, nulls included, so the restore below puts back exactly what
                // was there; slots with no twin keep their own material.
                var saved = Enumerable.Range(0, mesh.GetSurfaceOverrideMaterialCount())
                    .Select(mesh.GetSurfaceOverrideMaterial).ToArray();
                _mirrored[mesh] = saved;
                for (var i = 0; i < saved.Length; i++)
                    if (saved[i] != null && N64Material.Mirrored(saved[i]) is { } twin)
                        mesh.SetSurfaceOverrideMaterial(i, twin);
            }
            else
            {
                var saved = _mirrored[mesh];
                for (var i = 0; i < saved.Length; i++)
                    mesh.SetSurfaceOverrideMaterial(i, saved[i]);
                _mirrored.Remove(mesh);
            }
        }
    }
}
