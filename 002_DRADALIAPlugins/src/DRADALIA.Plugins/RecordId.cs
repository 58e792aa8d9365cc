/*
 * Builds, validates and prints record identities of the form namespace:type/key. Hex and Decimal
 * build base-namespace IDs after checking the type's key kind from RecordTypes. TryParse splits
 * text at the colon and first following slash and returns the first failing rule as a message,
 * while CheckKey applies the key-spelling rules. The private constructor is reached only after
 * these checks. ToString rejoins the three parts, so a parsed ID prints back as its input text.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace DRADALIA.Plugins;

/// <summary>
/// A record's identity: <c>namespace:type/key</c>.
/// </summary>
/// <remarks>
/// The namespace keeps two authors' records from colliding. Base-game records live in
/// <see cref="BaseNamespace"/>. A nested record's key is its parent's key and then its own
/// decimal index, joined with <c>/</c>. In the base namespace a key is either a decimal or
/// <c>0x</c> followed by four uppercase hex digits. <see cref="RecordTypeInfo.Key"/> decides
/// which spelling a type takes.
/// </remarks>
public readonly record struct RecordId
{
    /// <summary>
    /// Hex and Decimal always assign this namespace, and only in it does CheckKey require hex or
    /// decimal key spelling.
    /// </summary>
    public const string BaseNamespace = "aidyn";

    private readonly string namespaceName;

    private readonly string type;

    private readonly string key;

    private RecordId(string ns, string type, string key)
    {
        namespaceName = ns;
        this.type = type;
        this.key = key;
    }

    public string Namespace => namespaceName;

    public string Type => type;

    public string Key => key;

    public override string ToString() => $"{Namespace}:{Type}/{Key}";

    /// <summary>
    /// A base-game record whose key is a u16, written in hex. A nested record passes its
    /// parent's key and then its own index.
    /// </summary>
    public static RecordId Hex(string type, int value, params int[] nested)
    {
        // Accepts 0 through 65535, so the X4 format below always yields exactly four digits.
        if (value is < 0 or > 0xFFFF)
        {
            throw new ArgumentOutOfRangeException(nameof(value), value, "Base-game hex keys are u16.");
        }

        KeyKind kind = RecordTypes.Info(type).Key;
        // A nested kind needs exactly one nested index, a decimal kind is rejected outright, and
        // any other kind must pass none.
        if (kind is KeyKind.Nested ? nested.Length != 1 : kind is KeyKind.Decimal || nested.Length != 0)
        {
            throw new ArgumentException($"A {type} record is keyed by {Spelling(kind)}.", nameof(type));
        }

        // With value 26 and nested [3], Base produces the key 0x001A/3.
        return Base(type, "0x" + value.ToString("X4", CultureInfo.InvariantCulture), nested);
    }

    /// <summary>
    /// A base-game record whose key is a decimal.
    /// </summary>
    public static RecordId Decimal(string type, int value)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(value);

        KeyKind kind = RecordTypes.Info(type).Key;
        if (kind is not KeyKind.Decimal)
        {
            throw new ArgumentException($"A {type} record is keyed by {Spelling(kind)}.", nameof(type));
        }

        // No nested indices are passed, so the key is the bare decimal: 42 stays 42.
        return Base(type, value.ToString(CultureInfo.InvariantCulture), []);
    }

    private static RecordId Base(string type, string key, int[] nested)
    {
        // Each index is appended in order after a slash, and a negative index throws before the
        // record is built.
        foreach (var n in nested)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(n);
            key += "/" + n.ToString(CultureInfo.InvariantCulture);
        }

        return new RecordId(BaseNamespace, type, key);
    }

    /// <summary>
    /// Supplies the wording for the errors thrown by Hex and Decimal. The fallback arm covers any
    /// unlisted kind, including Nested.
    /// </summary>
    private static string Spelling(KeyKind kind) => kind switch
    {
        KeyKind.Db => "its u16 ItemID, 0xHHHH",
        KeyKind.Borg => "its archive index, 0xHHHH",
        KeyKind.Decimal => "a decimal index",
        _ => "its parent's 0xHHHH then its decimal index",
    };

    /// <summary>Parses and validates an ID.</summary>
    public static RecordId Parse(string text)
    {
        if (TryParse(text, out RecordId id, out var error))
        {
            return id;
        }

        throw new FormatException($"\"{text}\" isn't a record ID: {error}.");
    }

    public static bool TryParse(string text, out RecordId id) => TryParse(text, out id, out _);

    public static bool TryParse(string text, out RecordId id, [NotNullWhen(false)] out string? error)
    {
        // Assigned first so that every false return leaves id at its default.
        id = default;

        if (text is null)
        {
            error = "it's null";
            return false;
        }

        var namespaceEnd = text.IndexOf(':', StringComparison.Ordinal);

        // The type ends at the first slash after the colon, and any later slashes stay in the key,
        // which is how a nested key such as 0x001A/3 survives.
        var idEnd = namespaceEnd < 0 ? -1 : text.IndexOf('/', namespaceEnd);

        if (namespaceEnd < 0 || idEnd < 0)
        {
            error = "it needs the form namespace:type/key";
            return false;
        }

        var ns = text[..namespaceEnd];

        var type = text[(namespaceEnd + 1)..idEnd];

        var key = text[(idEnd + 1)..];

        if (!IsName(ns))
        {
            error = "the namespace must be [a-z0-9_]+";
        }
        else if (RecordTypes.TryInfo(type) is not { } info)
        {
            error = $"\"{type}\" isn't a record type";
        }
        else
        {
            error = CheckKey(ns, info, key);
        }

        if (error is not null)
        {
            return false;
        }

        id = new RecordId(ns, type, key);
        return true;
    }

    private static string? CheckKey(string ns, RecordTypeInfo info, string key)
    {
        var segments = key.Split('/');
        // Nested keys need exactly two slash-separated segments and all others need one. An empty
        // key still splits into one empty segment, which every spelling check then rejects.
        var arity = info.Key == KeyKind.Nested ? 2 : 1;
        if (segments.Length != arity)
        {
            return info.Key == KeyKind.Nested
                ? $"a {info.Name} key is its parent's key then its index"
                : $"a {info.Name} key is one segment";
        }

        var own = segments[0];
        // Outside the base namespace, the first segment only needs the name character set.
        if (ns != BaseNamespace)
        {
            if (!IsName(own))
            {
                return "a mod's key is [a-z0-9_]+";
            }
        }
        else if (info.Key == KeyKind.Decimal)
        {
            if (!IsCanonicalDecimal(own))
            {
                return $"a {info.Name} key is a decimal without leading zeros";
            }
        }
        else if (!IsHex(own))
        {
            return $"a {info.Name} key is 0x and four uppercase hex digits";
        }

        // This index rule holds in every namespace, so a mod's nested key looks like name/5.
        if (info.Key == KeyKind.Nested && !IsCanonicalDecimal(segments[1]))
        {
            return "a nested record's index is a decimal without leading zeros";
        }

        return null;
    }

    /// <summary>
    /// Lowercase digits fail, so 0x1a2b is rejected while 0x1A2B passes.
    /// </summary>
    private static bool IsHex(string s) =>
        s.Length == 6 && s.StartsWith("0x", StringComparison.Ordinal) && s.AsSpan(2).ContainsOnly("0123456789ABCDEF");

    private static bool IsName(string s) => s.Length > 0 && s.AsSpan().ContainsOnly("abcdefghijklmnopqrstuvwxyz0123456789_");

    /// <summary>
    /// A lone 0 is allowed, but 07 is rejected for its leading zero.
    /// </summary>
    private static bool IsCanonicalDecimal(string s) => s.Length > 0 && s.AsSpan().ContainsOnly("0123456789") && (s.Length == 1 || s[0] != '0');
}

internal static class CharSpanExtensions
{
    /// <summary>
    /// Returns true when no character falls outside allowed, and that includes an empty span, so
    /// callers that need content check Length themselves.
    /// </summary>
    public static bool ContainsOnly(this ReadOnlySpan<char> span, string allowed) =>
        span.IndexOfAnyExcept(allowed.AsSpan()) < 0;
}
