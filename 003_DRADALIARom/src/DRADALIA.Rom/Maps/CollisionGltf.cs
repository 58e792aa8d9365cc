/*
 * Turns map chunks' collision triangles into a single GLB, starting with one shared collision
 * material. Each chunk then gets a node named after its cell and collision stream, translated to
 * the chunk's grid origin when placing in the set. Chunks with triangles get an unindexed mesh in
 * which every vertex carries its triangle's surface, role, flags and target as float scalar
 * attributes. All nodes, meshless ones included, are handed to the builder in enumeration order.
 */
using System.Numerics;
using System.Text.Json.Nodes;
using DRADALIA.Rom.Graphics;

namespace DRADALIA.Rom.Maps;

/// <summary>Exports map collision as glTF, with per-triangle surface data.</summary>
public static class CollisionGltf
{
    /// <summary>
    /// Exports a set of chunks' collision as one glTF set, each chunk its own mesh
    /// (and node) positioned on its cell. The mesh colours by surface, with the triangle's
    /// role, flags, and target in <c>_SURFACE</c> / <c>_ROLE</c> / <c>_FLAGS</c> / <c>_TARGET</c>.
    /// </summary>
    public static byte[] Export(IEnumerable<(MapChunk Chunk, Borg9Map Map)> chunks, bool placeInSet = true)
    {
        var gltf = new GltfBuilder();
        int material = gltf.AddMaterial(new JsonObject
        {
            ["name"] = "collision",
            ["doubleSided"] = true,
            ["pbrMetallicRoughness"] = new JsonObject { ["metallicFactor"] = 0, ["roughnessFactor"] = 1 }
        });

        var nodes = new List<int>();
        foreach ((MapChunk chunk, Borg9Map map) in chunks)
        {
            var node = new JsonObject
            {
                ["name"] = $"{chunk.Name} borg9 {chunk.Collision}",
                ["extras"] = new JsonObject { ["chunk"] = chunk.Name, ["borg9"] = chunk.Collision }
            };
            // With placeInSet off, the origin is zero and no translation is written. Otherwise a
            // chunk at row 2, column 3 of a 100-unit set lands at (200, 0, 300).
            Vector3 origin = placeInSet ? MapSets.ChunkOrigin(chunk) : Vector3.Zero;
            if (origin != Vector3.Zero)
                node["translation"] = new JsonArray((JsonNode)origin.X, origin.Y, origin.Z);

            // A chunk without triangles still gets a node, just no mesh.
            if (map.Triangles.Count > 0)
            {
                var positions = new List<Vector3>();
                var surfaces = new List<float>();
                var roles = new List<float>();
                var flags = new List<float>();
                var targets = new List<float>();

                foreach (RomCollisionTriangle tri in map.Triangles)
                {
                    // Vertices are copied per triangle rather than indexed, so shared corners can
                    // carry each triangle's own data.
                    positions.AddRange([map.Vertices[tri.A], map.Vertices[tri.B], map.Vertices[tri.C]]);
                    // Each attribute is written once per corner, which keeps its count equal to
                    // the position count.
                    for (int i = 0; i < 3; i++)
                    {
                        surfaces.Add((byte)tri.Surface);
                        roles.Add((int)tri.Role);
                        flags.Add((int)tri.Flags);
                        // The target is the toggle id, falling back to the trigger object, then 0.
                        targets.Add(tri.ToggleId ?? tri.TriggerObject ?? 0);
                    }
                }

                node["mesh"] = gltf.AddMesh(new JsonObject
                {
                    ["name"] = $"collision {chunk.Collision}",
                    ["primitives"] = new JsonArray(new JsonObject
                    {
                        ["attributes"] = new JsonObject
                        {
                            ["POSITION"] = gltf.AddPositions(positions),
                            ["_SURFACE"] = gltf.AddScalars(surfaces),
                            ["_ROLE"] = gltf.AddScalars(roles),
                            ["_FLAGS"] = gltf.AddScalars(flags),
                            ["_TARGET"] = gltf.AddScalars(targets)
                        },
                        ["material"] = material
                    })
                });
            }

            nodes.Add(gltf.AddNode(node));
        }

        return gltf.ToGlb(nodes);
    }
}
