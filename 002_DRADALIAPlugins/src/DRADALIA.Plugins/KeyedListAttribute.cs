/*
 * Marks a property with the list of string keys passed when the attribute is applied.
 */
namespace DRADALIA.Plugins;

[AttributeUsage(AttributeTargets.Property)]
public sealed class KeyedListAttribute : Attribute
{
    public KeyedListAttribute(params string[] keys) => Keys = keys;
    public IReadOnlyList<string> Keys { get; }
}
