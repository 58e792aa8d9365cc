using System;
using System.Collections.Generic;
using Godot;
using DRADALIA.Core.Particles;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Assets;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Views;

/// <summary>has particles, and their textures, on screen: a head, and a capped pool of nodes to draw it with.</summary>
public partial class ParticlesView : Node3D
{
    /// <summary>Well above everything else drawn: nothing is drawn over a particle.</summary>
    private const int Priority = 100;

    /// <summary>What <see cref="ReflectionsView.BodyLayer"/> flags the particles' anchors with: drawn everywhere, seen only as
    /// a reflection, and lit as its body is, in a shiny map's every step.</summary>
    private const int BodyLayer = 2;

    private static readonly Shader Shader = new()
    {
        Code = """
               shader_type spatial;
               render_mode unshaded, cull_disabled, depth_draw_never, blend_mix, skip_vertex_transform;

               // Raw texels, which are on-screen values: no source_color.
               uniform sampler2D particle_texture : filter_linear, repeat_disable;
               uniform bool on_screen = false;

               varying vec4 shade;

               vec3 to_linear(vec3 c) {
               	return mix(pow((c + 0.055) / 1.055, vec3(2.4)), c / 12.92, lessThan(c, vec3(0.04045)));
               }

               void vertex() {
               	// Turned to face along the camera's look, upright (guAlign with the look), and sized by the instance's
               	// scale; or, flagged by the instance's red, turned by the instance's own transform, as a particle with its
               	// own matrix is.
               	vec3 world;
               	if (COLOR.r > 0.5) {
               		world = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
               	} else {
               		vec3 centre = (MODEL_MATRIX * vec4(0.0, 0.0, 0.0, 1.0)).xyz;
               		vec2 size = vec2(length(MODEL_MATRIX[0].xyz), length(MODEL_MATRIX[1].xyz));
               		world = centre + INV_VIEW_MATRIX[0].xyz * VERTEX.x * size.x + INV_VIEW_MATRIX[1].xyz * VERTEX.y * size.y;
               	}
               	VERTEX = (VIEW_MATRIX * vec4(world, 1.0)).xyz;
               	shade = INSTANCE_CUSTOM;
               }

               void fragment() {
               	// The quad's top takes the texture's last row (t = H there), so the image shows upside down.
               	vec4 texel = texture(particle_texture, vec2(UV.x, 1.0 - UV.y));
               	vec3 color = texel.rgb * shade.rgb;
               	ALBEDO = on_screen ? color : to_linear(color);
               	ALPHA = texel.a * shade.a;
               }
               """,
    };

    private readonly PluginSet _plugins;
    private readonly Dictionary<RecordId, Texture2D?> _textures = new();

    /// <summary>One node per emitter, over one array of sprites.</summary>
    private readonly MultiMeshInstance3D[] _slots = new MultiMeshInstance3D[16];
    /// <summary>
    /// Every entry starts null, so a slot's first texture is always set.
    /// </summary>
    private readonly RecordId?[] _slotTextures = new RecordId?[16];

    /// <summary>The particles on screen; bind <see cref="ActorParticles"/>' to this.</summary>
    public ParticleHead Head { get; }

    /// <summary>How far between frames the screen is; <see cref="Godot.Engine.GetPhysicsInterpolationFraction"/> by default.</summary>
    public Func<double>? TickFraction { get; set; }

    public ParticlesView(PluginSet plugins, ParticleHead? head = null)
    {
        _plugins = plugins;
        Head = head ?? new ParticleHead();
        Name = "Particles";

        // The billboard is centred on its instance and turned to face the camera in the vertex shader, so a particle
        // with its own matrix, in a reflection or mirrored, is turned by that matrix alone, which would put it nowhere
        // near its own emitter. Its vertices' positions are the corners themselves, so one unit quad is every particle
        // the emitter has, sized by its instances' scales.
        QuadMesh corners = new() { Size = Vector2.One };

        // Each slot's render priority is Priority plus its number, from 100 to 115.
        for (int slot = 0; slot < _slots.Length; slot++)
        {
            // Later slots draw nearer in, so a later emitter's run never hides an earlier emitter's; nothing here
            // writes depth, and the priorities keep every particle between everything else.
            ShaderMaterial material = new() { Shader = Shader, RenderPriority = Priority + slot };
            // The shader leaves colours as they are for an on-screen framebuffer, and converts
            // them to linear otherwise.
            material.SetShaderParameter("on_screen", N64Material.OnScreenFramebuffer);
            _slots[slot] = new MultiMeshInstance3D
            {
                Name = $"Emitter {slot}",
                Multimesh = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                    UseColors = true,
                    UseCustomData = true,
                    Mesh = corners,
                },
                MaterialOverride = material,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Layers = BodyLayer,
                CustomAabb = new Aabb(new Vector3(-100000f, -100000f, -100000f), new Vector3(200000f, 200000f, 200000f)),
                PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off,
            };
            AddChild(_slots[slot]);
        }
    }

    /// <summary>Plugin-free: no plugins loaded.</summary>
    public ParticlesView() : this(PluginSet.Load([])) { }

    /// <summary>Move the particles; ticked by the loop with everything else. Their screen catches up in the drawing one.</summary>
    public void Step() => Head.Step();

    public override void _Process(double delta)
    {
        var sprites = Head.Sprites;

        // Interpolation off, or between ticks, each particle eases between where it was told to go and where it
        // stands now.
        float alpha = (float)((Head.TicksSinceFrame + (TickFraction?.Invoke() ?? Godot.Engine.GetPhysicsInterpolationFraction())) / 2);
        // The sum is halved, then clamped so a particle never overshoots its new position. With
        // TicksSinceFrame 1 and a fraction of 0.5, alpha is 0.75. With 2 and 0.4 it would be 1.2,
        // which clamps to 1.
        alpha = Godot.Mathf.Clamp(alpha, 0f, 1f);

        int start = 0;

        for (int slot = 0; slot < _slots.Length; slot++)
        {
            // Sorted by emitter, so each emitter's run is a slice of the head's own array.
            int end = start;

            // A run ends at the first sprite of another emitter. Sprites whose emitter is above
            // 15, or that come out of order, fall past every slot's run and are not drawn.
            while (end < sprites.Count && sprites[end].Emitter == slot)
            {
                end++;
            }

            var image = _slots[slot].Multimesh;

            // Every particle of an emitter shares its texture, so a slot has one; so many as the largest run to come,
            // the pool (and its doubling) growing once with it since, never each frame.
            if (end > start && sprites[start].Texture is { } id && Texture(id) is { } texture)
            {
                // The material is touched only when the slot's texture changes.
                if (_slotTextures[slot] != id)
                {
                    _slotTextures[slot] = id;
                    ((ShaderMaterial)_slots[slot].MaterialOverride!).SetShaderParameter("particle_texture", texture);
                }

                if (image.InstanceCount < end - start)
                {
                    // The pool starts at zero, so the first run sets it exactly. After that it at
                    // least doubles: 10 instances meeting a run of 12 grow to 20, and meeting a
                    // run of 50 grow to 50. The pool never shrinks.
                    image.InstanceCount = Math.Max(end - start, image.InstanceCount * 2);
                }

                // Instances beyond this run are left over from a larger earlier run. They keep
                // their old data but are not drawn.
                image.VisibleInstanceCount = end - start;

                for (int i = start; i < end; i++)
                {
                    var sprite = sprites[i];

                    // Alpha 0 draws the sprite where it was, and 1 draws it where it now is.
                    var position = Vectors.ToGodot(sprite.Previous).Lerp(Vectors.ToGodot(sprite.Position), alpha);

                    var scale = Basis.FromScale(new Vector3(sprite.Size.X, sprite.Size.Y, 1));
                    // The scale is applied before the rotation, so the size stays along the quad's
                    // own axes.
                    var basis = sprite.Orientation is { } orientation
                        ? new Basis(new Quaternion(orientation.X, orientation.Y, orientation.Z, orientation.W)) * scale
                        : scale;

                    // Indices are local to the slot: the run's first sprite is instance 0.
                    image.SetInstanceTransform(i - start, new Transform3D(basis, position));

                    // Flag slot: black for a billboard facing the camera's look; white, for a particle with its own
                    // orientation, keeps the instance's transform instead.
                    image.SetInstanceColor(i - start, sprite.Orientation is not null ? Colors.White : Colors.Black);
                    // Colour bytes become 0 to 1, so 128 is about 0.502. The shader multiplies the
                    // texel's colour and alpha by it.
                    image.SetInstanceCustomData(i - start, new Color(
                        sprite.Color.R / 255f, sprite.Color.G / 255f, sprite.Color.B / 255f, sprite.Color.A / 255f));
                }
            }
            else
            {
                // An empty run, or one whose texture did not load, hides the whole slot but keeps
                // its pool.
                image.VisibleInstanceCount = 0;
            }

            start = end;
        }
    }

    /// <summary>An actor's particles on screen; null when its scene has none.</summary>
    public ActorParticles? For(ActorRecord actor, Node3D instance, IParticleAnchor? owner = null, IParticleAnchor? other = null) =>
        _plugins.TryGet<EmittersRecord>(RecordId.Hex("emitters", Convert.ToInt32(actor.Scene.Key, 16))) is { } emitters
            ? new ActorParticles(Head, emitters, new NodeAnchor(instance, owner, other))
            : null;

    /// <summary>An anchor following an instance's transform and its own scene's locators.</summary>
    public static IParticleAnchor Anchor(Node3D instance) => new NodeAnchor(instance);

    /// <summary>Follows an instance's transform, and its own scene's locators; the owner's and, on a target, the other's, for the linked flag.</summary>
    private sealed class NodeAnchor : IParticleAnchor
    {
        private readonly Node3D? _root;
        private readonly IParticleAnchor? _owner;
        private readonly IParticleAnchor? _other;
        private readonly Node3D?[] _locators;

        public NodeAnchor(Node3D? root, IParticleAnchor? owner = null, IParticleAnchor? other = null)
        {
            _root = root;
            _owner = owner;
            _other = other;
            // Locators are found once, here. Nodes added under the root later are never seen.
            _locators = Locators(_root);
        }

        /// <summary>
        /// IsInstanceValid is checked first, so a null or freed root reports dead before
        /// IsInsideTree is called on it.
        /// </summary>
        public bool Alive => GodotObject.IsInstanceValid(_root) && _root!.IsInsideTree();

        public bool TryLocator(ParticleLocator locator, out System.Numerics.Matrix4x4 world)
        {
            world = default;

            // Scene 1 goes to the owner and scene 2 to the other anchor. The locator is passed on
            // as scene 0, so that anchor resolves it among its own locators and never forwards it
            // again.
            if (locator.Scene is 1 or 2)
            {
                var other = locator.Scene == 1 ? _owner : _other;
                return other is { Alive: true } && other.TryLocator(locator with { Scene = 0 }, out world);
            }

            // An index outside 0 to 7, a number no node carried, or a node freed since
            // construction all fail the lookup.
            if (locator.Scene != 0 || locator.Index is < 0 or >= 8
                || _locators[locator.Index] is not { } node || !GodotObject.IsInstanceValid(node))
            {
                return false;
            }

            var transform = node.GlobalTransform;
            // Godot's basis columns become the rows of a System.Numerics matrix, with the origin
            // in the fourth row. That is the row-vector layout that type uses for translation.
            world = new(
                transform.Basis.X.X, transform.Basis.X.Y, transform.Basis.X.Z, 0,
                transform.Basis.Y.X, transform.Basis.Y.Y, transform.Basis.Y.Z, 0,
                transform.Basis.Z.X, transform.Basis.Z.Y, transform.Basis.Z.Z, 0,
                transform.Origin.X, transform.Origin.Y, transform.Origin.Z, 1);
            return true;
        }

        /// <summary>The scene's locators, in flag order; by number, as the flag tables name them.</summary>
        private static Node3D?[] Locators(Node3D? root)
        {
            Node3D?[] locators = new Node3D?[8];

            if (root is null)
            {
                return locators;
            }

            int number = 0;
            foreach (var node in Nodes.FindAll<Node3D>(root))
            {
                if (SceneNames.TryLocator(node.Name.ToString(), out number) && number is >= 0 and < 8)
                {
                    // When several nodes carry the same number, the first one found keeps the
                    // entry.
                    locators[number] ??= node;
                }
            }

            return locators;
        }
    }

    /// <summary>A texture on screen, once; none when its asset is not there, with a warning instead of a failure.</summary>
    private Texture2D? Texture(RecordId id)
    {
        if (_textures.TryGetValue(id, out var cached))
        {
            return cached;
        }

        string? path = _plugins.FindAsset(id, "png");
        Texture2D? texture = null;
        if (path is not null)
        {
            texture = Png.Texture(path);
        }
        else
        {
            GD.PushWarning($"No texture {id} for particles.");
        }

        // A missing asset is cached as null too, so its warning is pushed once, not every frame.
        return _textures[id] = texture;
    }
}
