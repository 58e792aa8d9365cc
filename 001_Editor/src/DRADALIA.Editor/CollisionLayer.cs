using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using DRADALIA.Core.Physics;
using DRADALIA.Plugins.Assets;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Editor;

/// <summary>The stage's collision geometry, drawn on top of the scenery so its floors, walls and
/// triggers can be checked against the level they trace. Read only.</summary>
public sealed class CollisionLayer
{
    /// <summary>A distinct colour for each surface.</summary>
    private static readonly Color[] SurfaceColours = new[]
    {
        "#777777", "#b0b0b8", "#ff4d4d", "#ffffff", "#5cb85c",
        "#e8d18a", "#7a5c3a", "#ff8c1a", "#6b6b8f", "#b07a45",
        "#8f5a2e", "#9aa4ad", "#76828c", "#56606a", "#3d8bff",
    }.Select(html => Color.FromHtml(html)).ToArray();

    /// <summary>
    /// Indexed by the role's numeric value. RoleName falls back to "Role n" outside 0 to 3, so this
    /// list's order and length must stay in step with that range and with RoleColours.
    /// </summary>
    private static readonly string[] RoleNames = ["Normal", "Toggle", "Trigger", "Expansion Pak only"];

    /// <summary>A distinct colour for each role, loudest where it matters.</summary>
    private static readonly Color[] RoleColours = new[]
    {
        "#6f7480", // normal
        "#ff9f43", // toggle
        "#ff4dd2", // trigger
        "#ffe14d", // Expansion Pak
    }.Select(html => Color.FromHtml(html)).ToArray();

    /// <summary>Lit and see-through, with no depth writes, so it lends its own depth to nothing
    /// else and the scenery stays visible through it.</summary>
    private static readonly Shader Shader = new()
    {
        Code = """
            shader_type spatial;
            render_mode unshaded, cull_disabled, blend_mix, skip_vertex_transform;
            varying vec3 world_normal;
            void vertex() {
                world_normal = normalize((MODEL_MATRIX * vec4(NORMAL, 0.0)).xyz);
                // Pulled a little toward the camera, so it lies over the scenery it traces.
                VERTEX = (MODELVIEW_MATRIX * vec4(VERTEX, 1.0)).xyz * 0.998;
            }
            void fragment() {
                float light = 0.6 + 0.4 * abs(dot(world_normal, normalize(vec3(0.4, 1.0, 0.3))));
                ALBEDO = COLOR.rgb * light;
                ALPHA = 0.75;
            }
            """,
    };

    /// <summary>
    /// One material is shared by every chunk's mesh, so all chunks draw with the same shader.
    /// </summary>
    private readonly ShaderMaterial _material = new() { Shader = Shader };

    /// <summary>The nearest thing a ray struck.</summary>
    /// <param name="Point">Where the ray crossed the triangle.</param>
    /// <param name="Distance">How far along the ray, so the nearest of two layers can win.</param>
    public readonly record struct Hit(ChunkEntry Chunk, CollisionTriangle Triangle, Vector3 Point, float Distance);

    // Each chunk holds its own geometry, so changing its colour never rebuilds the others.
    private readonly Dictionary<(int Row, int Column), Chunk> _chunks = [];

    /// <summary>One chunk's geometry, kept so it can be recoloured alone.</summary>
    private sealed class Chunk(
        ChunkEntry entry,
        CollisionTriangle[] triangles,
        Vector3[] corners,
        Aabb bounds,
        MeshInstance3D? mesh)
    {
        public ChunkEntry Entry { get; } = entry;
        public CollisionTriangle[] Triangles { get; } = triangles;

        /// <summary>Three corners per triangle, in world space, in the position they were drawn.</summary>
        public Vector3[] Corners { get; } = corners;
        public Aabb Bounds { get; } = bounds;
        public MeshInstance3D? Mesh { get; } = mesh;
    }

    /// <summary>The node the triangles are drawn under, so the layer toggles as one.</summary>
    public Node3D Node { get; } = new() { Name = "Collision" };

    /// <summary>How many triangles are drawn, for the status line.</summary>
    public int Triangles => _chunks.Values.Sum(c => c.Triangles.Length);

    /// <summary>Removes every chunk's geometry.</summary>
    public void Clear()
    {
        foreach (var chunk in _chunks.Values)
        {
            chunk.Mesh?.QueueFree();
        }

        _chunks.Clear();
    }

    /// <summary>True once the chunk's collision has been loaded.</summary>
    public bool Contains(ChunkEntry chunk) => _chunks.ContainsKey((chunk.Row, chunk.Column));

    /// <summary>The chunk's own bounds, so it can be brought into view.</summary>
    public Aabb? Bounds(ChunkEntry chunk) =>
        _chunks.TryGetValue((chunk.Row, chunk.Column), out var c) && c.Triangles.Length > 0
            ? c.Bounds
            : null;

    /// <summary>Where a trigger's volume sits, in world space: the average of the corners of the
    /// triangles that belong to it.</summary>
    public Vector3? TriggerCentre(ChunkEntry entry, int target)
    {
        if (!_chunks.TryGetValue((entry.Row, entry.Column), out var chunk))
        {
            return null;
        }

        var sum = Vector3.Zero;
        var corners = 0;
        for (var t = 0; t < chunk.Triangles.Length; t++)
        {
            if (chunk.Triangles[t].Role != CollisionRole.Trigger || chunk.Triangles[t].Target != target)
            {
                continue;
            }

            // Triangle t's corners sit at 3t, 3t+1 and 3t+2. A corner shared by two trigger
            // triangles is counted once for each of them, so two triangles sum six corners and
            // divide by 6.
            sum += chunk.Corners[(3 * t)] + chunk.Corners[(3 * t) + 1] + chunk.Corners[(3 * t) + 2];
            corners += 3;
        }

        // No triangle has this target, so there is nothing to average and no division by zero.
        return corners > 0 ? sum / corners : null;
    }

    /// <summary>Draws one chunk's collision. Without <paramref name="pak"/>, the Expansion Pak only
    /// triangles are dimmed.</summary>
    public void Add(
        ChunkEntry entry, IReadOnlyList<CollisionTriangle> triangles, Vector3 origin, Colouring colouring,
        bool pak)
    {
        var corners = new Vector3[triangles.Count * 3];
        for (var t = 0; t < triangles.Count; t++)
        {
            corners[(3 * t)] = Views.Vectors.ToGodot(triangles[t].A) + origin;
            corners[(3 * t) + 1] = Views.Vectors.ToGodot(triangles[t].B) + origin;
            corners[(3 * t) + 2] = Views.Vectors.ToGodot(triangles[t].C) + origin;
        }

        // The box starts as a point at the first corner rather than at zero, so it never stretches
        // to the origin. With no triangles it is an empty box at the origin, which Bounds never
        // returns.
        var bounds = new Aabb(corners.Length > 0 ? corners[0] : origin, Vector3.Zero);
        foreach (var p in corners)
        {
            bounds = bounds.Expand(p);
        }

        // No geometry, no mesh.
        MeshInstance3D? mesh = null;
        if (corners.Length > 0)
        {
            mesh = new MeshInstance3D { Name = entry.Name, MaterialOverride = _material, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            Node.AddChild(mesh);
        }

        // Keyed by row and column. ToArray copies the triangles, so later changes to the caller's
        // list never reach the drawing.
        var chunk = _chunks[(entry.Row, entry.Column)] = new Chunk(entry, triangles.ToArray(), corners, bounds, mesh);
        Colour(chunk, colouring, pak);
    }

    /// <summary>Recolours every drawn chunk, so the legend and the colours cannot drift apart.</summary>
    public void Recolour(Colouring colouring, bool pak)
    {
        // Off hides the node and paints nothing off. Colour treats Off like Surface, so the chunks
        // are already coloured when the layer is shown again.
        Node.Visible = colouring != Colouring.Off;
        foreach (var chunk in _chunks.Values)
        {
            Colour(chunk, colouring, pak);
        }
    }

    /// <summary>The colours actually in use, with their names, in the order of their values.</summary>
    public IEnumerable<(string Name, Color Colour)> Legend(Colouring colouring)
    {
        if (colouring == Colouring.Off)
        {
            yield break;
        }

        foreach (var value in _chunks.Values.SelectMany(c => c.Triangles)
                     .Select(t => colouring == Colouring.Role ? (int)t.Role : t.Surface).Distinct().Order())
        {
            // The clamp is the same one Colour uses, so the legend shows the colour a triangle
            // really gets. Any role past 3 takes the last colour.
            yield return colouring == Colouring.Role
                ? (RoleName(value), RoleColours[Math.Clamp(value, 0, RoleColours.Length - 1)])
                : (SurfaceNames.Of(value), SurfaceColour(value));
        }
    }

    /// <summary>A role as it is named in the map file.</summary>
    public static string RoleName(int role) => role is >= 0 and < 4 ? RoleNames[role] : $"Role {role}";

    /// <summary>Which surface a ray strikes first, across every chunk, if any.</summary>
    public Hit? Cast(Vector3 from, Vector3 direction)
    {
        Hit? best = null;

        foreach (var chunk in _chunks.Values)
        {
            // Grown a little so a flat chunk, whose box has no thickness on one axis, is not
            // missed by the slab test.
            if (chunk.Triangles.Length == 0 || !Meets(chunk.Bounds.Grow(0.01f), from, direction))
            {
                continue;
            }

            for (var t = 0; t < chunk.Triangles.Length; t++)
            {
                var distance = RayTriangle(
                    from, direction, chunk.Corners[3 * t], chunk.Corners[(3 * t) + 1], chunk.Corners[(3 * t) + 2]);
                // The nearest hit across all chunks wins. On an exact tie, the first one found
                // stays.
                if (distance is { } d && (best is null || d < best.Value.Distance))
                {
                    best = new Hit(chunk.Entry, chunk.Triangles[t], from + (direction * d), d);
                }
            }
        }

        return best;
    }

    /// <summary>The colour of a surface type.</summary>
    private static Color SurfaceColour(int surface) =>
        surface is >= 0 and < 15
            ? SurfaceColours[surface]
            : Color.FromHsv((surface * 0.13f) % 1f, 0.7f, 0.85f);

    /// <summary>Paints one chunk's triangles by the colouring in use.</summary>
    private void Colour(Chunk chunk, Colouring colouring, bool pak)
    {
        if (chunk.Mesh is not { } mesh)
        {
            return;
        }

        var colours = new Color[chunk.Corners.Length];
        var normals = new Vector3[chunk.Corners.Length];
        for (var t = 0; t < chunk.Triangles.Length; t++)
        {
            var triangle = chunk.Triangles[t];
            var colour = colouring == Colouring.Role
                ? RoleColours[Math.Clamp((int)triangle.Role, 0, RoleColours.Length - 1)]
                : SurfaceColour(triangle.Surface);
            if (triangle.Role == CollisionRole.ExpansionPak && !pak)
            {
                // Keeps a fifth of the brightness, so the triangle can still be seen but reads as
                // inactive.
                colour = colour.Darkened(0.8f);
            }

            // One normal per triangle, repeated, so the lighting in the shader shades it flat.
            var cross = (chunk.Corners[(3 * t) + 1] - chunk.Corners[3 * t]).Cross(
                chunk.Corners[(3 * t) + 2] - chunk.Corners[3 * t]);
            // Winding decides which way the normal faces. The shader lights by the absolute dot
            // product, so both faces shade alike.
            var normal = cross.Normalized();
            for (var corner = 0; corner < 3; corner++)
            {
                colours[(3 * t) + corner] = colour;
                normals[(3 * t) + corner] = normal;
            }
        }

        var data = new Godot.Collections.Array();
        // The array must be as long as Mesh.ArrayType.Max, with the unused slots left empty, for
        // AddSurfaceFromArrays to accept it.
        data.Resize((int)Mesh.ArrayType.Max);
        data[(int)Mesh.ArrayType.Vertex] = chunk.Corners;
        data[(int)Mesh.ArrayType.Normal] = normals;
        data[(int)Mesh.ArrayType.Color] = colours;

        // Each recolour builds a whole new mesh and swaps it in.
        var built = new ArrayMesh();
        built.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, data);
        mesh.Mesh = built;
    }

    /// <summary>A ray against a box, by walking the three slabs.</summary>
    private static bool Meets(Aabb box, Vector3 from, Vector3 direction)
    {
        // Starting near at 0 drops any box that lies wholly behind the ray's start. Far starts
        // unbounded.
        var near = 0f;
        var far = float.MaxValue;
        for (var axis = 0; axis < 3; axis++)
        {
            var origin = from[axis];
            var step = direction[axis];
            var low = box.Position[axis];
            var high = box.End[axis];
            // The ray runs parallel to this slab, so it can only meet the box if it starts between
            // the two faces.
            if (Math.Abs(step) < 1e-12f)
            {
                if (origin < low || origin > high)
                {
                    return false;
                }

                continue;
            }

            float enter = (low - origin) / step, leave = (high - origin) / step;
            (enter, leave) = (Math.Min(enter, leave), Math.Max(enter, leave));
            near = Math.Max(near, enter);
            far = Math.Min(far, leave);
            if (near > far)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Where a ray strikes a triangle, and how far along it it is, or nothing.</summary>
    private static float? RayTriangle(Vector3 from, Vector3 direction, Vector3 a, Vector3 b, Vector3 c)
    {
        var ab = b - a;
        var ac = c - a;
        var p = direction.Cross(ac);
        var det = ab.Dot(p);
        // The ray lies parallel to the triangle's plane, so there is no single crossing.
        if (Math.Abs(det) < 1e-9f)
        {
            return null;
        }

        var inverse = 1f / det;
        var t = from - a;
        // u and v are the hit's barycentric weights. A point is inside only when both are at least
        // 0 and their sum is at most 1.
        var u = t.Dot(p) * inverse;
        if (u is < 0 or > 1)
        {
            return null;
        }

        var q = t.Cross(ab);
        var v = direction.Dot(q) * inverse;
        if (v < 0 || u + v > 1)
        {
            return null;
        }

        var distance = ac.Dot(q) * inverse;
        // Distance is in multiples of direction's length, not world units. A hit at or behind the
        // start is rejected.
        return distance > 0 ? distance : null;
    }

    /// <summary>What colours the triangles by.</summary>
    public enum Colouring { Off, Surface, Role }
}
