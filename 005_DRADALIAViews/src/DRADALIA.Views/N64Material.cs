using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Godot;

namespace DRADALIA.Views
{
    /// <summary>
    /// Materials that draw imported glTF scenes the way the RDP did: the texel times the primitive colour
    /// times the shade, in on-screen values, with the scene's fog, tint and lights taken from global and
    /// per-instance shader parameters.
    /// </summary>
    public static class N64Material
    {
        /// <summary>
        /// These names must match the uniforms in the shader code CompileShader writes. Renaming
        /// only one side leaves the parameter with no effect.
        /// </summary>
        public const string TintParameter = "n64_tint";

        public const string FogColorParameter = "n64_fog_color";

        public const string FogParameter = "n64_fog";

        public const string RadialParameter = "n64_radial";

        public const string CellsParameter = "n64_cells";

        public const string CellsDrawnParameter = "n64_cells_drawn";

        public const string ChunkCellParameter = "chunk_cell";

        public const string ObjectTintParameter = "object_tint";

        public const string SceneTintParameter = "scene_tint";

        public const string BodyAmbientInstanceParameter = "body_ambient";

        public const string UnfoggedParameter = "unfogged";

        public const string LightingParameter = "lighting";

        public const string EyeParameter = "eye";

        public const string SunDirectionParameter = "n64_sun_direction";

        public const string SunColorParameter = "n64_sun_color";

        public const string BodyAmbientParameter = "n64_body_ambient";

        public const string ScrollParameter = "scroll";

        /// <summary>
        /// The key of the modder's meta a material's extras may carry, kept on the built material as meta.
        /// </summary>
        public const string Borg1Meta = "borg1";

        /// <summary>
        /// Whether meshes that aren't unlit take the RSP's per-vertex light calculation instead of the
        /// engine's lighting. Off.
        /// </summary>
        public static bool RspLighting { get; set; }

        /// <summary>
        /// Whether shaders that fog by themselves write their on-screen values straight out rather than
        /// converting them to linear. Off.
        /// </summary>
        public static bool OnScreenFramebuffer { get; set; }

        /// <summary>
        /// This makes DeclareGlobals idempotent. SetSky, SetSkyLight and Apply all call it before
        /// touching a global.
        /// </summary>
        private static bool _declared;

        /// <summary>
        /// The directional lights a mesh takes besides the sun, each a colour and a direction toward it.
        /// </summary>
        public const int MaxLights = 4;

        /// <summary>
        /// A pseudo-texgen (G_TEXTURE_GEN): the texture is looked up by the way the normal faces, seen from
        /// the scene's eye, in [0, 1] per axis.
        /// </summary>
        private const string TexGen = """

            	// G_TEXTURE_GEN: the texture is looked up by the way the normal faces, seen from the scene's eye.
            	vec3 world_normal = normalize((MODEL_MATRIX * vec4(NORMAL, 0.0)).xyz);
            	vec3 look = normalize(eye - MODEL_MATRIX[3].xyz);
            	vec3 look_right = normalize(cross(vec3(0.0, 1.0, 0.0), look));
            	vec3 look_up = cross(look, look_right);
            	UV = (1.0 + vec2(dot(world_normal, look_right), dot(world_normal, look_up))) * 0.5;
            """;

        /// <summary>
        /// These are the glTF sampler codes, taken from OpenGL. Any wrap code other than the two
        /// below reads as repeat.
        /// </summary>
        private const int Nearest = 9728;

        private const int ClampToEdge = 33071;

        private const int MirroredRepeat = 33648;

        /// <summary>
        /// The order of these values is the shader's wrap encoding: 0 repeat, 1 clamp, 2 mirror.
        /// Reordering them changes what every shader reads.
        /// </summary>
        private enum Wrap { Repeat, Clamp, Mirror }

        /// <summary>
        /// The bit of a material's borg2Flags extra that marks it environment-mapped.
        /// </summary>
        private const uint EnvironmentMapFlag = 0x1;

        /// <summary>
        /// The compiled shaders, by their options.
        /// </summary>
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();

        /// <summary>
        /// The tables are weak on the material, so an entry goes when its material does. Only
        /// masked materials get a faded shader.
        /// </summary>
        private static readonly ConditionalWeakTable<Material, Shader> FadedShaders = new ConditionalWeakTable<Material, Shader>();

        /// <summary>
        /// There is one faded copy per material, made on first request and then reused, so
        /// SetScroll can find it again.
        /// </summary>
        private static readonly ConditionalWeakTable<Material, ShaderMaterial> FadedCopies = new ConditionalWeakTable<Material, ShaderMaterial>();

        /// <summary>
        /// A one-sided material's shader that culls the front faces instead of the back, for a mirrored mesh.
        /// </summary>
        private static readonly ConditionalWeakTable<Material, Shader> MirroredShaders = new ConditionalWeakTable<Material, Shader>();

        /// <summary>
        /// This is the mirrored counterpart of FadedCopies: one copy per material, made lazily and
        /// reused.
        /// </summary>
        private static readonly ConditionalWeakTable<Material, ShaderMaterial> MirroredCopies = new ConditionalWeakTable<Material, ShaderMaterial>();

        /// <summary>
        /// Entry i names the shader's light{i}_color. They are built once so per-instance writes
        /// don't convert strings each time.
        /// </summary>
        private static readonly StringName[] LightColor = Enumerable.Range(0, MaxLights).Select(i => new StringName($"light{i}_color")).ToArray();

        private static readonly StringName[] LightDirection = Enumerable.Range(0, MaxLights).Select(i => new StringName($"light{i}_direction")).ToArray();

        /// <summary>
        /// These defaults hold until SetSky runs. They are a white tint, a black sun, no radial cut
        /// and no cell culling.
        /// </summary>
        public static void DeclareGlobals()
        {
            if (_declared) return;
            _declared = true;
            RenderingServer.GlobalShaderParameterAdd(TintParameter, RenderingServer.GlobalShaderParameterType.Vec3, new Vector3(1f, 1f, 1f));
            RenderingServer.GlobalShaderParameterAdd(FogColorParameter, RenderingServer.GlobalShaderParameterType.Vec3, new Vector3(1f, 1f, 1f));
            // This is start, end, near, far. Far is 0, which is not greater than near, so the
            // shader's fog is 0 until real planes are set.
            RenderingServer.GlobalShaderParameterAdd(FogParameter, RenderingServer.GlobalShaderParameterType.Vec4, new Vector4(0f, 1000f, 0f, 0f));
            RenderingServer.GlobalShaderParameterAdd(RadialParameter, RenderingServer.GlobalShaderParameterType.Float, 0f);
            // The fields are row, column, reach and cell size. A reach of 0 turns the per-cell
            // discard off.
            RenderingServer.GlobalShaderParameterAdd(CellsParameter, RenderingServer.GlobalShaderParameterType.Vec4, new Vector4(0f, 0f, 0f, 100f));
            RenderingServer.GlobalShaderParameterAdd(CellsDrawnParameter, RenderingServer.GlobalShaderParameterType.Int, 0);
            RenderingServer.GlobalShaderParameterAdd(SunDirectionParameter, RenderingServer.GlobalShaderParameterType.Vec3, new Vector3(0f, 1f, 0f));
            RenderingServer.GlobalShaderParameterAdd(SunColorParameter, RenderingServer.GlobalShaderParameterType.Vec3, new Vector3(0f, 0f, 0f));
            RenderingServer.GlobalShaderParameterAdd(BodyAmbientParameter, RenderingServer.GlobalShaderParameterType.Vec3, new Vector3(1f, 1f, 1f));
        }

        /// <summary>
        /// Puts a time of day's colours in force on every material: the tint the combiners multiply the
        /// textures by and the fog they fade to, as on-screen values, with the fog's start on the 0–1000
        /// scale and the <paramref name="near"/> and <paramref name="far"/> planes. <paramref name="radial"/>
        /// is the distance from the eye past which nothing is drawn, and the fog goes by that distance; 0 for none.
        /// Then its light, as <see cref="SetSkyLight"/>.
        /// </summary>
        public static void SetSky(DRADALIA.Core.Sky.SkyDirector sky, float near, float far, float radial = 0f)
        {
            // Until the sky has been applied, nothing is written, so the defaults or the previous
            // time of day stay in force.
            if (!sky.Applied) return;
            DeclareGlobals();
            RenderingServer.GlobalShaderParameterSet(TintParameter, Vectors.ToGodot(sky.Colors.Tint));
            RenderingServer.GlobalShaderParameterSet(FogColorParameter, Vectors.ToGodot(sky.Colors.Fog));
            // The fog's end is fixed at 1000 on the 0–1000 scale. Only its start comes from the
            // sky.
            RenderingServer.GlobalShaderParameterSet(FogParameter,
                new Vector4(sky.SceneryFogStart, 1000f, near, far));
            RenderingServer.GlobalShaderParameterSet(RadialParameter, radial);
            SetSkyLight(sky);
        }

        /// <summary>
        /// Puts a time of day's light in force on bodies and actors, without its tint or fog: their ambient
        /// and the sun's colour and direction.
        /// </summary>
        public static void SetSkyLight(DRADALIA.Core.Sky.SkyDirector sky)
        {
            if (!sky.Applied) return;
            DeclareGlobals();
            RenderingServer.GlobalShaderParameterSet(BodyAmbientParameter, Vectors.ToGodot(sky.BodyAmbient));
            RenderingServer.GlobalShaderParameterSet(SunColorParameter, Vectors.ToGodot(sky.SunColor));
            RenderingServer.GlobalShaderParameterSet(SunDirectionParameter, Vectors.ToGodot(sky.SunDirection));
        }

        public static void Apply(JsonElement root, GltfState state, Node scene)
        {
            DeclareGlobals();
            // A file with no materials keeps the importer's own.
            if (!root.TryGetProperty("materials", out var materials)) return;
            Godot.Collections.Array<Texture2D> images = state.GetImages();
            Dictionary<int, Texture2D> textures = new Dictionary<int, Texture2D>();
            // An image without mipmaps aliases when it's minified; a mipmapped copy holds the chain its
            // filter picks between. Each image is converted once.
            Texture2D Cached(int image) => textures.TryGetValue(image, out Texture2D cached) ? cached : textures[image] = Mipmapped(images[image]);
            Godot.Collections.Array<Material> godot = state.GetMaterials();
            // Each of the importer's materials, with the one built from its entry in the file.
            Dictionary<Material, Material> replacement = new Dictionary<Material, Material>();
            // File material i is paired with importer material i, so this relies on both lists
            // having the same order. A null slot is skipped, but the index still advances to keep
            // later entries paired.
            int index = 0;
            foreach (JsonElement material in materials.EnumerateArray())
            {
                if (index < godot.Count && godot[index] != null)
                    replacement[godot[index]] = Create(root, material, Cached);
                index++;
            }
            // The tree is walked iteratively, so a deep scene can't overflow the call stack.
            Stack<Node> deepen = new Stack<Node>(new[] { scene });
            while (deepen.Count > 0)
            {
                Node node = deepen.Pop();
                foreach (Node child in node.GetChildren()) deepen.Push(child);
                if (node is MeshInstance3D instance && instance.Mesh != null)
                    for (int surface = 0; surface < instance.Mesh.GetSurfaceCount(); surface++)
                    {
                        // A surface is replaced only if its active material is one the importer
                        // made. Any other material is left as it is.
                        Material active = instance.GetActiveMaterial(surface);
                        if (active != null && replacement.TryGetValue(active, out Material line))
                            instance.SetSurfaceOverrideMaterial(surface, line);
                    }
            }
        }

        private static Texture2D Mipmapped(Texture2D texture)
        {
            Image image = texture.GetImage();
            // A texture whose image can't be read, or that already has mipmaps, is returned
            // unchanged.
            if (image != null && !image.HasMipmaps())
            {
                image.GenerateMipmaps();
                texture = ImageTexture.CreateFromImage(image);
            }
            return texture;
        }

        /// <summary>
        /// A material's copy with its blended alpha, for fading a masked mesh out; null when
        /// <paramref name="material"/> has none.
        /// </summary>
        public static ShaderMaterial Faded(Material material) =>
            FadedShaders.TryGetValue(material, out Shader shader)
                ? FadedCopies.GetValue(material, m =>
                {
                    // Duplicate carries the parameters over, including the current scroll. Only
                    // the shader is swapped.
                    ShaderMaterial copy = (ShaderMaterial)m.Duplicate();
                    copy.Shader = shader;
                    return copy;
                })
                : null;

        /// <summary>
        /// A one-sided material's copy that culls the front faces instead of the back, for a mirrored mesh;
        /// null when <paramref name="material"/> has none, as a two-sided one.
        /// </summary>
        public static ShaderMaterial Mirrored(Material material) =>
            MirroredShaders.TryGetValue(material, out Shader shader)
                ? MirroredCopies.GetValue(material, m =>
                {
                    // As with the faded copy, the parameters come across and only the shader is
                    // swapped.
                    ShaderMaterial copy = (ShaderMaterial)m.Duplicate();
                    copy.Shader = shader;
                    return copy;
                })
                : null;

        /// <summary>
        /// Slides the texture across its mesh: <paramref name="scroll"/> is how far, as a share of its width,
        /// the image has moved toward +S; the wrap is the shader's business.
        /// </summary>
        public static void SetScroll(ShaderMaterial material, float scroll)
        {
            // Copies that don't exist yet need no update. When made, they duplicate the material
            // and so pick up this scroll.
            material.SetShaderParameter(ScrollParameter, scroll);
            // A material's copies carry the same slide: the faded one, and the mirrored one.
            if (FadedCopies.TryGetValue(material, out ShaderMaterial faded)) faded.SetShaderParameter(ScrollParameter, scroll);
            if (MirroredCopies.TryGetValue(material, out ShaderMaterial mirrored)) mirrored.SetShaderParameter(ScrollParameter, scroll);
        }

        /// <summary>
        /// A material's own copy, its parameters and its faded and mirrored shaders alike, so writes to it
        /// reach only it and not the meshes that share the material.
        /// </summary>
        public static ShaderMaterial Copy(ShaderMaterial material)
        {
            // The shader tables are copied, but the cached copies are not. The new material builds
            // its own faded and mirrored copies, so writes to it stay its own.
            ShaderMaterial copy = (ShaderMaterial)material.Duplicate();
            if (FadedShaders.TryGetValue(material, out Shader shader)) FadedShaders.Add(copy, shader);
            if (MirroredShaders.TryGetValue(material, out Shader mirror)) MirroredShaders.Add(copy, mirror);
            return copy;
        }

        /// <summary>
        /// Which lighting the meshes under <paramref name="root"/> take, per instance, so a body and a chunk
        /// sharing a mesh don't share a shade.
        /// </summary>
        public static void SetLighting(Node root, global::DRADALIA.Views.N64Material.Lighting lighting)
        {
            // These are written as instance parameters, not material parameters, so meshes sharing
            // a material can differ.
            SetOnMeshes(root, LightingParameter, (int)lighting);
        }

        /// <summary>
        /// The eye the environment-mapped meshes under <paramref name="root"/> look from.
        /// </summary>
        public static void SetEye(Node root, Vector3 eye)
        {
            SetOnMeshes(root, EyeParameter, eye);
        }

        /// <summary>
        /// A scene's own lights: its ambient and a pair of directional lights.
        /// </summary>
        public static void SetOwnLights(Node root, Color ambient, (Color Colour, Vector3 Toward) first, (Color Colour, Vector3 Toward) second)
        {
            SetOwnLights(root, ambient, new[] { first, second });
        }

        /// <summary>
        /// A scene's own lights: its ambient and up to <see cref="MaxLights"/> directional lights, each a
        /// colour and the direction toward it; the rest are off.
        /// </summary>
        public static void SetOwnLights(Node root, Color ambient,
            System.Collections.Generic.IReadOnlyList<(Color Colour, Vector3 Toward)> lights)
        {
            // The literal must match the shader's own_ambient uniform.
            SetOnMeshes(root, "own_ambient", new Vector3(ambient.R, ambient.G, ambient.B));
            for (int index = 0; index < MaxLights; index++)
            {
                (Color colour, Vector3 direction) = index < lights.Count ? lights[index] : (Colors.Black, Vector3.Up);
                SetOnMeshes(root, LightColor[index], new Vector3(colour.R, colour.G, colour.B));
                SetOnMeshes(root, LightDirection[index], direction.Normalized());
            }
        }

        /// <summary>
        /// A mesh group's own lights (a body's or actor's), per instance: the first <see cref="MaxLights"/>,
        /// in order; the rest are off.
        /// </summary>
        public static void SetLights(IEnumerable<GeometryInstance3D> meshes, IReadOnlyList<DRADALIA.Core.Lights.DirectionalLight> lights)
        {
            foreach (GeometryInstance3D mesh in meshes)
                for (int index = 0; index < MaxLights; index++)
                {
                    // An unused slot is zero colour, so its term in the lit shade is 0.
                    Vector3 colour = index < lights.Count ? Vectors.ToGodot(lights[index].Colour) : Vector3.Zero;
                    Vector3 direction = index < lights.Count ? Vectors.ToGodot(lights[index].Toward) : Vector3.Up;
                    mesh.SetInstanceShaderParameter(LightColor[index], colour);
                    mesh.SetInstanceShaderParameter(LightDirection[index], direction);
                }
        }

        /// <summary>
        /// An object's own tint, on screen, which its meshes average with the sky's.
        /// </summary>
        public static void SetObjectTint(Node root, Color onScreen)
        {
            // Alpha 1 marks the tint as set, because the shader checks object_tint.a > 0. A sky of
            // 1 and an object tint of 0.5 give (1 + 0.5) / 2 = 0.75.
            SetOnMeshes(root, ObjectTintParameter, new Vector4(onScreen.R, onScreen.G, onScreen.B, 1f));
        }

        /// <summary>
        /// A scene's own tint, on screen, replacing the sky's and a lit draw's white.
        /// </summary>
        public static void SetSceneTint(Node root, Color onScreen)
        {
            // Alpha 1 marks it as set. The shader then takes it ahead of the sky's tint and the
            // object's.
            SetOnMeshes(root, SceneTintParameter, new Vector4(onScreen.R, onScreen.G, onScreen.B, 1f));
        }

        /// <summary>
        /// A body's own ambient, on screen, in place of the sky's, or null for none.
        /// </summary>
        public static void SetBodyAmbient(IEnumerable<GeometryInstance3D> meshes, Vector3? onScreen)
        {
            // Null writes alpha 0, so the shader falls back to the sky's n64_body_ambient.
            Vector4 ambient = onScreen is { } value ? new Vector4(value.X, value.Y, value.Z, 1f) : Vector4.Zero;
            foreach (GeometryInstance3D mesh in meshes)
                mesh.SetInstanceShaderParameter(BodyAmbientInstanceParameter, ambient);
        }

        /// <summary>
        /// Whether a mesh group keeps its colour past the scene's fog.
        /// </summary>
        public static void SetUnfogged(IEnumerable<GeometryInstance3D> meshes, bool unfogged)
        {
            foreach (GeometryInstance3D mesh in meshes)
                mesh.SetInstanceShaderParameter(UnfoggedParameter, unfogged ? 1f : 0f);
        }

        /// <summary>
        /// The drawn chunks' square: its centre's row and column, its reach (0 for none), the cells' size,
        /// and which of its cells have scenery, a bit each, row by row from the corner.
        /// </summary>
        public static void SetCells(int row, int column, int reach, float cellSize, int drawn)
        {
            // Cell (r, c) of the square is bit r * (2 * reach + 1) + c. With a reach of 1 the side
            // is 3, so cell (2, 1) is bit 7. An int holds 32 bits, so every cell has a bit only up
            // to a reach of 2 (25 cells).
            RenderingServer.GlobalShaderParameterSet(CellsParameter, new Vector4(row, column, reach, cellSize));
            RenderingServer.GlobalShaderParameterSet(CellsDrawnParameter, drawn);
        }

        /// <summary>
        /// A chunk's own row and column, on its scene's meshes, so they aren't drawn over the scenery of a
        /// cell two or more from it.
        /// </summary>
        public static void SetChunkCell(Node scene, int row, int column)
        {
            // The shader takes the world x cell as the row and the z cell as the column, and sets
            // -1000 for anything that isn't a chunk.
            SetOnMeshes(scene, ChunkCellParameter, new Vector2(row, column));
        }

        private static void SetOnMeshes(Node root, StringName parameter, Variant value)
        {
            Stack<Node> walk = new Stack<Node>(new[] { root });
            while (walk.Count > 0)
            {
                Node node = walk.Pop();
                foreach (Node child in node.GetChildren()) walk.Push(child);
                // Any GeometryInstance3D takes the parameter, not only mesh instances.
                if (node is GeometryInstance3D mesh) mesh.SetInstanceShaderParameter(parameter, value);
            }
        }

        private static ShaderMaterial Create(JsonElement root, JsonElement m, Func<int, Texture2D> texture)
        {
            bool unlit = m.TryGetProperty("extensions", out JsonElement extensions)
                && extensions.TryGetProperty("KHR_materials_unlit", out _);
            // glTF's doubleSided defaults to false, so a material that doesn't mention it is
            // culled.
            bool cull = !m.TryGetProperty("doubleSided", out JsonElement sided) || !sided.GetBoolean();
            // Without an alphaMode, or with an unknown one, the material is opaque, as glTF's
            // default is.
            Blend blend = m.TryGetProperty("alphaMode", out JsonElement mode) ? mode.GetString() switch
            {
                "MASK" => Blend.Mask,
                "BLEND" => Blend.Blend,
                _ => Blend.Opaque,
            } : Blend.Opaque;
            Color baseColour = new Color(1f, 1f, 1f, 1f);
            Texture2D albedo = null;
            (Wrap s, Wrap t) wrap = (Wrap.Repeat, Wrap.Repeat);
            bool nearest = false;
            if (m.TryGetProperty("pbrMetallicRoughness", out JsonElement pbr))
            {
                if (pbr.TryGetProperty("baseColorFactor", out JsonElement factor))
                    baseColour = new Color(factor[0].GetSingle(), factor[1].GetSingle(),
                        factor[2].GetSingle(), factor[3].GetSingle());
                if (pbr.TryGetProperty("baseColorTexture", out JsonElement correspondence))
                {
                    // The texture entry's "source" is the image index. The cache is keyed by that
                    // index.
                    JsonElement source = root.GetProperty("textures")[correspondence.GetProperty("index").GetInt32()];
                    albedo = texture(source.GetProperty("source").GetInt32());
                    if (source.TryGetProperty("sampler", out JsonElement reference))
                    {
                        // With no sampler, the wraps stay repeat and the filter linear, which are
                        // glTF's defaults.
                        JsonElement sampler = root.GetProperty("samplers")[reference.GetInt32()];
                        wrap = (ToWrap(sampler, "wrapS"), ToWrap(sampler, "wrapT"));
                        // Only magFilter decides the filtering; minFilter is never read.
                        nearest = sampler.TryGetProperty("magFilter", out JsonElement filter) && filter.GetInt32() == Nearest;
                    }
                }
            }
            // An environment-mapped material, a textured one that isn't unlit, looks its texture up by its
            // normals.
            bool texgen = albedo != null && !unlit
                && m.TryGetProperty("extras", out JsonElement extras)
                && extras.TryGetProperty("borg2Flags", out JsonElement flags)
                && (flags.GetUInt32() & EnvironmentMapFlag) != 0;
            ShaderMaterial material = new ShaderMaterial
            {
                Shader = ShaderFor(unlit, cull, nearest, blend, albedo != null, texgen, false),
            };
            // The file's factor is linear; prim is its on-screen value, with the alpha taken through a byte.
            Color prim = baseColour.LinearToSrgb();
            // Only the alpha goes through ColorBytes. The colour channels are converted as floats.
            float primAlpha = DRADALIA.Core.ColorBytes.Single(baseColour.A * 255f) / 255f;
            material.SetShaderParameter("prim", new Vector4(prim.R, prim.G, prim.B, primAlpha));
            if (albedo != null)
            {
                material.SetShaderParameter("albedo_texture", albedo);
                // The ints are the Wrap values, which the shader reads as 0 repeat, 1 clamp, 2
                // mirror.
                material.SetShaderParameter("wrap", new Vector2I((int)wrap.s, (int)wrap.t));
            }
            // Without a cutoff, the shader's default of 0.5 applies, which is also glTF's default.
            if (m.TryGetProperty("alphaCutoff", out JsonElement cutoff))
                material.SetShaderParameter("alpha_scissor", cutoff.GetSingle());
            // The material's own modder's meta, carried the way the file carries it.
            if (m.TryGetProperty("extras", out JsonElement ownExtras)
                && ownExtras.TryGetProperty(Borg1Meta, out JsonElement borg))
            {
                ((GodotObject)material).SetMeta(Borg1Meta, borg.GetInt32());
            }
            // A masked material's blended shader, kept beside it for fading it out.
            if (blend == Blend.Mask)
                FadedShaders.Add(material, ShaderFor(unlit, cull, nearest, Blend.Blend, albedo != null, texgen, false));
            // A one-sided material's shader that culls the front faces instead, for a mirrored mesh.
            if (cull) MirroredShaders.Add(material, ShaderFor(unlit, cull, nearest, blend, albedo != null, texgen, true));
            return material;
        }

        private static Wrap ToWrap(JsonElement sampler, string name) =>
            sampler.TryGetProperty(name, out JsonElement value) ? value.GetInt32() switch
            {
                ClampToEdge => Wrap.Clamp,
                MirroredRepeat => Wrap.Mirror,
                _ => Wrap.Repeat,
            } : Wrap.Repeat;

        private static Shader ShaderFor(bool unlit, bool cull, bool nearest, Blend blend, bool textured, bool texgen, bool mirrored = false)
        {
            // The two switches are read only here, when a shader is chosen. Changing them later
            // affects only materials created afterwards.
            bool rsp = RspLighting && !unlit;
            bool onScreen = OnScreenFramebuffer && (unlit || rsp);
            // The key holds the derived rsp and onScreen, not the raw switches, so options that
            // compile alike share one shader.
            string key = $"{unlit} {rsp} {onScreen} {cull} {nearest} {blend} {textured} {texgen} {mirrored}";
            // The lock isn't held while compiling. Two threads may build the same key, and TryAdd
            // keeps the first so both get the same shader.
            lock (Shaders)
            {
                if (Shaders.TryGetValue(key, out Shader cached)) return cached;
            }
            Shader compiled = CompileShader(unlit, rsp, onScreen, cull, nearest, blend, textured, texgen, mirrored);
            lock (Shaders)
                return Shaders.TryAdd(key, compiled) ? compiled : Shaders[key];
        }

        private static Shader CompileShader(bool unlit, bool rsp, bool onScreen, bool cull, bool nearest, Blend blend, bool textured, bool texgen, bool mirrored)
        {
            List<string> modes = new List<string>
            {
                // A mirrored copy draws the faces a one-sided material culls.
                !cull ? "cull_disabled" : mirrored ? "cull_front" : "cull_back",
            };
            // The engine's lighting is used only for a lit mesh without the RSP path. The others
            // are unshaded because their shade is computed in vertex().
            if (!unlit && !rsp)
            {
                modes.Add("diffuse_lambert");
                modes.Add("specular_disabled");
            }
            else modes.Add("unshaded");
            // Without depth writes, a blended mesh would hide what is drawn behind it later.
            if (blend == Blend.Blend) modes.Add("depth_draw_opaque");
            string sample = textured
                ? """
                vec2 half_texel = 0.5 / vec2(textureSize(albedo_texture, 0));
                	// The RDP centres texel k on coordinate k, where the GPU centres it on k + 0.5, so the coordinates move
                	// half a texel: at a shape's edge the filter blends the texel beside it, not the far side's wrapped round.
                	vec2 at = UV + half_texel;
                	// A scrolling texture's image wraps round within the texture, after the tile's own wrapping.
                	vec2 uv = vec2(wrap_axis(at.x, wrap.x, half_texel.x) - scroll, wrap_axis(at.y, wrap.y, half_texel.y));
                	// The unwrapped coordinates' gradients, so the mip level doesn't jump at a seam.
                	vec4 texel = textureGrad(albedo_texture, uv, dFdx(UV), dFdy(UV));
                """
                : "vec4 texel = vec4(1.0);";
            // An unlit mesh's shade is its vertex colour in on-screen values; with the RSP's lighting on, a lit
            // mesh's is the per-vertex light calculation.
            string shade = unlit ? "vec4(to_screen(COLOR.rgb), COLOR.a)" : rsp ? "vec4(lit_shade, 1.0)" : "vec4(1.0)";
            // The reach term depends on the second vertex of each loaded pair having UV2.x = 1.
            string lit = rsp
                ? """

                	// The RSP's lighting, per vertex, in on-screen values.
                	vec3 normal = normalize(MODEL_NORMAL_MATRIX * NORMAL);
                	vec3 ambient = lighting == 1 ? (body_ambient.a > 0.0 ? body_ambient.rgb : n64_body_ambient) : lighting == 2 ? n64_tint
                		: lighting == 3 ? own_ambient : vec3(1.0);
                	vec3 lights = lighting == 0 ? vec3(0.0)
                		: (lighting == 3 ? vec3(0.0) : n64_sun_color * max(dot(normal, n64_sun_direction), 0.0))
                		+ light0_color * max(dot(normal, light0_direction), 0.0) + light1_color * max(dot(normal, light1_direction), 0.0)
                		+ light2_color * max(dot(normal, light2_direction), 0.0) + light3_color * max(dot(normal, light3_direction), 0.0);
                	// The engine's lights (a body's, an actor's) reach only the first vertex of each pair the RSP loads; UV2's x is 1 on
                	// the second, which takes the ambient alone. A scene's own lights fill both copies and reach every vertex.
                	float reach = lighting == 3 ? 1.0 : 1.0 - UV2.x;
                	vec3 lit_shade = min(ambient + lights * reach, vec3(1.0));
                """
                : "";
            // An engine-lit mesh fogs through Godot's FOG, which is applied after the lights.
            // Mixing fog into ALBEDO would let the lights brighten the fog. The other paths are
            // already shaded, so they mix the fog in directly.
            string fragment = onScreen
                ? "ALBEDO = mix(color, n64_fog_color, fog);"
                : unlit || rsp
                    ? "ALBEDO = to_linear(mix(color, n64_fog_color, fog));"
                    : "ALBEDO = to_linear(color);\n\tFOG = vec4(to_linear(n64_fog_color), fog);";
            // A masked mesh is cut at its threshold. A blended one multiplies its alpha in. An
            // opaque one ignores alpha.
            string alpha = blend == Blend.Mask ? "ALPHA_SCISSOR_THRESHOLD = alpha_scissor * ALPHA;\n\tALPHA *= alpha;"
                : blend == Blend.Blend ? "ALPHA *= alpha;"
                : "";
            // The fog maps z / w from [-1, 1] onto 0–1000 by z * 500 + 500, then ramps from the
            // start to 1000. With a start of 900, a point at 950 gets a fog of 0.5. The depth
            // floor of 0.0001 keeps the division finite.
            string code = $$"""
                shader_type spatial;
                render_mode {{string.Join(", ", modes)}};

                global uniform vec3 n64_tint;
                global uniform vec3 n64_fog_color;
                // Start and end on the 0–1000 scale, then the near and far planes.
                global uniform vec4 n64_fog;
                // Draw Distance's Extended: nothing past this distance from the eye, which the fog goes by; or 0.
                global uniform float n64_radial;
                // Draw Distance's Extended: the drawn chunks' square, as the centre's row and column, its reach and the cells'
                // size (a reach of 0 for none), and which of its cells have scenery, a bit each, row by row from the corner.
                global uniform vec4 n64_cells;
                global uniform int n64_cells_drawn;
                global uniform vec3 n64_sun_direction;
                global uniform vec3 n64_sun_color;
                global uniform vec3 n64_body_ambient;
                instance uniform vec4 object_tint = vec4(0.0);
                // A chunk's own scene's row and column, or -1000 for anything else.
                instance uniform vec2 chunk_cell = vec2(-1000.0);
                // A scene's own tint (Scene.SetTint), with alpha 1, which replaces the scenery's and a lit draw's white; or 0 for none.
                instance uniform vec4 scene_tint = vec4(0.0);
                // A body's own ambient, with alpha 1, in place of half the sky's (its tint, in combat); or 0 for none.
                instance uniform vec4 body_ambient = vec4(0.0);
                // 1 where the scene's fog is off (a body a cast glows).
                instance uniform float unfogged = 0.0;
                // 0 scenery, 1 a body, 2 a scene object's actor, 3 its own lights.
                instance uniform int lighting = 0;
                instance uniform vec3 own_ambient = vec3(1.0);
                // The scene's eye, which environment-mapped lists look from.
                instance uniform vec3 eye = vec3(0.0);
                // Up to four directional lights besides the sun: a body's or actor's point lights, or a scene's own.
                instance uniform vec3 light0_color = vec3(0.0);
                instance uniform vec3 light0_direction = vec3(0.0, 1.0, 0.0);
                instance uniform vec3 light1_color = vec3(0.0);
                instance uniform vec3 light1_direction = vec3(0.0, 1.0, 0.0);
                instance uniform vec3 light2_color = vec3(0.0);
                instance uniform vec3 light2_direction = vec3(0.0, 1.0, 0.0);
                instance uniform vec3 light3_color = vec3(0.0);
                instance uniform vec3 light3_direction = vec3(0.0, 1.0, 0.0);

                // On-screen colour and alpha: the mesh's tint when untextured, and its alpha.
                uniform vec4 prim = vec4(1.0);
                // Raw texels, which are on-screen values: no source_color.
                uniform sampler2D albedo_texture : {{(nearest ? "filter_nearest_mipmap" : "filter_linear_mipmap")}}, repeat_enable;
                // Per axis: 0 repeat, 1 clamp, 2 mirror.
                uniform ivec2 wrap;
                // How far a scrolling texture's image has moved toward +S, as a share of its width.
                uniform float scroll = 0.0;
                uniform float alpha_scissor = 0.5;

                // The shade and the fog times the vertex's clip-space w, and that w. Dividing them again undoes Godot's
                // perspective-correct interpolation, so they're interpolated straight across the screen as the RDP's are.
                varying vec4 shade_w;
                varying float fog_w;
                varying float clip_w;

                vec3 to_screen(vec3 c) {
                	return mix(1.055 * pow(c, vec3(1.0 / 2.4)) - 0.055, c * 12.92, lessThan(c, vec3(0.0031308)));
                }

                vec3 to_linear(vec3 c) {
                	return mix(pow((c + 0.055) / 1.055, vec3(2.4)), c / 12.92, lessThan(c, vec3(0.04045)));
                }

                float wrap_axis(float x, int mode, float half_texel) {
                	if (mode == 1) {
                		return clamp(x, half_texel, 1.0 - half_texel);
                	}
                	if (mode == 2) {
                		float m = mod(x, 2.0);
                		return clamp(m > 1.0 ? 2.0 - m : m, half_texel, 1.0 - half_texel);
                	}
                	return x;
                }

                void vertex() {
                	// The depth buffer's z / w for the original's planes, on the 0–1000 scale: by the depth, or under Draw
                	// Distance's Extended by the distance from the eye, so the fog doesn't shift as the camera turns.
                	float near = n64_fog.z;
                	float far = n64_fog.w;
                	vec3 seen = (MODELVIEW_MATRIX * vec4(VERTEX, 1.0)).xyz;
                	float depth = max(n64_radial > 0.0 ? length(seen) : -seen.z, 0.0001);
                	float z = (far + near) / (far - near) - 2.0 * far * near / ((far - near) * depth);
                	float fog = far > near && lighting != 3 && unfogged == 0.0 ? clamp((z * 500.0 + 500.0 - n64_fog.x) / (n64_fog.y - n64_fog.x), 0.0, 1.0) : 0.0;{{lit}}{{(texgen ? TexGen : "")}}
                	clip_w = max((PROJECTION_MATRIX * (MODELVIEW_MATRIX * vec4(VERTEX, 1.0))).w, 0.0001);
                	shade_w = {{shade}} * clip_w;
                	fog_w = fog * clip_w;
                }

                void fragment() {
                	// Draw Distance's Extended cuts at a sphere about the eye, where the fog has ended, not at a far plane.
                	if (n64_radial > 0.0 && length(VERTEX) > n64_radial) {
                		discard;
                	}
                	// Nor is a chunk's scene drawn over the scenery of a cell two or more from its own. Some Overworld chunks carry a
                	// rough stand-in for the land round them, out to 330 away, which the original never draws over a chunk two away.
                	if (n64_cells.z > 0.0 && chunk_cell.x > -999.0) {
                		vec2 cell = floor((INV_VIEW_MATRIX * vec4(VERTEX, 1.0)).xz / n64_cells.w);
                		vec2 own = abs(cell - chunk_cell);
                		vec2 square = cell - n64_cells.xy + n64_cells.z;
                		int side = int(n64_cells.z) * 2 + 1;
                		if (max(own.x, own.y) >= 2.0 && all(greaterThanEqual(square, vec2(0.0))) && all(lessThan(square, vec2(float(side))))
                				&& ((n64_cells_drawn >> (int(square.x) * side + int(square.y))) & 1) != 0) {
                			discard;
                		}
                	}
                	{{sample}}
                	vec4 shade = shade_w / clip_w;
                	float fog = fog_w / clip_w;
                	vec3 tint = scene_tint.a > 0.0 ? scene_tint.rgb
                		: lighting != 0 ? vec3(1.0) : (object_tint.a > 0.0 ? (n64_tint + object_tint.rgb) * 0.5 : n64_tint);
                	vec3 color = texel.rgb * shade.rgb * prim.rgb * tint;
                	float alpha = {{(textured ? "texel.a" : "shade.a")}} * prim.a;
                	{{fragment}}
                	{{alpha}}
                }
                """;
            // Each distinct key gets one shader, and the dictionary keeps it for the life of the
            // process.
            return new Shader { Code = code };
        }

        /// <summary>
        /// glTF 2.0's material modes: opaque, masked — fully visible or not — and blended.
        /// </summary>
        private enum Blend { Opaque, Mask, Blend }

        /// <summary>
        /// Which lighting a mesh group's shade takes.
        /// </summary>
        public enum Lighting
        {
            /// <summary>
            /// Scenery: its vertex colours, under the sky's tint.
            /// </summary>
            Scenery,

            /// <summary>
            /// A body: the sky's body ambient, the sun and its own lights.
            /// </summary>
            Body,

            /// <summary>
            /// A scene object's actor: the sky's tint, the sun and its own lights.
            /// </summary>
            SceneObject,

            /// <summary>
            /// The mesh's own ambient and lights, without the sun or the fog.
            /// </summary>
            Own,
        }
    }
}
