/*
 * Immutable record linking a kind, value and lifetime to a map object, plus an optional skill.
 */
namespace DRADALIA.Plugins.Saves;

public sealed record SaveMemory(RecordId MapObject, string Kind, int Value, int Lifetime)
{
    public int? Skill { get; init; }
}
