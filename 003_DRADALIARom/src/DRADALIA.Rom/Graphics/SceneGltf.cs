/*
 * Converts a Borg5 scene and the records it references into a binary glTF document. Export parses
 * models and textures lazily by index through the read callback. It groups drawable meshes by the
 * transform that places them and adds one glTF node per transform from FirstNode on. It then adds
 * billboard chains, the camera, lights, particle emitters, locator attachments and sampled Borg6
 * animations. Dictionaries deduplicate images, samplers, textures and materials so repeated keys
 * reuse one glTF index. Animations run last because their channels target node indices recorded
 * while the nodes were built.
 */
using System.Numerics;
using System.Text.Json.Nodes;
using DRADALIA.Plugins.Assets;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Graphics;

public static class SceneGltf
{
    /// <summary>
    /// These are the OpenGL enum values that glTF samplers use for filter and wrap modes.
    /// </summary>
    private const int Nearest = 9728, Linear = 9729, Repeat = 10497, ClampToEdge = 33071, MirroredRepeat = 33648;

    /// <summary>
    /// Becomes alphaCutoff for MASK materials: under glTF MASK rules, texels whose alpha is below
    /// 0.125 are not drawn.
    /// </summary>
    public const float CutOutAlpha = 0.125f;

    /// Exports a Borg5 scene with its models, textures, lights, camera, emitters and Borg6 animations as binary glTF.
    /// welds optionally moves named draw vertices to the given world positions.
    public static byte[] Export(
        Borg5Scene scene, Func<int, byte[]> read, int index,
        IReadOnlyList<(int Id, Borg6Animation Animation)>? animations = null,
        IReadOnlyDictionary<DrawVertex, Vector3>? welds = null)
    {
        var gltf = new GltfBuilder();
        // Each model is parsed at most once, and only when a draw or a locator lookup first reads
        // its Value.
        var models = scene.Models.Select(m => new Lazy<Borg2Geometry>(() => Borg2Geometry.Parse(read(m)))).ToArray();
        // One instance per texture: the scrolling-texture report below counts loads, not referring records.
        var textures = scene.Textures
            .Select(t => new Lazy<Borg1Texture>(() => Borg1Texture.Parse(read(t)))).ToArray();
        // Maps a scene texture index to its glTF image, so each texture is decoded and PNG-encoded
        // once however many samplers use it.
        var images = new Dictionary<int, int>();
        // Keyed by min filter, mag filter and the two wrap modes, so meshes with equal sampling
        // share one sampler.
        var samplers = new Dictionary<(int Min, int Mag, int WrapS, int WrapT), int>();
        var gltfTextures = new Dictionary<(int Image, int Sampler), int>();
        // The key includes model alpha because the same mesh in a faded model needs a different
        // base alpha.
        var materials = new Dictionary<(int?, Borg2MaterialFlags, Vector4, float), int>();

        // Transforms below this index are not scene nodes: transform 0 places the camera and
        // transforms 1 and up carry the lights.
        int first = scene.FirstNode;

        (int Node, Vector3 Offset)? attachment(int index)
        {
            // Only the first model whose Locator matches decides the result. If that model's
            // transform is missing or lies before first, the result is null even when a later
            // model matches.
            for (int m = 0; m < models.Length; m++)
            {
                var v = models[m].Value;
                if (v.Locator != index) continue;
                // The offset is scaled like vertex positions. For example, Position (16,0,0) with
                // Scale 2 gives an offset of (2,0,0).
                return scene.ModelTransform(m) is int t && t >= first ? (t, v.Position * v.Scale / 16f) : null;
            }
            return null;
        }
        Vector3? attachmentRotation(int index)
        {
            // Takes the first model with a matching locator, as attachment does, but does not
            // check its transform.
            for (int m = 0; m < models.Length; m++)
                if (models[m].Value.Locator == index) return models[m].Value.Rotation;
            return null;
        }

        // Returns a cached glTF material for each distinct combination of texture, flags, tint and
        // model alpha.
        int material(int? texture, Borg2Mesh mesh, float modelAlpha)
        {
            var key = (texture, mesh.Flags, mesh.Tint, modelAlpha);
            if (materials.TryGetValue(key, out var got)) return got;
            // Tint.W and modelAlpha are transparencies, where 0 is opaque, and they combine
            // multiplicatively. For example, 0.5 and 0.5 give alpha 0.25.
            float alpha = (1f - mesh.Tint.W) * (1f - modelAlpha);
            var pbr = new JsonObject
            {
                ["metallicFactor"] = 0f,
                ["roughnessFactor"] = 1f,
            };
            string mode = alpha < 1f ? "BLEND" : "OPAQUE";
            if (texture is int t)
            {
                // A white factor lets the texture colour through unchanged, so only the fade alpha
                // scales it.
                pbr["baseColorFactor"] = new JsonArray(1f, 1f, 1f, alpha);
                pbr["baseColorTexture"] = new JsonObject { ["index"] = image(t, mesh.Flags) };
                var source = textures[t].Value;
                // The material factor is opaque but the texture has transparency. Ia16, Ia8 and
                // Rgba32 textures blend, and every other format is cut out with CutOutAlpha.
                if (alpha >= 1f && source.Flags.HasFlag(Borg1Flags.HasTransparency))
                    mode = source.Format is Borg1Format.Ia16 or Borg1Format.Ia8 or Borg1Format.Rgba32
                        ? "BLEND"
                        : "MASK";
            }
            else
            {
                // An untextured mesh is flat colour: its tint in linear space times the model fade.
                pbr["baseColorFactor"] = LinearColor(mesh.Tint, alpha);
            }
            var material = new JsonObject
            {
                ["pbrMetallicRoughness"] = pbr,
                ["alphaMode"] = mode,
                ["doubleSided"] = !mesh.Flags.HasFlag(Borg2MaterialFlags.CullBack),
                ["extras"] = new JsonObject { ["borg2Flags"] = (uint)mesh.Flags },
            };
            if (texture is int source2) material["extras"]!["borg1"] = scene.Textures[source2];
            if (mode == "MASK") material["alphaCutoff"] = CutOutAlpha;
            if (mesh.Flags.HasFlag(Borg2MaterialFlags.Unlit))
            {
                // Registers the extension name with the builder so the document declares it as
                // used.
                gltf.UseExtension("KHR_materials_unlit");
                material["extensions"] = new JsonObject { ["KHR_materials_unlit"] = new JsonObject() };
            }
            // The new index is cached under the key before it is returned, so the next identical
            // request skips building.
            return materials[key] = gltf.AddMaterial(material);
        }

        // Resolves a scene texture plus a mesh's sampling flags to a glTF texture, reusing images,
        // samplers and textures already added.
        int image(int texture, Borg2MaterialFlags flags)
        {
            if (!images.TryGetValue(texture, out int image))
                images[texture] = image = gltf.AddPng(Png.Encode(textures[texture].Value.Decode(0)), SceneNames.Image(scene.Textures[texture]));
            // Point filtering applies to both minification and magnification.
            int filter = flags.HasFlag(Borg2MaterialFlags.PointFilter) ? Nearest : Linear;
            var sampler = (filter, filter, Wrap(flags, Borg2MaterialFlags.WrapS, Borg2MaterialFlags.MirrorS), Wrap(flags, Borg2MaterialFlags.WrapT, Borg2MaterialFlags.MirrorT));
            if (!samplers.TryGetValue(sampler, out int id)) samplers[sampler] = id = gltf.AddSampler(sampler.Item1, sampler.Item2, sampler.Item3, sampler.Item4);
            // A glTF texture is one image paired with one sampler, so one image can appear under
            // several samplers.
            if (!gltfTextures.TryGetValue((image, id), out int gltfTexture)) gltfTextures[(image, id)] = gltfTexture = gltf.AddTexture(image, id);
            return gltfTexture;
        }

        // Collects primitives per transform so that each transform gets a single mesh holding all
        // of its draws.
        var drawsByTransform = new Dictionary<int, JsonArray>();
        for (int i = 0; i < scene.Draws.Count; i++)
        {
            var draw = scene.Draws[i];
            var model = models[draw.Model].Value;
            if (!IsDrawn(model, draw.DisplayList)) continue;
            var mesh = model.Meshes[draw.DisplayList];
            var texture = draw.Texture;
            // Positions stay in model space; the node's transform places them in the world.
            var positions = mesh.Vertices.Select(v => Position(model, v)).ToList();
            // Weld targets are world positions. The inverse of the draw's world matrix brings them
            // back into the node's local space, so they land on the target after the node
            // transform. If the matrix cannot be inverted, welds are ignored for this draw.
            if (welds is not null && Matrix4x4.Invert(scene.WorldMatrix(draw.Transform), out var inverse))
                for (int v = 0; v < positions.Count; v++)
                    if (welds.TryGetValue(new DrawVertex(i, v), out var target))
                        positions[v] = Vector3.Transform(target, inverse);
            var node = Primitive(gltf, model, mesh, positions, texture is int t ? textures[t].Value : null);
            node["material"] = material(texture, mesh, model.Alpha);
            // Records the source record numbers, not array positions, so the output can be traced
            // back to the ROM.
            node["extras"] = new JsonObject { ["model"] = scene.Models[draw.Model], ["displayList"] = draw.DisplayList, ["texture"] = draw.Texture is int source ? scene.Textures[source] : null };
            if (!drawsByTransform.TryGetValue(draw.Transform, out var array)) drawsByTransform[draw.Transform] = array = new JsonArray();
            array.Add(node);
        }

        var nodes = new List<int>();       // scene roots
        var cards = new List<int>();       // billboard pivots whose meshes become cards
        var gltfNodes = new Dictionary<int, int>();
        var billboardNodes = new Dictionary<int, int>();
        // Each transform from first on adds exactly one node, in order, before any other node.
        // That is why a child is written as c - first and still matches its glTF node index.
        for (int t = first; t < scene.Transforms.Count; t++)
        {
            var transform = scene.Transforms[t];
            var node = new JsonObject { ["name"] = SceneNames.Transform(t) };
            // A transform with no TRS gets a node with the default identity transform.
            if (transform.Trs() is { } trs) SetTrs(node, trs.Item1, trs.Item2, trs.Item3);
            if (transform.Children.Length != 0)
                node["children"] = new JsonArray(transform.Children.Select(c => (JsonNode)(c - first)).ToArray());
            bool billboard = transform.Flags.HasFlag(Borg5TransformFlags.Billboard);
            // Only PivotRotate transforms carry meshes, so draws attached to other ops are not
            // emitted.
            if (drawsByTransform.TryGetValue(t, out var callList) && transform.Op == Borg5TransformOp.PivotRotate)
            {
                // A billboard pivot keeps its plain node without a mesh; its draws go on a card
                // built below.
                if (billboard) cards.Add(t);
                else node["mesh"] = gltf.AddMesh(new JsonObject { ["primitives"] = callList });
            }
            node["extras"] = new JsonObject { ["transform"] = t, ["op"] = transform.Op.ToString(), ["billboard"] = billboard };
            if (transform.Pivot != Vector3.Zero)
                node["extras"]!["pivot"] = new JsonArray(transform.Pivot.X, transform.Pivot.Y, transform.Pivot.Z);
            gltfNodes[t] = gltf.AddNode(node);
            int self = gltfNodes[t];
            // Transforms without a parent become scene roots.
            if (scene.Parent(t) is null) nodes.Add(self);
        }
        var cardNodes = new Dictionary<int, int>();
        // Builds a chain for each billboard pivot. A root billboard node holds the pivot's world
        // translation and its own scale with no rotation, so the parent's rotation is not
        // inherited. An empty facing node sits in the middle. The card node carries the pivot's Z
        // roll and the mesh.
        foreach (int pivot in cards)
        {
            var card = new JsonObject { ["name"] = SceneNames.Card(pivot) };
            SetTrs(card, Vector3.One, Roll(scene.Transforms[pivot]), Vector3.Zero);
            card["mesh"] = gltf.AddMesh(new JsonObject { ["primitives"] = drawsByTransform[pivot] });
            card["extras"] = new JsonObject { ["transform"] = pivot, ["card"] = true };
            cardNodes[pivot] = gltf.AddNode(card);
            var facing = gltf.AddNode(new JsonObject { ["name"] = SceneNames.Facing(pivot), ["children"] = new JsonArray(cardNodes[pivot]), ["extras"] = new JsonObject { ["transform"] = pivot, ["facing"] = true } });
            var billboardNode = new JsonObject
            {
                ["name"] = SceneNames.Billboard(pivot),
                ["children"] = new JsonArray(facing),
            };
            // The world translation is taken at rest; Animation overwrites it per frame when an
            // ancestor is driven.
            SetTrs(billboardNode, scene.Transforms[pivot].Scale, Quaternion.Identity, scene.WorldMatrix(pivot).Translation);
            billboardNode["extras"] = new JsonObject { ["transform"] = pivot, ["billboard"] = true };
            int self = gltf.AddNode(billboardNode);
            billboardNodes[pivot] = self;
            nodes.Add(self);
        }

        var camera = Borg3Camera.Parse(read(scene.Camera));
        nodes.Add(gltf.AddNode(new JsonObject
        {
            ["name"] = "camera",
            ["camera"] = gltf.AddCamera(new JsonObject
            {
                ["type"] = "perspective",
                ["perspective"] = new JsonObject
                {
                    ["yfov"] = camera.FieldOfViewY * MathF.PI / 180f,
                    ["aspectRatio"] = camera.Aspect,
                    ["znear"] = camera.Near,
                    ["zfar"] = camera.Far,
                },
            }),
        }));
        // Transform 0 places the camera.
        var world = scene.Transforms[0].LocalMatrix();
        // The camera takes rotation and translation from transform 0's local matrix; its scale is
        // left at one.
        SetTrs(gltf, nodes[^1], Vector3.One, Quaternion.CreateFromRotationMatrix(world), world.Translation);
        // Mapping transform 0 to the camera node lets Animation drive the camera through the same
        // lookup as scene nodes.
        gltfNodes[0] = nodes[^1];
        var root = new JsonObject
        {
            ["borg5"] = index,
            ["borg3"] = scene.Camera,
        };
        var scrolling = ScrollingTextures(scene, textures);
        // An empty list of scrolling textures is not written to the root.
        if (scrolling?.Count > 0) root["scrollingTextures"] = scrolling;
        // The last light is the ambient one; the others become directional lights on transforms 1 and up.
        for (int i = 0; i < scene.Lights.Count; i++)
        {
            var light = Borg4Light.Parse(read(scene.Lights[i]));
            var color = new JsonArray(light.Red, light.Green, light.Blue);
            // The last light only sets the root's ambient colour and gets no node, so N lights
            // give N - 1 directional nodes.
            if (i == scene.Lights.Count - 1)
            {
                root["ambientLight"] = color;
                root["ambientBorg4"] = scene.Lights[i];
                break;
            }
            nodes.Add(gltf.AddNode(new JsonObject
            {
                ["name"] = SceneNames.Light(i),
                ["rotation"] = QuaternionJson(Facing(scene.Transforms[1 + i].Direction)),
                ["extensions"] = new JsonObject
                {
                    ["KHR_lights_punctual"] = new JsonObject
                    {
                        ["light"] = gltf.AddLight(new JsonObject { ["type"] = "directional", ["color"] = color })
                    }
                },
                ["extras"] = new JsonObject { ["borg4"] = scene.Lights[i] },
            }));
            // Registers light i under transform 1 + i so animations of that transform can target
            // the light node.
            gltfNodes[1 + i] = nodes[^1];
            // Scale is written only when it differs from one; Animation may also add a scale
            // channel here.
            if (scene.Transforms[1 + i].Scale != Vector3.One)
                gltf.Node(gltfNodes[1 + i])!["scale"] =
                    new JsonArray(scene.Transforms[1 + i].Scale.X, scene.Transforms[1 + i].Scale.Y, scene.Transforms[1 + i].Scale.Z);
        }

        if (scene.ParticleEmitters.Count > 0)
        {
            var emitters = new JsonArray();
            for (int i = 0; i < scene.ParticleEmitters.Count; i++)
            {
                var emitter = scene.ParticleEmitters[i];
                var node = EmitterJson(emitter);
                // An emitter gets a node only when its locator is in scene 0 and resolves to a
                // model on a scene node. The others appear in the JSON list without a "node"
                // entry.
                if (emitter.Locator.Scene == 0 && attachment(emitter.Locator.Index) is { } attached
                    && gltfNodes.TryGetValue(attached.Node, out int parent))
                {
                    int self = gltf.AddNode(new JsonObject
                    {
                        ["name"] = SceneNames.Emitter(i),
                        ["translation"] = new JsonArray(attached.Offset.X, attached.Offset.Y, attached.Offset.Z),
                        ["extras"] = new JsonObject { ["emitter"] = i },
                    });
                    var parentObject = gltf.Node(parent)!;
                    // The parent may not have a children array yet, so one is created on first
                    // use.
                    var children = parentObject["children"] as JsonArray;
                    if (children is null) parentObject["children"] = children = new JsonArray();
                    children.Add(self);
                    node["node"] = self;
                }
                emitters.Add(node);
            }
            root["particleEmitters"] = emitters;
        }
        // Locators 0 through 7 are tried. Each one that resolves gets a locator node at the offset
        // and a child node holding the model's rotation.
        for (int attach = 0; attach < 8; attach++)
        {
            if (attachment(attach) is not { } attached || !gltfNodes.TryGetValue(attached.Node, out int parent))
                continue;
            var node = new JsonObject { ["name"] = SceneNames.Attachment(attach) };
            // The rotation is written only for a non-zero model rotation, so an unrotated
            // attachment keeps identity.
            if (attachmentRotation(attach) is Vector3 locatorRotation && locatorRotation != Vector3.Zero)
                node["rotation"] = QuaternionJson(RotateRpy(locatorRotation));
            int self = gltf.AddNode(new JsonObject
            {
                ["name"] = SceneNames.Locator(attach),
                ["translation"] = new JsonArray(attached.Offset.X, attached.Offset.Y, attached.Offset.Z),
                ["extras"] = new JsonObject { ["locator"] = attach },
                ["children"] = new JsonArray((JsonNode)gltf.AddNode(node)),
            });
            var parentObject = gltf.Node(parent)!;
            var children = parentObject["children"] as JsonArray;
            if (children is null) parentObject["children"] = children = new JsonArray();
            children.Add(self);
        }

        var stillAnimations = new JsonArray();
        // Set when any scene-node scale has a negative product, meaning the handedness is flipped.
        // Animated scales can also set it through the ref parameter.
        bool mirrors = scene.Transforms.Skip(scene.FirstNode).Any(t => Mirrors(t.Scale));
        foreach (var (id, animation) in animations ?? [])
        {
            // An animation built for another scene throws, because its target indices would refer
            // to the wrong transforms.
            if (animation.Scene != index)
                throw new ArgumentException($"Borg6 {id} animates scene {animation.Scene}, not {index}.", nameof(animations));
            // An animation without targets produces no glTF animation; only its id and length are
            // recorded.
            if (animation.Targets.Count == 0)
                stillAnimations.Add(new JsonObject { ["borg6"] = id, ["length"] = animation.Length });
            else
                gltf.AddAnimation(Animation(gltf, scene, id, animation, gltfNodes, billboardNodes, cardNodes, ref mirrors));
        }
        if (stillAnimations.Count > 0) root["stillAnimations"] = stillAnimations;
        if (mirrors) root["mirrors"] = true;
        return gltf.ToGlb(nodes, root);
    }

    /// <summary>
    /// Samples a Borg6 animation once per frame and builds linear glTF channels at 60 frames per
    /// second. Channels are written for the bound transforms and for the billboard nodes and card
    /// nodes that follow them.
    /// </summary>
    private static JsonObject Animation(
        GltfBuilder gltf, Borg5Scene scene, int index, Borg6Animation animation,
        Dictionary<int, int> nodes, Dictionary<int, int> billboardNodes, Dictionary<int, int> cards, ref bool mirrors)
    {
        // Frame zero is the posed scene before the player ticks.
        int count = animation.Length + 1;
        var driven = animation.Targets.Select(t => t.Transform).ToHashSet();
        bool drivenAncestor(int t)
        {
            var parent = scene.Parent(t);
            while (parent is int p)
            {
                if (driven.Contains(p)) return true;
                parent = scene.Parent(p);
            }
            return false;
        }
        // A driven transform is bound when it is the camera, a light, or a PivotRotate node. An
        // undriven transform is bound only when it is a billboard pivot with a driven ancestor.
        // Its billboard node is a root that does not follow the ancestor, so its world translation
        // must be baked into keys.
        var bound = Enumerable.Range(0, scene.Transforms.Count).Where(t =>
            driven.Contains(t) ? t < scene.FirstNode || scene.Transforms[t].Op == Borg5TransformOp.PivotRotate
            : billboardNodes.ContainsKey(t) && drivenAncestor(t)).ToList();
        var translations = new SortedDictionary<int, Vector3[]>();
        var rotations = new SortedDictionary<int, Quaternion[]>();
        var scales = new SortedDictionary<int, Vector3[]>();
        var player = new Borg6Player(animation);
        // Holds the current pose. Only targets are overwritten each frame; every other entry keeps
        // its rest pose for concatenate.
        var posed = scene.Transforms.ToArray();

        T[] paths<T>(SortedDictionary<int, T[]> paths, int node)
            => paths.TryGetValue(node, out var existing) ? existing : paths[node] = new T[count];
        void rotate(int node, int sample, Quaternion rotation)
        {
            var samples = paths(rotations, node);
            rotation = Quaternion.Normalize(rotation);
            // q and -q are the same rotation. Flipping a key when its dot product with the
            // previous key is negative keeps linear interpolation on the short arc, so a
            // 350-degree jump plays as -10 degrees.
            samples[sample] = sample > 0 && Quaternion.Dot(samples[sample - 1], rotation) < 0f ? -rotation : rotation;
        }
        // Multiplies the local matrix by each ancestor's in turn, which in System.Numerics'
        // row-vector convention gives the posed world matrix.
        Matrix4x4 concatenate(int t)
        {
            var matrix = posed[t].LocalMatrix();
            var parent = scene.Parent(t);
            while (parent is int p)
            {
                matrix *= posed[p].LocalMatrix();
                parent = scene.Parent(p);
            }
            return matrix;
        }

        for (int frame = 0; frame < count; frame++)
        {
            // Frame 0 is sampled before any Tick, so it shows the player's initial pose.
            if (frame > 0) player.Tick();
            for (int t = 0; t < animation.Targets.Count; t++)
                posed[animation.Targets[t].Transform] = player.Pose(t, scene.Transforms[animation.Targets[t].Transform]);
            foreach (int t in bound)
            {
                var transform = posed[t];
                // The camera node gets full translation and rotation from its local matrix,
                // matching how Export placed it.
                if (t == 0)
                {
                    var matrix = transform.LocalMatrix();
                    paths(translations, nodes[0])[frame] = matrix.Translation;
                    rotate(nodes[0], frame, Quaternion.CreateFromRotationMatrix(matrix));
                }
                else if (t < scene.FirstNode)
                {
                    // A light node gets rotation and scale only, matching how Export built it from
                    // Direction.
                    rotate(nodes[t], frame, Quaternion.CreateFromRotationMatrix(Facing(transform.Direction)));
                    paths(scales, nodes[t])[frame] = transform.Scale;
                }
                else
                {
                    // A frame where the driven transform has no TRS writes no key; that slot keeps
                    // its default value.
                    if (driven.Contains(t) && transform.Trs() is { } trs)
                    {
                        paths(translations, nodes[t])[frame] = trs.Item3;
                        rotate(nodes[t], frame, trs.Item2);
                        paths(scales, nodes[t])[frame] = trs.Item1;
                        mirrors |= Mirrors(trs.Item1);
                    }
                    if (billboardNodes.TryGetValue(t, out int billboard))
                    {
                        // The billboard node follows the pivot's posed world position, which
                        // includes any driven ancestors.
                        paths(translations, billboard)[frame] = concatenate(t).Translation;
                        paths(scales, billboard)[frame] = transform.Scale;
                        // Only the pivot's own animation changes the card's roll; a driven
                        // ancestor moves it but does not turn it.
                        if (driven.Contains(t)) rotate(cards[t], frame, Roll(transform));
                    }
                }
            }
        }

        // Key i falls at i / 60 seconds, so frame 60 is at one second.
        int times = gltf.AddTimes(Enumerable.Range(0, count).Select(i => i / 60f).ToList());
        var samplers = new JsonArray();
        var channels = new JsonArray();
        void channel(int node, string path, int output)
        {
            // The sampler index is read before the sampler is added, so each channel points at the
            // sampler added right after it.
            channels.Add(new JsonObject { ["sampler"] = samplers.Count, ["target"] = new JsonObject { ["node"] = node, ["path"] = path } });
            samplers.Add(new JsonObject { ["input"] = times, ["output"] = output, ["interpolation"] = "LINEAR" });
        }
        // SortedDictionary writes channels in ascending node order, so the output does not depend
        // on sampling order.
        foreach (var (node, values) in translations) channel(node, "translation", gltf.AddKeyValues(values));
        foreach (var (node, values) in rotations) channel(node, "rotation", gltf.AddKeyValues(values));
        foreach (var (node, values) in scales) channel(node, "scale", gltf.AddKeyValues(values));
        return new JsonObject
        {
            ["name"] = SceneNames.Animation(index),
            ["channels"] = channels,
            ["samplers"] = samplers,
            ["extras"] = new JsonObject { ["borg6"] = index, ["length"] = animation.Length },
        };
    }
    /// <summary>
    /// Request and target are written as null unless their flags are set.
    /// </summary>
    private static JsonObject EmitterJson(Borg5ParticleEmitter e) => new()
    {
        ["locator"] = e.Locator.Index,
        ["locatorScene"] = e.Locator.Scene,
        ["flags"] = e.Flags.ToString(),
        ["request"] = e.Flags.HasFlag(ParticleEmitterFlags.ActorRequest) ? e.Request : null,
        ["texture"] = e.Texture,
        ["delay"] = e.Delay,
        ["lifetime"] = e.Lifetime,
        ["particleLifetime"] = e.ParticleLifetime,
        ["interval"] = e.Interval,
        ["burst"] = e.Burst,
        ["spawnJitter"] = e.SpawnJitter,
        ["velocityJitter"] = e.VelocityJitter,
        ["direction"] = Vector(e.Direction),
        ["speed"] = e.Speed,
        ["acceleration"] = Vector(e.Acceleration),
        ["accelerationChange"] = Vector(e.AccelerationChange),
        ["target"] = e.Flags.HasFlag(ParticleEmitterFlags.Target)
            ? new JsonObject { ["locator"] = e.Target.Index, ["locatorScene"] = e.Target.Scene, ["jitter"] = e.TargetJitter }
            : null,
        ["scale"] = new JsonArray(e.MinScale, e.MaxScale),
        ["endScale"] = e.EndScale,
        ["color"] = new JsonArray(Vector(e.MinColor), Vector(e.MaxColor)),
        ["fadeColor"] = Vector(e.FadeColor),
    };

    /// <summary>
    /// A mesh is drawn only when bit 0 of Unknown28 is clear, the model and mesh tints are not
    /// fully transparent, the display list exists and it has indices.
    /// </summary>
    internal static bool IsDrawn(Borg2Geometry model, int displayList)
        => (model.Unknown28 & 1u) == 0u && model.Alpha < 1f && displayList < model.Meshes.Count
            && model.Meshes[displayList].Indices.Length != 0 && model.Meshes[displayList].Tint.W < 1f;

    /// <summary>
    /// Coordinates are divided by 16 and then scaled. For example, X 32 with Scale 1 gives 2.
    /// </summary>
    internal static Vector3 Position(Borg2Geometry model, N64Vertex v) => new Vector3(v.X, v.Y, v.Z) * (model.Scale / 16f);

    private static JsonObject Primitive(GltfBuilder gltf, Borg2Geometry model, Borg2Mesh mesh, List<Vector3> positions, Borg1Texture? texture)
    {
        // Lit meshes get normals. Unlit meshes get vertex colours instead: RGB only when textured,
        // so alpha comes from the texture, and RGBA when untextured.
        var attributes = new JsonObject { ["POSITION"] = gltf.AddPositions(positions) };
        if (!mesh.Flags.HasFlag(Borg2MaterialFlags.Unlit))
            attributes["NORMAL"] = gltf.AddVectors(mesh.Vertices.Select(Normal).ToList());
        else if (texture is not null)
            attributes["COLOR_0"] = gltf.AddVectors(mesh.Vertices.Select(v => ToLinear(new Vector3(v.R, v.G, v.B) / 255f)).ToList());
        else
            attributes["COLOR_0"] = gltf.AddVectors(mesh.Vertices
                .Select(v => new Vector4(ToLinear(new Vector3(v.R, v.G, v.B) / 255f), v.A / 255f)).ToList());
        if (texture is not null)
        {
            // Texture coordinates are fixed point, with 64 units per texel. For example, S 1024 on
            // a 32-texel-wide texture maps to 1024 / 2048 = 0.5. Environment-mapped meshes divide
            // by 32768 regardless of texture size.
            var size = mesh.Flags.HasFlag(Borg2MaterialFlags.EnvironmentMap)
                ? new Vector2(32768f)
                : new Vector2(texture.Width * 64, texture.Height * 64);
            attributes["TEXCOORD_0"] = gltf.AddVectors(mesh.Vertices.Select(v => new Vector2(v.S, v.T) / size).ToList());
        }
        // For lit meshes that have any such vertex, TEXCOORD_1.x marks vertices flagged
        // SecondOfPair with 1 and all others with 0.
        if (!mesh.Flags.HasFlag(Borg2MaterialFlags.Unlit) && mesh.Vertices.Any(v => v.SecondOfPair))
            attributes["TEXCOORD_1"] = gltf.AddVectors(mesh.Vertices.Select(v => new Vector2(v.SecondOfPair ? 1 : 0, 0f)).ToList());
        return new JsonObject
        {
            ["attributes"] = attributes,
            ["indices"] = gltf.AddIndices(mesh.Indices, mesh.Vertices.Length),
        };
    }

    public static Vector3 ToLinear(Vector3 srgb) => new(ToLinear(srgb.X), ToLinear(srgb.Y), ToLinear(srgb.Z));

    /// <summary>
    /// The sRGB decoding curve: linear below 0.04045, and a 2.4 power above it.
    /// </summary>
    private static float ToLinear(float c) => c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);

    private static JsonArray LinearColor(Vector4 tint, float alpha)
    {
        var linear = ToLinear(new Vector3(tint.X, tint.Y, tint.Z));
        return new JsonArray(linear.X, linear.Y, linear.Z, alpha);
    }

    private static Vector3 Normal(N64Vertex v)
    {
        var (x, y, z) = v.Normal;
        var normal = new Vector3(x, y, z);
        // A zero normal would give NaN when normalized, so it is replaced by +Y.
        return normal == Vector3.Zero ? Vector3.UnitY : Vector3.Normalize(normal);
    }

    /// <summary>
    /// Identity parts are omitted, so nodes carry only the translation, rotation or scale they
    /// actually need.
    /// </summary>
    private static void SetTrs(JsonObject node, Vector3 scale, Quaternion rotation, Vector3 translation)
    {
        if (translation != Vector3.Zero) node["translation"] = new JsonArray(translation.X, translation.Y, translation.Z);
        if (rotation != Quaternion.Identity) node["rotation"] = QuaternionJson(rotation);
        if (scale != Vector3.One) node["scale"] = new JsonArray(scale.X, scale.Y, scale.Z);
    }

    private static void SetTrs(GltfBuilder gltf, int node, Vector3 scale, Quaternion rotation, Vector3 translation)
        => SetTrs(gltf.Node(node)!, scale, rotation, translation);

    /// <summary>
    /// Counts LoadTexture instructions for each texture flagged Moving. Out-of-range indices are
    /// skipped, and entries keep first-load order. Reading each texture's flags parses it if it was
    /// not parsed yet.
    /// </summary>
    private static JsonArray ScrollingTextures(Borg5Scene scene, Lazy<Borg1Texture>[] textures)
    {
        var loads = new List<(int Texture, int Count)>();
        foreach (var (opcode, value) in scene.Instructions)
        {
            if (opcode != Borg5Opcode.LoadTexture || value >= textures.Length
                || !textures[value].Value.Flags.HasFlag(Borg1Flags.Moving))
                continue;
            int found = loads.FindIndex(l => l.Texture == value);
            if (found < 0) loads.Add((value, 1));
            else loads[found] = (value, loads[found].Count + 1);
        }
        return new JsonArray(loads.Select(l => (JsonNode)new JsonObject
        {
            ["borg1"] = scene.Textures[l.Texture],
            ["width"] = textures[l.Texture].Value.Width,
            ["move"] = textures[l.Texture].Value.Move,
            ["loads"] = l.Count,
        }).ToArray());
    }

    /// <summary>
    /// Only the Z rotation, converted from degrees, is kept for the card's roll.
    /// </summary>
    private static Quaternion Roll(Borg5Transform transform)
        => Quaternion.CreateFromAxisAngle(Vector3.UnitZ, transform.Rotation.Z * (MathF.PI / 180f));

    /// <summary>
    /// In System.Numerics' row-vector convention, X is applied first, then Y, then Z.
    /// </summary>
    internal static Matrix4x4 RotateRpy(Vector3 rotation)
        => Matrix4x4.CreateRotationX(rotation.X) * Matrix4x4.CreateRotationY(rotation.Y) * Matrix4x4.CreateRotationZ(rotation.Z);

    private static JsonArray QuaternionJson(Quaternion q)
    {
        // glTF requires unit quaternions, so rotations are normalized before they are written.
        q = Quaternion.Normalize(q);
        return new JsonArray(q.X, q.Y, q.Z, q.W);
    }

    private static JsonArray QuaternionJson(Matrix4x4 rotation) => QuaternionJson(Quaternion.CreateFromRotationMatrix(rotation));

    private static int Wrap(Borg2MaterialFlags flags, Borg2MaterialFlags wrap, Borg2MaterialFlags mirror)
        => flags.HasFlag(mirror) ? MirroredRepeat : flags.HasFlag(wrap) ? Repeat : ClampToEdge;

    /// <summary>
    /// The product is negative when an odd number of axes are negated; for example, (-1,1,1) gives
    /// -1.
    /// </summary>
    private static bool Mirrors(Vector3 scale) => scale.X * scale.Y * scale.Z < 0f;

    /// <summary>
    /// Builds a rotation whose rows are right, up and forward, with the Z row along the direction.
    /// </summary>
    private static Matrix4x4 Facing(Vector3 direction)
    {
        var forward = Vector3.Normalize(direction);
        // Near-vertical directions, such as (0,-1,0), use +X as the reference so the cross product
        // is not near zero.
        var up = MathF.Abs(forward.Y) > 0.99f ? Vector3.UnitX : Vector3.UnitY;
        var right = Vector3.Normalize(Vector3.Cross(up, forward));
        var y = Vector3.Cross(forward, right);
        return new Matrix4x4(
            right.X, right.Y, right.Z, 0f,
            y.X, y.Y, y.Z, 0f,
            forward.X, forward.Y, forward.Z, 0f,
            0f, 0f, 0f, 1f);
    }

    internal static JsonArray Vector(Vector3 v) => new(v.X, v.Y, v.Z);
    internal static JsonArray Vector(Vector4 v) => new(v.X, v.Y, v.Z, v.W);
}
