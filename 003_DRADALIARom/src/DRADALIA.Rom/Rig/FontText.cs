/*
 * Converts between text and one-byte font codes, where 0x0F is a space, 0x10–0x19 are digits and
 * 0x1A–0x33 are A–Z. Encode zero-pads to a fixed length, which Decode treats as the end.
 */
using System.Text;

namespace DRADALIA.Rom.Rig;

public static class FontText
{
    public static string Decode(ReadOnlySpan<byte> codes) {
        var s = new StringBuilder();
        foreach (var code in codes) {
            // A zero byte ends the text, so Encode's trailing padding is dropped.
            if (code == 0) break;

            // For example, 0x1C gives 'A' + 2 = 'C'; unmapped codes show as '?'.
            s.Append(code switch {
                0x0F                  => ' ',
                >= 0x10 and <= 0x19   => (char)('0' + (code - 0x10)),
                >= 0x1A and <= 0x33   => (char)('A' + (code - 0x1A)),
                _                     => '?'
            });
        }

        return s.ToString();
    }

    public static byte[] Encode(string text, int length) {
        if (text.Length > length) throw new ArgumentException($"\"{text}\" is longer than {length}.", nameof(text));

        var bytes = new byte[length];
        for (var i = 0; i < text.Length; i++) {
            // Lowercase input is upper-cased first, so decoding returns uppercase.
            var c = char.ToUpperInvariant(text[i]);
            bytes[i] = c switch {
                >= 'A' and <= 'Z' => (byte)(0x1A + (c - 'A')),
                >= '0' and <= '9' => (byte)(0x10 + (c - '0')),
                ' '               => 0x0F,
                _                 => throw new ArgumentException($"The N64 font has no '{text[i]}'.", nameof(text))
            };
        }

        return bytes;
    }
}
