/*
 * Defines trigger conditions and effects as records; effects read and write JSON through
 * System.Text.Json, where a "type" property picks one of six nested variants.
 */
using System.Text.Json.Serialization;

namespace DRADALIA.Plugins.Records;

public sealed record TriggerCondition(
    DialogueCommand Command,
    int? Value = null,
    RecordId? Target = null,
    DialogueRange? Range = null);

/// <summary>
/// When the "type" value matches no listed name, deserializing yields a plain TriggerEffect instead
/// of throwing.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type", IgnoreUnrecognizedTypeDiscriminators = true)]
[JsonDerivedType(typeof(Op), "op")]
[JsonDerivedType(typeof(TrueName), "trueName")]
[JsonDerivedType(typeof(Cinematic), "cinematic")]
[JsonDerivedType(typeof(Script), "script")]
[JsonDerivedType(typeof(Credits), "credits")]
[JsonDerivedType(typeof(GameOver), "gameOver")]
public record TriggerEffect
{
    public sealed record Op(DialogueCommand Command, int? Value = null, RecordId? Target = null) : TriggerEffect;
    public sealed record TrueName(RecordId Member) : TriggerEffect;
    public sealed record Cinematic(RecordId Play) : TriggerEffect;
    public sealed record Script(RecordId From) : TriggerEffect;
    /// <summary>
    /// Omitting Ending from JSON leaves it false.
    /// </summary>
    public sealed record Credits(bool Ending = false) : TriggerEffect;
    public sealed record GameOver : TriggerEffect;
}
