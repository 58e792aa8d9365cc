using System.Numerics;
using System.Text.Json.Serialization;

namespace DRADALIA.Plugins.Records;

/// <summary>A flag-write directive: which reference flag to set, and whether to clear it
/// instead of setting it.</summary>
public sealed record FlagWrite(RecordId Flag, bool Clear = false);

/// <summary>A cell (row/column) within a MapSet.</summary>
public sealed record ChunkRef(RecordId MapSet, int Row, int Column);

/// <summary>
/// One placed object on a map. The common attributes appear on every variant; the
/// variant-specific detail is a derived type that extends this shape.
/// 
/// <para>
/// <b>JSON.</b> Polymorphism uses a <c>type</c> discriminator property; unrecognized
/// discriminators fall back to the base type.
/// </para>
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type", IgnoreUnrecognizedTypeDiscriminators = true)]
[JsonDerivedType(typeof(SceneObject), "scene")]
[JsonDerivedType(typeof(ContainerObject), "container")]
[JsonDerivedType(typeof(LightObject), "light")]
[JsonDerivedType(typeof(SoundObject), "sound")]
[JsonDerivedType(typeof(WanderNodeObject), "wanderNode")]
[JsonDerivedType(typeof(MonsterPartyObject), "monsterParty")]
[JsonDerivedType(typeof(ReferencePointObject), "refPoint")]
[JsonDerivedType(typeof(TeleporterObject), "teleporter")]
[JsonDerivedType(typeof(CameraObject), "camera")]
[JsonDerivedType(typeof(DialogueObject), "dialogue")]
[JsonDerivedType(typeof(TriggerObject), "trigger")]
[JsonDerivedType(typeof(SavePointObject), "savePoint")]
public record MapObject(
    int Index,
    Vector3 Position,
    float Radius,
    PakVariant Pak,
    FlagGate Visible)
{
    /// <summary>
    /// Order -2 writes the five constructor fields ahead of Enabled, Used, Tangible and Reachable
    /// at -1. Derived-type properties sit at the default 0, and Link at 1 comes last.
    /// </summary>
    [JsonPropertyOrder(-2)] // writes the default sorting order first
    public int Index { get; init; } = Index;

    [JsonPropertyOrder(-2)] // writes the default sorting order first
    public Vector3 Position { get; init; } = Position;

    [JsonPropertyOrder(-2)] // writes the default sorting order first
    public float Radius { get; init; } = Radius;

    [JsonPropertyOrder(-2)] // writes the default sorting order first
    public PakVariant Pak { get; init; } = Pak;

    [JsonPropertyOrder(-2)] // writes the default sorting order first
    public FlagGate Visible { get; init; } = Visible;

    /// <summary>
    /// The gate flag for the object's own enable state.
    /// </summary>
    [JsonPropertyOrder(-1)]
    public FlagGate Enabled { get; init; }

    /// <summary>
    /// The flag write applied when the object is used; <see langword="null"/> when there is none.
    /// </summary>
    [JsonPropertyOrder(-1)]
    public FlagWrite? Used { get; init; }

    /// <summary>
    /// Tangible and Reachable are skipped when false, so only true values appear in the output. An
    /// absent property reads back as false.
    /// </summary>
    [JsonPropertyOrder(-1)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Tangible { get; init; }

    [JsonPropertyOrder(-1)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Reachable { get; init; }

    /// <summary>A link to another record, if any.</summary>
    [JsonPropertyOrder(1)]
    public RecordId? Link { get; init; }
}

/// <summary>A single RGBA color, one byte per channel.</summary>
public record struct Rgba(byte R, byte G, byte B, byte A = 255);

/// <summary>A scene model and its draw distance.</summary>
public sealed record SceneModel(RecordId Model, float DrawDistance)
{
    /// <summary>Whether the model is empty.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Empty { get; init; }
}
