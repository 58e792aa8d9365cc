using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Dialogue;

/// <summary>Opcode classification and values.</summary>
public static class Borg13Opcodes
{
    /// <summary>True for a BORG13 condition opcode.</summary>
    public static bool IsCondition(this Borg13Opcode op) => (byte)op is >= 0x17 and <= 0x1F;

    /// <summary>True for a BORG13 effect opcode.</summary>
    public static bool IsEffect(this Borg13Opcode op) => (byte)op is >= 0x20 and <= 0x3B;
}

/// <summary>A Borg13 opcode paired with an optional value.</summary>
public readonly record struct Borg13Op(Borg13Opcode Opcode, ushort Value)
{
    /// <inheritdoc />
    public override string ToString() => $"{Opcode}({Value})";
}

/// <summary>
/// A Borg13 dialogue node.
/// </summary>
public sealed record Borg13Node(
    int Index,
    byte Flags,
    IReadOnlyList<Borg13Op> Ops,
    string? Text,
    ushort Min,
    ushort Max,
    IReadOnlyList<int> Links)
{
    /// <summary>The size of one node.</summary>
    public const int Size = 56;

    /// <summary>The upper bound which means no upper bound.</summary>
    public const ushort NoUpperBound = 65000;

    /// <summary>How this node continues after it has been matched.</summary>
    public DialogueNodeKind Kind =>
        (Flags & 1) != 0 ? DialogueNodeKind.If :
        (Flags & 2) != 0 ? DialogueNodeKind.Case :
        (Flags & 4) != 0 ? DialogueNodeKind.Menu :
        DialogueNodeKind.Line;

    /// <summary>The condition opcode, if any.</summary>
    public Borg13Op? Condition => Ops.Cast<Borg13Op?>().FirstOrDefault(op => op!.Value.Opcode.IsCondition());

    /// <summary>The effect opcode, if any.</summary>
    public Borg13Op? Effect => Ops.Cast<Borg13Op?>().FirstOrDefault(op => op!.Value.Opcode.IsEffect());

    /// <summary>True when the value falls in this node's range (a Max of NoUpperBound has no upper bound).</summary>
    public bool Matches(int value) => Min <= value && (value <= Max || Max == NoUpperBound);
}
