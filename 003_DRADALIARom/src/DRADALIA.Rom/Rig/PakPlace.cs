using System;
using System.Buffers.Binary;
using System.IO;
using System.Numerics;

namespace DRADALIA.Rom.Rig;

/// <summary>
/// A party member's last stop: the place and which way she's looking.
/// </summary>
/// <param name="Facing">Which way he faces: x and y only.</param>
/// <param name="Marks">The record's pair at 0x26 and 0x28: read only when both agree, written to both.</param>
public sealed record PakPlace(
	Vector3 Position,
	Vector2 Facing,
	Vector3 Camera,
	int Row,
	int Column,
	int MapSet,
	int Marks = 0xFFFF)
{
	internal static float ReadFloat(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadSingleBigEndian(b[at..]);
	internal static int ReadWord(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt16BigEndian(b[at..]);

	internal static PakPlace Read(ReadOnlySpan<byte> b)
	{
		int start = ReadWord(b, 0x26), end = ReadWord(b, 0x28);
		if (start != end) throw new InvalidDataException(
			$"The place's marks differ ({start:x4}, {end:x4}), which no save seen has.");
		return new PakPlace(
			new(ReadFloat(b, 0x00), ReadFloat(b, 0x04), ReadFloat(b, 0x08)),
			new(ReadFloat(b, 0x0C), ReadFloat(b, 0x10)),
			new(ReadFloat(b, 0x14), ReadFloat(b, 0x18), ReadFloat(b, 0x1C)),
			ReadWord(b, 0x20), ReadWord(b, 0x22), ReadWord(b, 0x24), start);
	}

	internal void Write(Span<byte> b)
	{
		float[] f = [Position.X, Position.Y, Position.Z, Facing.X, Facing.Y,
			Camera.X, Camera.Y, Camera.Z];
		for (var i = 0; i < f.Length; i++) BinaryPrimitives.WriteSingleBigEndian(b[(4 * i)..], f[i]);
		int[] w = [Row, Column, MapSet, Marks, Marks];
		for (var i = 0; i < w.Length; i++)
			BinaryPrimitives.WriteUInt16BigEndian(b[(0x20 + 2 * i)..], (ushort)w[i]);
	}
}
