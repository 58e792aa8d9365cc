using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace DRADALIA.Plugins.Assets;

/// <summary>A binary glTF a plugin carries, opened far enough to walk the
/// scene an editor draws and read its accessors back out.</summary>
/// <remarks>
/// GLB is a twelve-byte header - the magic and its own length - and then
/// chunks: JSON, and the binary the accessors and buffer views point into. Only
/// what an editor walks is read out of it.
/// </remarks>
public sealed class GlbReader : IDisposable
{
    private const uint Magic = 0x4654_6C67; // "glTF"
    private const int JsonLengthOffset = 12;
    private const int JsonOffset = 20;  // 12 of header, then the JSON chunk's length and tag
    private const int ChunkHeader = 8;  // another length and the next tag
    private const int Float = 5126;
    private const int UnsignedByte = 5121;
    private const int UnsignedShort = 5123;
    private const int UnsignedInt = 5125;

    private readonly byte[] _glb;
    private readonly JsonDocument _json;
    private readonly int _bin;

    private GlbReader(byte[] glb, JsonDocument json, int bin)
    {
        _glb = glb;
        _json = json;
        _bin = bin;
    }

    /// <summary>Open a GLB held whole - a model visual, a level descriptor.</summary>
    public static GlbReader Parse(byte[] glb)
    {
        // At least 20 bytes are needed before the JSON length at offset 12 can be read.
        if (glb.Length < JsonOffset || BinaryPrimitives.ReadUInt32LittleEndian(glb) != Magic)
            throw new InvalidDataException("Not a binary glTF file.");
        var jsonLength = BinaryPrimitives.ReadInt32LittleEndian(glb.AsSpan(JsonLengthOffset));
        if (jsonLength < 0 || JsonOffset + jsonLength > glb.Length)
            throw new InvalidDataException("The glTF's JSON chunk runs past its end.");
        var json = JsonDocument.Parse(glb.AsMemory(JsonOffset, jsonLength));
        // The binary data starts past the JSON and the next chunk's 8-byte header. A 100-byte JSON
        // puts it at 128. That chunk's own length and tag are not read.
        return new GlbReader(glb, json, JsonOffset + jsonLength + ChunkHeader);
    }

    /// <summary>The JSON part's document.</summary>
    public JsonElement Root => _json.RootElement;

    /// <summary>Whether the file carries a binary chunk at all.</summary>
    public bool HasBinaryChunk => _glb.Length > _bin - ChunkHeader;

    /// <summary>The scene to draw: the file's own default if it names one, the
    /// first otherwise, or nothing if the file has no scenes.</summary>
    public JsonElement? Scene
    {
        get
        {
            // No scenes, or an empty array, gives null rather than an index error.
            if (!Root.TryGetProperty("scenes", out var scenes) || scenes.GetArrayLength() == 0) return null;
            var chosen = Root.TryGetProperty("scene", out var given) ? given.GetInt32() : 0;
            return scenes[chosen];
        }
    }

    /// <summary>An accessor's values, every component of every element.</summary>
    public float[] Floats(int accessorIndex)
    {
        var accessor = Root.GetProperty("accessors")[accessorIndex];
        // Only float components are accepted, so integer accessors are rejected here, even
        // normalized ones.
        if (accessor.GetProperty("componentType").GetInt32() != Float)
            throw new InvalidDataException("The importer's accessors are floats.");
        var type = accessor.GetProperty("type").GetString();
        var components = type switch
        {
            "SCALAR" => 1,
            "VEC2" => 2,
            "VEC3" => 3,
            "VEC4" => 4,
            _ => throw new InvalidDataException($"Unexpected accessor type {type}.")
        };
        var count = accessor.GetProperty("count").GetInt32();
        // With no byteStride, elements sit back to back at 4 bytes per component.
        var (start, stride) = Locate(accessor, 4 * components, count);
        var values = new float[count * components];
        for (var i = 0; i < count; i++)
            for (var c = 0; c < components; c++)
                values[i * components + c] = BinaryPrimitives.ReadSingleLittleEndian(_glb.AsSpan(start + i * stride + 4 * c));
        return values;
    }

    /// <summary>An accessor's values as unsigned integers - triangle indices.</summary>
    public int[] Indices(int accessorIndex)
    {
        var accessor = Root.GetProperty("accessors")[accessorIndex];
        var componentType = accessor.GetProperty("componentType").GetInt32();
        var size = componentType switch
        {
            UnsignedByte => 1,
            UnsignedShort => 2,
            UnsignedInt => 4,
            _ => throw new InvalidDataException($"Unexpected index type {componentType}.")
        };
        var count = accessor.GetProperty("count").GetInt32();
        // Indices are whole elements of one component, so the element size is the component size.
        var (start, stride) = Locate(accessor, size, count);
        var values = new int[count];
        for (var i = 0; i < values.Length; i++)
        {
            var at = _glb.AsSpan(start + i * stride);
            values[i] = size switch
            {
                1 => at[0],
                2 => BinaryPrimitives.ReadUInt16LittleEndian(at),
                _ => (int)BinaryPrimitives.ReadUInt32LittleEndian(at)
            };
        }
        return values;
    }

    private (int Start, int Stride) Locate(JsonElement accessor, int packed, int count)
    {
        var view = Root.GetProperty("bufferViews")[accessor.GetProperty("bufferView").GetInt32()];
        var viewOffset = view.TryGetProperty("byteOffset", out var o) ? o.GetInt32() : 0;
        var accessorOffset = accessor.TryGetProperty("byteOffset", out var a) ? a.GetInt32() : 0;
        // An absent stride means tightly packed data, one element straight after another.
        var stride = view.TryGetProperty("byteStride", out var s) ? s.GetInt32() : packed;
        if (count < 0 || viewOffset < 0 || accessorOffset < 0 || stride <= 0)
            throw new InvalidDataException("The glTF's accessor has a negative count, offset or stride.");
        // The sum is taken in long so large offsets cannot wrap before the bounds check.
        var start = (long)_bin + viewOffset + accessorOffset;
        // Only the last element's end must fit. Four 12-byte elements at stride 12 end at start +
        // 48. A zero count skips the check, and the callers' loops then read nothing.
        if (count > 0 && start + (long)(count - 1) * stride + packed > _glb.Length)
            throw new InvalidDataException("The glTF's accessor runs past its binary chunk.");
        return ((int)start, stride);
    }

    /// <summary>Release the JSON document.</summary>
    public void Dispose() => _json.Dispose();
}
