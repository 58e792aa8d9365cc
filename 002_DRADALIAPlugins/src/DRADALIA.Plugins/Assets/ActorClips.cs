using System.Collections.Generic;
using System.Numerics;

namespace DRADALIA.Plugins.Assets
{
    /// <summary>
    /// One animation clip of a character actor: its length and the root
    /// node's per-frame offsets, or null when the clip has no root track.
    /// </summary>
    public sealed record ActorClip(
        int Length,
        IReadOnlyList<Vector3>? Root
    );

    /// <summary>
    /// The animation clips of a character actor's GLB, keyed by their borg6
    /// code.
    /// </summary>
    public sealed class ActorClips
    {
        private readonly Dictionary<int, ActorClip> _clips;

        private ActorClips(Dictionary<int, ActorClip> clips, Vector3 pivot, bool animated) => (_clips, Pivot, Animated) = (clips, pivot, animated);

        /// <summary>
        /// The root transform's pivot from the scene extras.
        /// </summary>
        public Vector3 Pivot { get; }

        /// <summary>
        /// True if the document has at least one animation.
        /// </summary>
        public bool Animated { get; }

        /// <summary>
        /// The named clip, or null when this actor doesn't define it.
        /// </summary>
        public ActorClip Clip(RecordId animation) => _clips.GetValueOrDefault(System.Convert.ToInt32(animation.Key, 16));

        /// <summary>
        /// Null when the scene has no GLB asset; otherwise the whole file is read into memory
        /// before parsing.
        /// </summary>
        public static ActorClips? For(PluginSet plugins, RecordId scene, int rootTransform)
        {
            var path = plugins.FindAsset(scene, "glb");
            return path is null ? null : Read([.. System.IO.File.ReadAllBytes(path)], rootTransform);
        }

        /// <summary>
        /// Loads the clips of a character GLB (bytes from the game files).
        /// </summary>
        public static ActorClips? Read(byte[] glb, int rootTransform)
        {
            // The reader is disposed on return, so the clips keep only values copied out of it.
            using var file = GlbReader.Parse(glb);
            return Read(file, SceneExtras.Read(file), rootTransform);
        }

        /// <summary>
        /// Loads the clips from a parsed character GLB and its extras.
        /// </summary>
        public static ActorClips? Read(GlbReader file, SceneExtras extras, int rootTransform)
        {
            var document = file.Root;
            var name = SceneNames.Transform(rootTransform);
            // Stays -1 when no node has the transform's name, and then no clip gets a root track.
            var rootNode = -1;
            // A transform without a pivot gets Vector3.Zero, which skips the pivot correction.
            var pivot = extras.Pivots.GetValueOrDefault(rootTransform);
            if (document.TryGetProperty("nodes", out var nodes))
            {
                for (var node = 0; node < nodes.GetArrayLength(); node++)
                {
                    // The first node with a matching name wins.
                    if (nodes[node].TryGetProperty("name", out var nodeName) &&
                        nodeName.GetString() == name)
                    {

                        rootNode = node;
                        break;
                    }
                }
            }

            var clips = new Dictionary<int, ActorClip>();
            var animated = false;
            if (document.TryGetProperty("animations", out var animations))
            {
                foreach (var animation in animations.EnumerateArray())
                {
                    animated = true;
                    // Every animation must carry extras with length and borg6, or GetProperty
                    // throws.
                    var extra = animation.GetProperty("extras");
                    var length = extra.GetProperty("length").GetInt32();
                    var borg6 = extra.GetProperty("borg6").GetInt32(); // hex codes spelled as decimal
                    var root = RootTrack(animation);
                    // A repeated borg6 code keeps the later animation.
                    clips[borg6] = new ActorClip(length, root);
                }
            }

            // still animations have no root track
            foreach (var still in extras.StillAnimations)
            {
                // This runs after the animations, so a still entry replaces an animated clip with
                // the same code.
                clips[still.Borg6] = new ActorClip(still.Length, null);
            }

            return new ActorClips(clips, pivot, animated);

            // Reads the root node's translation, rotation and scale outputs and builds
            // one offset per translation key. When a pivot is set, the pivot, scaled and
            // rotated by that key's pose, is added. Null when there's no root node or the
            // clip has no translation track for it.
            Vector3[]? RootTrack(System.Text.Json.JsonElement animation)
            {
                if (rootNode < 0) return null;

                float[]? translation = null, rotation = null, scale = null;
                var samplers = animation.GetProperty("samplers");
                foreach (var channel in animation.GetProperty("channels").EnumerateArray())
                {
                    var target = channel.GetProperty("target");
                    if (!target.TryGetProperty("node", out var node) || node.GetInt32() != rootNode) continue;

                    var output = samplers[channel.GetProperty("sampler").GetInt32()].GetProperty("output").GetInt32();
                    switch (target.GetProperty("path").GetString())
                    {
                        case "translation":
                            translation = file.Floats(output);
                            break;
                        case "rotation":
                            rotation = file.Floats(output);
                            break;
                        case "scale":
                            scale = file.Floats(output);
                            break;
                    }
                }

                if (translation is null) return null;

                // Rotation and scale are indexed by the same frame, so they need at least as many
                // keys as translation.
                var track = new Vector3[translation.Length / 3];
                for (var frame = 0; frame < track.Length; frame++)
                {
                    var value = new Vector3(translation[3 * frame], translation[3 * frame + 1], translation[3 * frame + 2]);
                    if (pivot != Vector3.Zero)
                    {
                        // Rotation keys are stored in x, y, z, w order.
                        var turn = rotation is null ? Quaternion.Identity : new(rotation[4 * frame], rotation[4 * frame + 1], rotation[4 * frame + 2], rotation[4 * frame + 3]);
                        var pose = scale is null ? Vector3.One : new(scale[3 * frame], scale[3 * frame + 1], scale[3 * frame + 2]);
                        // With pivot (0,1,0), scale (2,2,2) and no rotation, this adds (0,2,0).
                        value += Turn(turn, pivot * pose);
                    }

                    track[frame] = value;
                }

                return track;
            }
        }

        // Rotates v by the unit quaternion q.
        private static Vector3 Turn(Quaternion q, Vector3 v)
        {
            var axis = new Vector3(q.X, q.Y, q.Z);
            var t = Vector3.Cross(axis, v);
            // Equals v + 2w(a×v) + 2a×(a×v). A 90° turn about Z takes (1,0,0) to (0,1,0).
            return v + (t * q.W + Vector3.Cross(axis, t)) * 2f;
        }
    }
}
