using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DRADALIA.Rom.Text;

/// <summary>Readable dialogue text: without the leading line number, with {player} for the name placeholder, and with its escapes resolved.</summary>
internal static partial class DialogueText
{
    public const string Player = "{player}";

    public static string Clean(string text)
    {
        // The anchor strips only a leading number, e.g. "  v0012Hello" becomes "Hello".
        text = LineNumber().Replace(text, "");
        text = NamePlaceholder().Replace(text, Player);
        // Checked after the replacement so full runs of 20 pass, and before unescaping so an
        // escaped # still comes through. A run of 25 leaves 5 marks and throws.
        if (text.Contains('#', StringComparison.Ordinal)) throw new InvalidDataException($"Dialogue text \"{text}\" has a # that isn't a run of 20.");
        return Unescape(text);
    }

    public static string Unescape(string text)
    {
        var result = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '\\')
            {
                result.Append(text[i]);
            }
            else if (i + 1 < text.Length && text[i + 1] == 'n')
            {
                result.Append('\n');
                i++;
            }
            else if (i + 3 < text.Length && text[i + 1] == 'x' && int.TryParse(text.AsSpan(i + 2, 2),
                         NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int value))
            {
                result.Append((char)value);
                // Skips the x and both digits, and the loop's increment passes the last one.
                // "\x41" gives 'A'; two hex digits map 0–255 to the same code point.
                i += 3;
            }
            else
            {
                // A trailing backslash, or a \x without two hex digits after it, ends here.
                throw new InvalidDataException($"Text \"{text}\" has an escape at {i} that isn't \\n or \\xHH.");
            }
        }
        return result.ToString();
    }

    /// <summary>A leading line number: optional spaces, a v and four digits.</summary>
    [GeneratedRegex(@"^ *[vV][0-9]{4}")]
    private static partial Regex LineNumber();

    /// <summary>A run of twenty # marks, where the game puts the player's name.</summary>
    [GeneratedRegex("#{20}")]
    private static partial Regex NamePlaceholder();
}
