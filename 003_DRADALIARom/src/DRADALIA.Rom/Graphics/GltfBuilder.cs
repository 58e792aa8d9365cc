/*
 * Builds a glTF 2.0 asset in memory and writes it out as a single binary GLB file. Each data call
 * packs its bytes into one shared binary buffer and adds a buffer view and an accessor for them.
 * Each Add method returns the zero-based index of its new entry, and textures, materials, meshes,
 * nodes and animations use those indices to refer to one another. ToGlb then builds the JSON from
 * every non-empty array and writes the header, the JSON chunk and the BIN chunk.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;
using System.Numerics;

namespace DRADALIA.Rom.Graphics;

public sealed class GltfBuilder
{
    /// <summary>
    /// Standard glTF componentType codes for 32-bit float, 16-bit unsigned and 32-bit unsigned
    /// integer components.
    /// </summary>
    public const int Float = 5126;
    public const int UnsignedShort = 5123;
    public const int UnsignedInt = 5125;

    /// <summary>
    /// The one binary buffer behind every buffer view. Each view starts at an offset that is a
    /// multiple of 4.
    /// </summary>
    readonly MemoryStream _buffer = new();
    /// <summary>
    /// Top-level glTF arrays. An entry's position in its array is the index returned to callers.
    /// </summary>
    readonly JsonArray _bufferViews = [], _accessors = [], _images = [], _samplers = [], _textures = [], _materials = [], _meshes = [], _nodes = [], _cameras = [], _lights = [], _animations = [];
    readonly SortedSet<string> _extensionsUsed = new(StringComparer.Ordinal);

    /// <summary>
    /// glTF bufferView target codes: ARRAY_BUFFER for vertex attributes and ELEMENT_ARRAY_BUFFER
    /// for indices.
    /// </summary>
    const int ArrayBuffer = 34962, ElementArrayBuffer = 34963;

    public int AddPositions(IReadOnlyList<Vector3> values)
    {
        // min and max start at opposite extremes, so the first vertex sets both. These bounds are
        // written into the POSITION accessor.
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        foreach (Vector3 v in values) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
        byte[] data = Floats(values.SelectMany(v => new[] { v.X, v.Y, v.Z }));
        return AddAccessor(data, Float, values.Count, "VEC3", ArrayBuffer, new JsonArray(min.X, min.Y, min.Z), new JsonArray(max.X, max.Y, max.Z));
    }
    public int AddScalars(IReadOnlyList<float> values) => AddAccessor(Floats(values), Float, values.Count, "SCALAR", ArrayBuffer);
    public int AddVectors(IReadOnlyList<Vector2> values) => AddAccessor(Floats(values.SelectMany(v => new[] { v.X, v.Y })), Float, values.Count, "VEC2", ArrayBuffer);
    public int AddVectors(IReadOnlyList<Vector3> values) => AddAccessor(Floats(values.SelectMany(v => new[] { v.X, v.Y, v.Z })), Float, values.Count, "VEC3", ArrayBuffer);
    public int AddVectors(IReadOnlyList<Vector4> values) => AddAccessor(Floats(values.SelectMany(v => new[] { v.X, v.Y, v.Z, v.W })), Float, values.Count, "VEC4", ArrayBuffer);
    /// <summary>
    /// Keyframe inputs for animation samplers. They get min and max but no target, because they are
    /// not vertex data.
    /// </summary>
    public int AddTimes(IReadOnlyList<float> times)
    {
        byte[] data = Floats(times);
        // LINQ Min and Max throw on an empty list, so at least one time is needed.
        return AddAccessor(data, Float, times.Count, "SCALAR", null, new JsonArray(times.Min()), new JsonArray(times.Max()));
    }

    public int AddKeyValues(IReadOnlyList<Vector3> values) => AddAccessor(Floats(values.SelectMany(v => new[] { v.X, v.Y, v.Z })), Float, values.Count, "VEC3", null);
    public int AddKeyValues(IReadOnlyList<Quaternion> values) => AddAccessor(Floats(values.SelectMany(q => new[] { q.X, q.Y, q.Z, q.W })), Float, values.Count, "VEC4", null);
    public int AddIndices(IReadOnlyList<int> indices, int vertexCount)
    {
        // Chooses the index width from the vertex count. For example, 40000 vertices gives 2 bytes
        // per index, while 70000 gives 4.
        if (vertexCount <= ushort.MaxValue)
        {
            byte[] data = new byte[indices.Count * 2];
            for (int i = 0; i < indices.Count; i++) BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(i * 2), (ushort)indices[i]);
            return AddAccessor(data, UnsignedShort, indices.Count, "SCALAR", ElementArrayBuffer);
        }
        byte[] data32 = new byte[indices.Count * 4];
        // The values are written as Int32 but declared UnsignedInt. For non-negative indices the
        // bytes are the same.
        for (int i = 0; i < indices.Count; i++) BinaryPrimitives.WriteInt32LittleEndian(data32.AsSpan(i * 4), indices[i]);
        return AddAccessor(data32, UnsignedInt, indices.Count, "SCALAR", ElementArrayBuffer);
    }
    /// <summary>
    /// The PNG bytes go into the binary buffer through a view with no target. The image refers to
    /// that view instead of a uri.
    /// </summary>
    public int AddPng(byte[] png, string name) { _images.Add(new JsonObject { ["name"] = name, ["bufferView"] = AddBufferView(png, null), ["mimeType"] = "image/png" }); return _images.Count - 1; }
    public int AddSampler(int magFilter, int minFilter, int wrapS, int wrapT) => Add(_samplers, new JsonObject { ["magFilter"] = magFilter, ["minFilter"] = minFilter, ["wrapS"] = wrapS, ["wrapT"] = wrapT });
    public int AddTexture(int image, int sampler) => Add(_textures, new JsonObject { ["sampler"] = sampler, ["source"] = image });
    public int AddMaterial(JsonObject material) => Add(_materials, material);
    public int AddMesh(JsonObject mesh) => Add(_meshes, mesh);
    public int AddNode(JsonObject node) => Add(_nodes, node);
    /// <summary>
    /// Returns the stored node itself, so changes made after adding it, such as children, appear in
    /// the output.
    /// </summary>
    public JsonObject Node(int index) => _nodes[index]!.AsObject();
    public int AddCamera(JsonObject camera) => Add(_cameras, camera);
    public int AddAnimation(JsonObject animation) => Add(_animations, animation);
    /// <summary>
    /// Adding a light also records the extension name. Lights are written under the root extensions
    /// object, not as a top-level array.
    /// </summary>
    public int AddLight(JsonObject light) { UseExtension("KHR_lights_punctual"); return Add(_lights, light); }
    public void UseExtension(string name) => _extensionsUsed.Add(name);

    public byte[] ToGlb(IEnumerable<int> roots, JsonObject? sceneExtras = null)
    {
        // The roots become the node list of the single scene, which is then marked as the default
        // scene.
        JsonObject scene = new() { ["nodes"] = new JsonArray(roots.Select(r => (JsonNode)r).ToArray()) };
        if (sceneExtras != null) scene["extras"] = sceneExtras;
        JsonObject gltf = new()
        {
            ["asset"] = new JsonObject { ["version"] = "2.0", ["generator"] = "dradalia DRADALIA.Rom" }
        };
        if (_extensionsUsed.Count > 0) gltf["extensionsUsed"] = new JsonArray(_extensionsUsed.Select(e => (JsonNode)e).ToArray());
        if (_lights.Count > 0) gltf["extensions"] = new JsonObject { ["KHR_lights_punctual"] = new JsonObject { ["lights"] = _lights } };
        gltf["scene"] = 0;
        gltf["scenes"] = new JsonArray(scene);
        // Arrays with no entries are left out of the JSON entirely.
        foreach ((string name, JsonArray items) in new[]
        {
            ("nodes", _nodes), ("meshes", _meshes), ("materials", _materials), ("textures", _textures), ("images", _images), ("samplers", _samplers), ("cameras", _cameras), ("animations", _animations), ("accessors", _accessors), ("bufferViews", _bufferViews)
        }) if (items.Count > 0) gltf[name] = items;
        // A single buffer with no uri, which GLB reads as its BIN chunk. It is left out when no
        // data was added.
        if (_buffer.Length > 0) gltf["buffers"] = new JsonArray(new JsonObject { ["byteLength"] = _buffer.Length });

        byte[] json = Encoding.UTF8.GetBytes(gltf.ToJsonString());
        // Both chunk lengths are rounded up to a multiple of 4. For example, 101 bytes of JSON
        // gives a chunk length of 104.
        int jsonLength = Align4(json.Length), binLength = Align4((int)_buffer.Length);
        // 12-byte file header, plus an 8-byte JSON chunk header and the padded JSON, plus an
        // 8-byte header and the padded data when a BIN chunk exists.
        int total = 12 + 8 + jsonLength + (binLength > 0 ? 8 + binLength : 0);
        byte[] glb = new byte[total];
        Span<byte> span = glb;
        // The GLB magic "glTF" and container version 2, followed by the total file length.
        BinaryPrimitives.WriteUInt32LittleEndian(span, 0x46546C67);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], 2);
        BinaryPrimitives.WriteInt32LittleEndian(span[8..], total);
        BinaryPrimitives.WriteInt32LittleEndian(span[12..], jsonLength);
        // Chunk type JSON.
        BinaryPrimitives.WriteUInt32LittleEndian(span[16..], 0x4E4F534A);
        json.CopyTo(span[20..]);
        // JSON padding must be spaces. BIN padding stays zero because the new array starts zeroed.
        span[(20 + json.Length)..(20 + jsonLength)].Fill((byte)' ');
        if (binLength > 0)
        {
            int offset = 20 + jsonLength;
            BinaryPrimitives.WriteInt32LittleEndian(span[offset..], binLength);
            // Chunk type BIN.
            BinaryPrimitives.WriteUInt32LittleEndian(span[(offset + 4)..], 0x004E4942);
            // GetBuffer can return an array longer than the data, so only Length bytes are copied.
            _buffer.GetBuffer().AsSpan(0, (int)_buffer.Length).CopyTo(span[(offset + 8)..]);
        }
        return glb;
    }

    int AddAccessor(byte[] data, int componentType, int count, string type, int? target, JsonArray? min = null, JsonArray? max = null)
    {
        JsonObject accessor = new()
        {
            ["bufferView"] = AddBufferView(data, target), ["componentType"] = componentType, ["count"] = count, ["type"] = type
        };
        if (min != null) accessor["min"] = min;
        if (max != null) accessor["max"] = max;
        return Add(_accessors, accessor);
    }

    int AddBufferView(byte[] data, int? target)
    {
        while (_buffer.Length % 4 != 0) _buffer.WriteByte(0);
        JsonObject view = new() { ["buffer"] = 0, ["byteOffset"] = _buffer.Length, ["byteLength"] = data.Length };
        if (target is int value) view["target"] = value;
        _buffer.Write(data);
        return Add(_bufferViews, view);
    }

    /// <summary>
    /// Converts a sequence of floats into little-endian bytes, 4 bytes per value.
    /// </summary>
    static byte[] Floats(IEnumerable<float> values)
    {
        float[] array = values.ToArray();
        byte[] data = new byte[array.Length * 4];
        for (int i = 0; i < array.Length; i++) BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(i * 4), array[i]);
        return data;
    }
    /// <summary>
    /// Appends the node and returns its index.
    /// </summary>
    static int Add(JsonArray array, JsonNode node) { array.Add(node); return array.Count - 1; }
    /// <summary>
    /// Rounds up to a multiple of 4, since + binds tighter than &amp;. For example, 101 becomes
    /// 104, and 104 stays 104.
    /// </summary>
    static int Align4(int n) => n + 3 & ~3;
}
