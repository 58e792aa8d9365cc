/*
 * Turns byte fields into strings. Field reads Latin-1 up to the first zero byte, or the whole span
 * if there is none. Decrypt hands a copy to StringCipher.Decrypt, then reads it the same way.
 */
using System.Text;

namespace DRADALIA.Rom.Text;

public static class GameText
{
    public static string Field(ReadOnlySpan<byte> field)
    {
        int end = field.IndexOf((byte)0);
        return Encoding.Latin1.GetString(end < 0 ? field : field[..end]);
    }

    public static string Decrypt(ReadOnlySpan<byte> encrypted, byte seedA, ushort seedB)
    {
        Span<byte> buffer = encrypted.Length <= 256 ? stackalloc byte[encrypted.Length] : new byte[encrypted.Length];
        encrypted.CopyTo(buffer);
        StringCipher.Decrypt(buffer, seedA, seedB);
        return Field(buffer);
    }
}
