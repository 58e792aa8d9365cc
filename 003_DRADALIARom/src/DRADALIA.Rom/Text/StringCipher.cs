namespace DRADALIA.Rom.Text;

/// <summary>The cipher the game's text is stored under. A 16-byte key is derived from the two seeds. Each byte is deciphered with three consecutive key bytes, and
/// two of those are then updated from the byte and its position.</summary>
public static class StringCipher
{
   public const byte RomStringSeedA = 16;
   public const ushort RomStringSeedB = 259;

   static ReadOnlySpan<byte> BaseKey => " JESUS IS LORD!\0"u8;

   /// <summary>Deciphers the bytes in place under the key the two seeds derive.</summary>
   public static void Decrypt(Span<byte> data, byte seedA, ushort seedB)
   {
      Span<byte> key = stackalloc byte[16];
      DeriveKey(key, seedA, seedB);

      for (var i = 0; i < data.Length; i++)
      {
         ref var acc0 = ref key[i & 15];
         ref var acc1 = ref key[(i + 1) & 15];
         ref var acc2 = ref key[(i + 2) & 15];

         var x = data[i];

         data[i] = (byte)((x ^ acc2) + acc1 - acc0);
         acc1 = (byte)(acc1 ^ x);
         acc2 = (byte)(acc2 ^ (byte)i);
      }
   }

   static void DeriveKey(Span<byte> key, byte seedA, ushort seedB)
   {
      BaseKey.CopyTo(key);

      var hi = (byte)((seedB >> 8) + seedA ^ 0x80);
      var lo = (byte)((byte)seedB - seedA ^ 0x02);

      for (var i = 0; i < key.Length; i++)
         key[i] = (i & 1) == 0 ? (byte)(lo ^ (byte)(hi + key[i])) : (byte)(hi ^ (byte)(key[i] - lo));
   }
}
