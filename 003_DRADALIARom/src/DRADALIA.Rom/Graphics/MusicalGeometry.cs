/*
 * Parses three big-endian binary record kinds and throws InvalidDataException on any layout they
 * don't expect. Borg1Texture checks its header, places each mip level directly after the previous
 * one, checks where the palette sits and how long the record is, and decodes a chosen level to
 * RGBA only when asked. Borg2Geometry checks that its header offsets form a fixed chain: bounding
 * boxes, vertices, display-list code, address table, then materials. It then runs each mesh's
 * display list through F3dex2 with the vertex and bounding-box blocks bound to segments, and
 * merges equal vertices into indexed meshes. Borg3Camera reads four floats from a fixed 48-byte
 * record.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace DRADALIA.Rom.Graphics;

/// <summary>
/// Type 1: a texture with its mip levels and, for colour-indexed formats, its palette.
/// </summary>
public sealed class Borg1Texture
{
  public const int HeaderSize = 0x18;
  /// <summary>
  /// A row is never shorter than 8 bytes; at 4 bits per texel, a 8-wide level needs 4 bytes and is
  /// padded to 8.
  /// </summary>
  private const int MinRowBytes = 8;

  /// <summary>
  /// Parse stores the caller's array itself, so Decode reads level and palette bytes from it by
  /// offset at decode time.
  /// </summary>
  private readonly byte[] _data;
  /// <summary>
  /// Holds Lods + 1 entries, with index 0 the full-size level.
  /// </summary>
  private readonly LevelLayout[] _levels;

  private Borg1Texture(
    byte[] data, Borg1Format format, Borg1Flags flags, int width, int height, int lods, byte move,
    int paletteOffset, LevelLayout[] levels)
  {
    _data = data;
    Format = format;
    Flags = flags;
    Width = width;
    Height = height;
    Lods = lods;
    Move = move;
    PaletteOffset = paletteOffset;
    _levels = levels;
  }

  public Borg1Format Format { get; }

  public Borg1Flags Flags { get; }

  public int Width { get; }

  public int Height { get; }

  /// <summary>Header 0x06: the number of mip levels after the full-size one.</summary>
  public int Lods { get; }

  public byte Move { get; }

  /// <summary>Header 0x10: where the palette starts, or 0 for a format without one.</summary>
  public int PaletteOffset { get; }

  public int LevelCount => _levels.Length;

  public TexelFormat TexelFormat => ToTexelFormat(Format);

  /// <summary>
  /// A level outside 0..LevelCount-1 throws from the array index.
  /// </summary>
  public (int Width, int Height) LevelSize(int level) => (_levels[level].Width, _levels[level].Height);

  public static Borg1Texture Parse(byte[] data)
  {
    if (data.Length < HeaderSize)
      throw new InvalidDataException($"A Borg1 is at least 0x{HeaderSize:X} bytes, not {data.Length}.");
    Span<byte> header = data.AsSpan();
    Borg1Format format = (Borg1Format) BinaryPrimitives.ReadUInt16BigEndian(header);
    Borg1Flags flags = (Borg1Flags) BinaryPrimitives.ReadUInt16BigEndian(header[2..]);
    int width = header[4];
    int height = header[5];
    int lods = header[6];
    byte move = header[7];
    uint displayList = BinaryPrimitives.ReadUInt32BigEndian(header[8..]);
    uint bitmap = BinaryPrimitives.ReadUInt32BigEndian(header[12..]);
    uint palette = BinaryPrimitives.ReadUInt32BigEndian(header[16..]);
    if (!Enum.IsDefined(format))
      throw new InvalidDataException($"Unknown Borg1 format {(ushort) format}.");
    // Both checks pin the layout the level loop relies on: the loop starts at HeaderSize and never
    // follows a display list.
    if (displayList != 0)
      throw new InvalidDataException("Borg1 textures with their own display list aren't supported (none are known).");
    if (bitmap != HeaderSize)
      throw new InvalidDataException($"The bitmap is at 0x{bitmap:X}, not straight after the header.");
    if (width == 0 || height == 0)
      throw new InvalidDataException($"Empty {width}x{height} texture.");

    TexelFormat texelFormat = ToTexelFormat(format);
    LevelLayout[] levels = new LevelLayout[lods + 1];
    int offset = HeaderSize;
    int levelWidth = width;
    int levelHeight = height;
    for (int level = 0; level < levels.Length; level++)
    {
      // Each level's stride is its own width times bits per texel over 8, raised to MinRowBytes.
      int stride = Math.Max(MinRowBytes, levelWidth * TexelFormats.BitsPerTexel(texelFormat) / 8);
      levels[level] = new LevelLayout(levelWidth, levelHeight, offset, stride);
      // Levels are stacked back to back, so after the loop offset is the first byte past the last
      // level, where a palette must start.
      offset += stride * levelHeight;
      levelWidth = Half(levelWidth);
      levelHeight = Half(levelHeight);
      // Only a level that will still be laid out must have nonzero sides. For 8x2 with 2 lods:
      // level 1 is 4x1, then halving gives 2x0 with a level still to go, so it throws; with 1 lod
      // the zero after the last level is ignored.
      if (level < levels.Length - 1 && (levelWidth == 0 || levelHeight == 0))
        throw new InvalidDataException($"A {width}x{height} texture can't have {lods} mip levels.");
    }

    // PaletteSize counts entries, and each entry is 2 bytes in the size sum below.
    int paletteSize = TexelFormats.PaletteSize(texelFormat);
    // A format without a palette must store offset 0; one with a palette must store it right after
    // the last level.
    if (paletteSize == 0 ? palette != 0 : palette != offset)
      throw new InvalidDataException(
        $"The palette is at 0x{palette:X}; expected 0x{(paletteSize == 0 ? 0 : offset):X}.");
    int end = offset + paletteSize * 2;
    // Up to 7 trailing bytes are tolerated: with end 0x218, lengths 0x218 through 0x21F pass,
    // while shorter or longer ones throw.
    if (data.Length < end || data.Length - end >= 8)
      throw new InvalidDataException(
        $"A {width}x{height} {format} with {lods} mips is 0x{end:X} bytes, but the Borg is 0x{data.Length:X}.");

    // Because of the check above, PaletteOffset is 0 exactly when the format has no palette, which
    // Decode relies on.
    return new Borg1Texture(data, format, flags, width, height, lods, move, (int) palette, levels);
  }

  /// <summary>
  /// The public overload always passes tmemInterleaved as true; only callers inside the assembly
  /// can choose false.
  /// </summary>
  public RgbaImage Decode(int level = 0) => Decode(level, true);

  internal RgbaImage Decode(int level, bool tmemInterleaved)
  {
    LevelLayout layout = _levels[level];
    ushort[] palette = PaletteOffset == 0
      ? Array.Empty<ushort>()
      : Texels.ReadPalette(_data.AsSpan(PaletteOffset), TexelFormats.PaletteSize(TexelFormat));
    // The slice covers exactly Stride * Height bytes of this level, so a row's padding bytes are
    // passed along with the stride.
    return Texels.Decode(
      TexelFormat, _data.AsSpan(layout.Offset, layout.Stride * layout.Height), layout.Width, layout.Height,
      layout.Stride, palette, tmemInterleaved);
  }

  public static TexelFormat ToTexelFormat(Borg1Format format) => format switch
  {
    Borg1Format.Rgba16 => TexelFormat.Rgba16,
    Borg1Format.Ia16 => TexelFormat.Ia16,
    Borg1Format.Ci8 => TexelFormat.Ci8,
    Borg1Format.Ia8 => TexelFormat.Ia8,
    Borg1Format.I8 => TexelFormat.I8,
    Borg1Format.Ci4 => TexelFormat.Ci4,
    Borg1Format.Ia4 => TexelFormat.Ia4,
    Borg1Format.I4 => TexelFormat.I4,
    Borg1Format.Rgba32 => TexelFormat.Rgba32,
    _ => throw new ArgumentOutOfRangeException(nameof(format)),
  };

  /// <summary>Halves a mip dimension, rounding an odd result other than 1 down to an even one.</summary>
  private static int Half(int x)
  {
    // For example, 12 gives 6; 6 gives 3, rounded to 2; 2 gives 1, kept; 1 gives 0.
    int half = x >> 1;
    return half != 1 && (half & 1) == 1 ? half - 1 : half;
  }

  private readonly record struct LevelLayout(int Width, int Height, int Offset, int Stride);
}

/// <summary>
/// One mesh of a <see cref="Borg2Geometry"/>: its material record, bounding box and indexed triangles.
/// </summary>
public sealed record Borg2Mesh(
  Borg2MaterialFlags Flags,
  System.Numerics.Vector4 Tint,
  N64Vertex[] BoundingBox,
  N64Vertex[] Vertices,
  int[] Indices)
{
  /// <summary>
  /// Index writes three entries per triangle, so the division has no remainder.
  /// </summary>
  public int TriangleCount => Indices.Length / 3;
}

/// <summary>
/// Type 2: a scene of triangle meshes, one display list, bounding box and material record per mesh.
/// </summary>
public sealed class Borg2Geometry
{
  public const int HeaderSize = 0x50;
  public const int TextureScale = 32768;
  private const int BoundingBoxVertices = 8;
  private const int MaterialSize = 0x14;
  /// <summary>
  /// Parse hands the vertex block and the bounding-box block to F3dex2.Run under these two segment
  /// numbers.
  /// </summary>
  private const int VertexSegment = 10;
  private const int BoundingBoxSegment = 14;
  /// <summary>
  /// Each vertex record is 16 bytes, in the vertex block and in the bounding boxes alike.
  /// </summary>
  private const int VertexSize = 16;

  private Borg2Geometry(
    float alpha, float scale, System.Numerics.Vector3 position, System.Numerics.Vector3 rotation,
    uint unknown24, uint unknown28, N64Vertex[] vertices, Borg2Mesh[] meshes)
  {
    Alpha = alpha;
    Scale = scale;
    Position = position;
    Rotation = rotation;
    Unknown24 = unknown24;
    Unknown28 = unknown28;
    Vertices = vertices;
    Meshes = meshes;
  }

  /// <summary>Header 0x00.</summary>
  public float Alpha { get; }

  /// <summary>Header 0x08.</summary>
  public float Scale { get; }

  /// <summary>Header 0x0c..0x18.</summary>
  public System.Numerics.Vector3 Position { get; }

  /// <summary>Header 0x18..0x24.</summary>
  public System.Numerics.Vector3 Rotation { get; }

  /// <summary>Header 0x24: <c>0xffffffff</c>, or a locator index.</summary>
  public uint Unknown24 { get; }

  /// <summary>The locator in the low byte of <see cref="Unknown24"/>, or <c>null</c> for no locator.</summary>
  public int? Locator => Unknown24 == uint.MaxValue ? null : (int) (Unknown24 & 0xff);

  /// <summary>Header 0x28.</summary>
  public uint Unknown28 { get; }

  /// <summary>The file's geometry vertices.</summary>
  public IReadOnlyList<N64Vertex> Vertices { get; }

  public IReadOnlyList<Borg2Mesh> Meshes { get; }

  public static Borg2Geometry Parse(byte[] data)
  {
    if (data.Length < HeaderSize)
      throw new InvalidDataException($"A Borg2 is at least 0x{HeaderSize:X} bytes, not {data.Length}.");
    Span<byte> header = data.AsSpan();
    float alpha = Be.F32(header, 0x00);
    // This count is read signed so the negative check below can catch it; the offsets are read
    // unsigned and cast.
    int displayListCount = BinaryPrimitives.ReadInt32BigEndian(header[0x04..]);
    float scale = Be.F32(header, 0x08);
    System.Numerics.Vector3 position = new(Be.F32(header, 0x0c), Be.F32(header, 0x10), Be.F32(header, 0x14));
    System.Numerics.Vector3 rotation = new(Be.F32(header, 0x18), Be.F32(header, 0x1c), Be.F32(header, 0x20));
    uint unknown24 = BinaryPrimitives.ReadUInt32BigEndian(header[0x24..]);
    uint unknown28 = BinaryPrimitives.ReadUInt32BigEndian(header[0x28..]);
    int displayLists = (int) BinaryPrimitives.ReadUInt32BigEndian(header[0x2c..]);
    int boundingBoxes = (int) BinaryPrimitives.ReadUInt32BigEndian(header[0x30..]);
    int vertices = (int) BinaryPrimitives.ReadUInt32BigEndian(header[0x34..]);
    int vertexFrames = (int) BinaryPrimitives.ReadUInt32BigEndian(header[0x38..]);
    int materials = (int) BinaryPrimitives.ReadUInt32BigEndian(header[0x40..]);
    if (displayListCount < 0)
      throw new InvalidDataException($"Negative display-list count {displayListCount}.");
    // This checks the words at 0x3c, 0x44, 0x48 and 0x4c; 0x40 is the materials offset.
    for (int at = 0x3c; at < HeaderSize; at += 4)
      if (at != 0x40 && BinaryPrimitives.ReadUInt32BigEndian(header[at..]) != 0)
        throw new InvalidDataException($"The header word at 0x{at:X} isn't 0; nothing is known to use it.");

    // With 2 meshes, the boxes start at 0x50 and the vertices must start at 0x50 + 2 * 8 * 16 =
    // 0x150.
    Be.Expect("Borg2", "bounding boxes", boundingBoxes, HeaderSize);
    Be.Expect("Borg2", "vertices", vertices, boundingBoxes + displayListCount * BoundingBoxVertices * VertexSize);
    // The vertex block ends here, and the first display list must start exactly at this point.
    int dataEnd = vertices + vertexFrames * VertexSize;
    if (displayLists < dataEnd)
      throw new InvalidDataException($"The display-list table at 0x{displayLists:X} overlaps the vertices.");
    Be.Expect("Borg2", "materials", materials, displayLists + displayListCount * 4);
    // Unlike Borg1, no trailing bytes are allowed: the file must end exactly after the last
    // material.
    if (data.Length != materials + displayListCount * MaterialSize)
      throw new InvalidDataException(
        $"The Borg2 ends at 0x{materials + displayListCount * MaterialSize:X}, not 0x{data.Length:X}.");

    ReadOnlyMemory<byte> file = data.AsMemory();
    // Both segments are slices of the same array, sized to their blocks, so F3dex2 can resolve
    // only addresses inside them.
    Dictionary<int, ReadOnlyMemory<byte>> segments = new()
    {
      [VertexSegment] = file.Slice(vertices, vertexFrames * VertexSize),
      [BoundingBoxSegment] = file.Slice(boundingBoxes, displayListCount * BoundingBoxVertices * VertexSize),
    };
    // fileVertices is the raw vertex block in file order, kept apart from each mesh's merged
    // vertices.
    N64Vertex[] fileVertices = ReadVertices(data.AsSpan(vertices), vertexFrames);

    Borg2Mesh[] meshes = new Borg2Mesh[displayListCount];
    for (int mesh = 0; mesh < displayListCount; mesh++)
    {
      // header spans the whole file, so it also reads the address table and, below, the materials.
      int listAddress = (int) BinaryPrimitives.ReadUInt32BigEndian(header[(displayLists + mesh * 4)..]);
      // Later lists may start anywhere from dataEnd up to the address table, without being checked
      // for order or overlap.
      if (mesh == 0 ? listAddress != dataEnd : listAddress < dataEnd || listAddress >= displayLists)
        throw new InvalidDataException(
          $"Display list {mesh} is at 0x{listAddress:X}, outside 0x{dataEnd:X}-0x{displayLists:X}.");
      // A material is 0x14 bytes: a flags word followed by four floats for the tint.
      Span<byte> material = header[(materials + mesh * MaterialSize)..];
      Borg2MaterialFlags flags = (Borg2MaterialFlags) BinaryPrimitives.ReadUInt32BigEndian(material);
      System.Numerics.Vector4 tint = new(Be.F32(material, 4), Be.F32(material, 8), Be.F32(material, 12), Be.F32(material, 16));
      N64Vertex[] boundingBox = ReadVertices(data.AsSpan(boundingBoxes + mesh * BoundingBoxVertices * VertexSize), BoundingBoxVertices);

      // F3dex2 is given only the bytes before the address table, so display-list code is
      // interpreted only up to that point.
      List<N64Triangle> expanded = F3dex2.Run(data.AsSpan(0, displayLists), listAddress, segments, TextureScale);
      (N64Vertex[] geometry, int[] indices) = Index(expanded, lit: !flags.HasFlag(Borg2MaterialFlags.Unlit));
      meshes[mesh] = new Borg2Mesh(flags, tint, boundingBox, geometry, indices);
    }

    return new Borg2Geometry(alpha, scale, position, rotation, unknown24, unknown28, fileVertices, meshes);
  }

  /// <summary>
  /// Shares equal vertices between the triangles; for an unlit mesh the pair flag is cleared first.
  /// </summary>
  private static (N64Vertex[] vertices, int[] indices) Index(List<N64Triangle> triangles, bool lit)
  {
    List<N64Vertex> vertices = new();
    // Vertices are merged by N64Vertex equality: two triangles sharing an edge give 6 indices but
    // only 4 vertices.
    Dictionary<N64Vertex, int> lookup = new();
    int[] indices = new int[triangles.Count * 3];
    int at = 0;
    foreach (N64Triangle triangle in triangles)
    {
      indices[at++] = Vertex(triangle.A);
      indices[at++] = Vertex(triangle.B);
      indices[at++] = Vertex(triangle.C);
    }

    return (vertices.ToArray(), indices);

    int Vertex(N64Vertex v)
    {
      // Clearing SecondOfPair before the lookup lets unlit vertices that differ only in that flag
      // merge into one.
      if (!lit)
        v = v with { SecondOfPair = false };
      if (!lookup.TryGetValue(v, out int index))
      {
        index = vertices.Count;
        lookup.Add(v, index);
        vertices.Add(v);
      }
      return index;
    }
  }

  /// <summary>
  /// Reads count consecutive 16-byte records from the start of the span.
  /// </summary>
  private static N64Vertex[] ReadVertices(ReadOnlySpan<byte> data, int count)
  {
    N64Vertex[] result = new N64Vertex[count];
    for (int i = 0; i < count; i++)
      result[i] = N64Vertex.Read(data.Slice(i * VertexSize));
    return result;
  }
}

/// <summary>Type 3: a camera's perspective settings.</summary>
public sealed record Borg3Camera(float FieldOfViewY, float Near, float Far, float Aspect)
{
  public const int Size = 48;

  /// <summary>
  /// The record must be exactly 48 bytes, yet only the floats at 4, 8, 12 and 20 are read, into
  /// FieldOfViewY, Near, Far and Aspect in that order.
  /// </summary>
  public static Borg3Camera Parse(byte[] data)
  {
    if (data.Length != Size)
      throw new InvalidDataException($"A Borg3 is 0x{Size:X} bytes, not 0x{data.Length:X}.");
    static float at(int offset, byte[] d) => BinaryPrimitives.ReadSingleBigEndian(d.AsSpan(offset));
    return new Borg3Camera(at(4, data), at(8, data), at(12, data), at(20, data));
  }
}
