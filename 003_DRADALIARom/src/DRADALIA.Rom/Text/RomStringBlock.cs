/*
 * Read unpacks a ROM string table and splits it into deciphered strings by chaining Decompress and
 * Split. The packed bytes are unpacked into a buffer sized by their own prefix, then walked as
 * length-prefixed strings. Any size mismatch throws rather than returning partial text.
 */
using System.Buffers.Binary;
using System.IO;
using DRADALIA.Rom.Compression;

namespace DRADALIA.Rom.Text;

/// <summary>The game keeps its strings in blocks: a big-endian <c>u16</c> unpacked length, then LZO1x-packed bytes that hold a <c>u16</c> count of strings. Each
/// string is preceded by a byte length and enciphered under the ROM string seeds.</summary>
public static class RomStringBlock
{
   public static IReadOnlyList<string> Read(RomImage rom, RomStringTable table) => Split(Decompress(rom, table));

   public static byte[] Decompress(RomImage rom, RomStringTable table) => Decompress(rom.Table(table));

   public static byte[] Decompress(ReadOnlySpan<byte> block)
   {
      if (block.Length < 2)
         throw new InvalidDataException("String block is too short for its size prefix.");

      // The prefix fixes the output size exactly, so a block unpacks to at most 65535 bytes.
      var output = new byte[BinaryPrimitives.ReadUInt16BigEndian(block)];
      var result = Lzo1x.Decompress(block[2..], output);

      // Checking the written count catches packed data that stops short of the size the prefix
      // promises.
      if (result.BytesWritten != output.Length)
         throw new DecompressionException($"String block decompressed to {result.BytesWritten} bytes, but its prefix says {output.Length}.");

      return output;
   }

   public static IReadOnlyList<string> Split(ReadOnlySpan<byte> payload)
   {
      if (payload.Length < 2)
         throw new InvalidDataException("String payload is too short for its count.");

      var count = BinaryPrimitives.ReadUInt16BigEndian(payload);
      var strings = new string[count];
      var offset = 2;

      for (var i = 0; i < count; i++)
      {
         // This is checked before the length byte is read, so a count larger than the strings
         // present cannot index past the end.
         if (offset >= payload.Length)
            throw new InvalidDataException($"String {i} of {count} starts past the end of the payload.");

         var length = payload[offset++];

         // For example, in a 10-byte payload at offset 9, a length of 3 exceeds the 1 remaining
         // byte and throws.
         if (length > payload.Length - offset)
            throw new InvalidDataException($"String {i} of {count} runs past the end of the payload.");

         strings[i] = GameText.Decrypt(payload.Slice(offset, length), StringCipher.RomStringSeedA, StringCipher.RomStringSeedB);
         offset += length;
      }

      // Trailing bytes are rejected, so the count must account for the whole payload.
      if (offset != payload.Length)
         throw new InvalidDataException($"{payload.Length - offset} bytes follow the last of {count} strings.");

      return strings;
   }
}
