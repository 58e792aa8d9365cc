using System.Buffers.Binary;
using System.Numerics;
using Borg5Instruction = (DRADALIA.Rom.Graphics.Borg5Opcode Opcode, byte Argument);

namespace DRADALIA.Rom.Graphics;

/// <summary>
/// A Borg5: a tree of matrix transforms, the instructions that draw models through them, and the
/// particle emitters that follow them.
/// </summary>
/// <remarks>
/// <para>
/// The file opens with a 0x44-byte header of words holding counts and offsets relative to the start
/// of the file.
/// </para>
/// <para>
/// Transform 0 is the camera, the ones after it up to <see cref="FirstNode"/> are lights, and the
/// rest are nodes of the model, each listing the transforms that are its children.
/// </para>
/// <para>
/// Each instruction is a halfword: the opcode is its top byte and the argument its bottom byte.
/// </para>
/// </remarks>
public sealed class Borg5Scene
{
    /// <summary>The size of the header the transforms start straight after.</summary>
    public const int HeaderSize = 0x44;

    // The texture argument that means "none".
    private const byte Untextured = 0xFF;

    /// <summary>
    /// A transform with no parent holds -1 here. Parent turns that into null.
    /// </summary>
    private readonly int[] _parents;

    /// <summary>
    /// Parse is the only way to build a scene, so every scene has passed its checks.
    /// </summary>
    private Borg5Scene(int camera, int[] lights, int[] models, int[] textures, Borg5Transform[] transforms, Borg5Instruction[] instructions,
        Borg5Draw[] draws, Borg5ParticleEmitter[] particleEmitters, int[] parents)
    {
        Camera = camera;
        Lights = lights;
        Models = models;
        Textures = textures;
        Transforms = transforms;
        Instructions = instructions;
        Draws = draws;
        ParticleEmitters = particleEmitters;
        _parents = parents;
    }

    /// <summary>The camera, as the header gives it.</summary>
    public int Camera { get; }
    /// <summary>The indices of the lights.</summary>
    public IReadOnlyList<int> Lights { get; }
    /// <summary>The index of each model.</summary>
    public IReadOnlyList<int> Models { get; }
    /// <summary>The index of each texture.</summary>
    public IReadOnlyList<int> Textures { get; }
    /// <summary>Every transform, in file order.</summary>
    public IReadOnlyList<Borg5Transform> Transforms { get; }
    /// <summary>The instruction list, one opcode and argument per halfword.</summary>
    public IReadOnlyList<Borg5Instruction> Instructions { get; }
    /// <summary>Every draw the instructions make, in order, with the texture, model and transform
    /// that were current at the time.</summary>
    public IReadOnlyList<Borg5Draw> Draws { get; }
    /// <summary>The particle emitters that end the file.</summary>
    public IReadOnlyList<Borg5ParticleEmitter> ParticleEmitters { get; }

    /// <summary>Where the node transforms start: the camera, then the light transforms after it.</summary>
    public int FirstNode => 1 + Math.Max(0, Lights.Count - 1);

    /// <returns>The transform that <paramref name="transform"/> is a child of, or null for one that
    /// starts the tree.</returns>
    public int? Parent(int transform) => _parents[transform] >= 0 ? _parents[transform] : null;

    /// <returns>The transform of the last Matrix instruction given while <paramref name="model"/> was
    /// the loaded model, or null.</returns>
    public int? ModelTransform(int model)
    {
        // A LoadModel always replaces the current model, and the last Matrix given under the model
        // wins. For example, LoadModel 2, Matrix 5, Matrix 7 gives 7.
        int? current = null;
        int? found = null;
        foreach (var (op, argument) in Instructions)
        {
            if (op == Borg5Opcode.LoadModel) { current = argument; continue; }
            if (op == Borg5Opcode.Matrix && current == model) found = argument;
        }
        return found;
    }

    /// <returns>The model-space to world-space matrix of a transform (a child carries its
    /// parent's matrix after its own).</returns>
    public Matrix4x4 WorldMatrix(int transform)
    {
        Matrix4x4 matrix = Transforms[transform].LocalMatrix();
        // With System.Numerics row vectors, the child's local matrix applies first and then each
        // parent's. For example, transform 5 under 3 under 1 gives L5 × L3 × L1. Hierarchy only
        // lets a transform link forward, so this loop always ends.
        for (int? parent = Parent(transform); parent is int p; parent = Parent(p)) matrix *= Transforms[p].LocalMatrix();
        return matrix;
    }

    /// <summary>Parses the Borg5 that fills <paramref name="data"/>.</summary>
    public static Borg5Scene Parse(byte[] data)
    {
        if (data.Length < HeaderSize) throw new InvalidDataException($"A Borg5 is at least 0x{HeaderSize:X} bytes, not {data.Length}.");
        // The words are read signed, so a bad offset or count comes through as a negative number
        // rather than a huge one.
        int At(int offset) => Be.S32(data, offset);

        int transformCount = At(0x00);
        int lights = At(0x04);
        int models = At(0x08), textures = At(0x0C);
        int animations = At(0x10), instructions = At(0x14);
        int transformList = At(0x18), camera = At(0x24);
        int lightList = At(0x28), modelList = At(0x2C), textureList = At(0x30);
        int objectList = At(0x34), instructionList = At(0x38);
        int emitters = At(0x3C), emitterCount = At(0x40);

        if (At(0x1C) != 0 || At(0x20) != 0)
            throw new InvalidDataException("The header words at 0x1C and 0x20 aren't 0; nothing is known to use them.");
        if (animations != 0)
            throw new InvalidDataException("Animated textures aren't supported (the game crashes on them).");
        if (transformList != HeaderSize)
            throw new InvalidDataException($"The transforms are at 0x{transformList:X}, not straight after the header.");
        // For example, three lights need transforms 0 to 2: the camera, then the lights after the
        // first at 1 and 2.
        if (transformCount < 1 + Math.Max(0, lights - 1))
            throw new InvalidDataException($"{transformCount} transforms can't hold a camera and {lights} lights.");

        var transforms = new Borg5Transform[transformCount];
        // The count is passed in so that each child index can be bounds-checked as it is read.
        for (int i = 0; i < transformCount; i++) transforms[i] = ReadTransform(data, transformList + i * Borg5Transform.Size, transformCount);
        int[] parents = Hierarchy(transforms);

        // The camera looks at something and the lights point somewhere; the nodes may be of any op.
        int firstNode = 1 + Math.Max(0, lights - 1);
        for (int i = 0; i < transformCount; i++)
        {
            // Transform 0 must be LookAt and the light transforms must be Direction. A null shape
            // leaves a node free.
            Borg5TransformOp? shape = i == 0 ? Borg5TransformOp.LookAt : i < firstNode ? Borg5TransformOp.Direction : null;
            if (shape is { } expected && transforms[i].Op != expected)
                throw new InvalidDataException($"Transform {i} is {transforms[i].Op}, not {expected}.");
        }

        // Four bytes each for the lights, models and textures; the instructions follow the texture list.
        var lightIndices = Indices(data, lightList, lights);
        var modelIndices = Indices(data, modelList, models);
        var textureIndices = Indices(data, textureList, textures);
        // The object list must be empty: it has to start where the texture list ends and be where
        // the instructions start. For example, a texture list at 0x200 holding 3 textures puts
        // both at 0x20C.
        if (objectList != textureList + textures * 4 || instructionList != objectList)
            throw new InvalidDataException($"The instructions are at 0x{instructionList:X}, not after the texture list.");

        var instructionCount = instructions;
        var decoded = new Borg5Instruction[instructionCount];
        for (int i = 0; i < instructionCount; i++)
        {
            ushort halfword = BinaryPrimitives.ReadUInt16BigEndian(Be.Slice(data, instructionList + i * sizeof(ushort), sizeof(ushort), "Borg5"));
            // For example, the halfword 0x0305 is opcode 3 with argument 5.
            decoded[i] = ((Borg5Opcode)(halfword >> 8), (byte)halfword);
        }

        // Interpret needs firstNode and the counts to reject bad arguments, so it runs after all
        // of them are known.
        var draws = Interpret(decoded, textures, models, firstNode, transformCount);

        // The particle emitters come after the instructions, 192 bytes each, and end the file.
        var particleEndOffset = emitterCount == 0 ? emitters : emitters + emitterCount * 192;
        // The emitters must start no earlier than the end of the instructions, and finish exactly
        // at the end of the file. For example, two emitters at 0x400 need a file of 0x580 bytes.
        // With none, the offset itself must equal the length.
        if (emitters < instructionList + instructionCount * sizeof(ushort) || particleEndOffset != data.Length)
            throw new InvalidDataException($"The particle emitters at 0x{emitters:X} don't end the Borg5 at 0x{data.Length:X}.");
        var particleEmitters = new Borg5ParticleEmitter[emitterCount];
        for (int i = 0; i < emitterCount; i++)
            particleEmitters[i] = Borg5ParticleEmitter.Parse(Be.Slice(data, emitters + i * 192, 192, "Borg5"));

        // Camera is the header's own word, kept apart from transform 0.
        return new Borg5Scene(camera, lightIndices, modelIndices, textureIndices, transforms, decoded, draws, particleEmitters, parents);
    }

    // A 0x40-byte block: flags, op, child count and child list, eight run-time bytes, then the
    // rotation, position, scale and pivot.
    private static Borg5Transform ReadTransform(byte[] data, int offset, int transformCount)
    {
        var b = Be.Slice(data, offset, Borg5Transform.Size, "Borg5");
        var flags = (Borg5TransformFlags)BinaryPrimitives.ReadUInt16BigEndian(b);
        var op = (Borg5TransformOp)b[2];
        byte childCount = b[3];
        int childList = BinaryPrimitives.ReadInt32BigEndian(b[4..]);
        // Only Billboard and Root are allowed. Any other bit rejects the transform.
        if ((flags & ~(Borg5TransformFlags.Billboard | Borg5TransformFlags.Root)) != 0)
            throw new InvalidDataException($"The transform at 0x{offset:X} has unknown flags 0x{(ushort)flags:X}.");
        if (!Enum.IsDefined(op))
            throw new InvalidDataException($"The transform at 0x{offset:X} uses op {(byte)op}, which nothing is known to use.");
        // Bytes 8 to 15 are filled in at run time, so in the file they must be zero.
        if (BinaryPrimitives.ReadUInt64BigEndian(b[8..]) is not 0) throw new InvalidDataException($"The run-time fields of the transform at 0x{offset:X} aren't 0.");

        // childCount is a byte, so a transform can have at most 255 children.
        var children = Indices(data, childList, childCount);
        foreach (int c in children) if (c < 0 || c >= transformCount)
            throw new InvalidDataException($"The transform at 0x{offset:X} links to transform {c} of {transformCount}.");
        // The four vectors are 12 bytes each at 16, 28, 40 and 52, ending the 0x40-byte block.
        return new Borg5Transform(flags, op, children, ReadVector(b[16..]), ReadVector(b[28..]), ReadVector(b[40..]), ReadVector(b[52..]));
    }

    // Three big-endian 4-byte floats.
    private static Vector3 ReadVector(ReadOnlySpan<byte> b) => new(
        BinaryPrimitives.ReadSingleBigEndian(b), BinaryPrimitives.ReadSingleBigEndian(b[4..]), BinaryPrimitives.ReadSingleBigEndian(b[8..]));

    // A child comes after its parent and has only one; a root has no parent, and only roots carry
    // the root flag.
    private static int[] Hierarchy(Borg5Transform[] transforms)
    {
        int[] parents = Enumerable.Repeat(-1, transforms.Length).ToArray();
        for (int i = 0; i < transforms.Length; i++)
            foreach (int c in transforms[i].Children)
            {
                // Rejecting c <= i also rules out self-links and cycles, which keeps WorldMatrix's
                // walk up the tree finite.
                if (c <= i) throw new InvalidDataException($"Transform {i} links back to transform {c}.");
                if (parents[c] >= 0) throw new InvalidDataException($"Transform {c} has two parents.");
                parents[c] = i;
            }
        // This holds both ways: every root carries the flag, and no child does.
        for (int i = 0; i < transforms.Length; i++)
            if (transforms[i].Flags.HasFlag(Borg5TransformFlags.Root) != (parents[i] < 0))
                throw new InvalidDataException($"Transform {i}'s root flag doesn't match whether it has a parent.");
        return parents;
    }

    // Keeps the current texture, model and transform, and records them at each Draw.
    private static Borg5Draw[] Interpret(Borg5Instruction[] instructions, int textureCount, int modelCount, int firstNode, int transformCount)
    {
        var draws = new List<Borg5Draw>();
        // Each value stays null until it is first set, then carries over across Draws until it is
        // replaced.
        int? texture = null, model = null, matrix = null;
        foreach (var (op, argument) in instructions)
        {
            switch (op)
            {
                // 0xFF clears the texture, so later Draws record null until another texture is
                // loaded.
                case Borg5Opcode.LoadTexture: texture = argument == Untextured ? null : Index(argument, textureCount, "texture"); break;
                case Borg5Opcode.LoadModel: model = Index(argument, modelCount, "model"); break;
                case Borg5Opcode.Matrix:
                    // The camera and light transforms are rejected here, before the bounds check.
                    if (argument < firstNode) throw new InvalidDataException($"A Matrix instruction uses transform {argument}, which is the camera or a light.");
                    matrix = Index(argument, transformCount, "transform");
                    break;
                case Borg5Opcode.Draw:
                    if (model is not int m || matrix is not int t) throw new InvalidDataException("A Draw instruction comes before a model and a transform are set.");
                    draws.Add(new Borg5Draw(texture, t, m, argument));
                    break;
                // Any unknown opcode rejects the whole scene, even one that comes after every
                // Draw.
                default: throw new InvalidDataException($"Unknown Borg5 instruction {(byte)op}.");
            }
        }
        return draws.ToArray();
    }

    // A list of big-endian 4-byte indices.
    private static int[] Indices(byte[] data, int offset, int count)
    {
        // count must stay non-negative for the slice and the array.
        var b = Be.Slice(data, offset, count * sizeof(uint), "Borg5");
        var indices = new int[count];
        for (int i = 0; i < count; i++) indices[i] = BinaryPrimitives.ReadInt32BigEndian(b[(i * sizeof(uint))..]);
        return indices;
    }

    // Checks an instruction's argument against the number of things it indexes.
    internal static int Index(int value, int count, string what)
    {
        // Only the upper bound is checked. Interpret passes bytes, which can't be negative.
        if (value >= count)
            throw new InvalidDataException($"An instruction uses {what} {value} of {count}.");
        return value;
    }
}
