using System.Numerics;
using System.Text.Json.Serialization;

namespace DRADALIA.Plugins.Records;

/// <summary>One conditional on a flag; Invert turns the condition around.</summary>
public sealed record FlagGate(RecordId Flag, bool Invert = false);
