using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// A story flag. A flag may carry the <see cref="FlagFormula"/> it is computed from,
/// and the journal line tied to it.
/// </summary>
/// <param name="Id">The flag's stable record id.</param>
/// <param name="Label">A display name, if any.</param>
/// <param name="Initial">Whether the flag starts set.</param>
/// <param name="Formula">The flag's formula, if any.</param>
/// <param name="Journal">The journal line tied to this flag, if any.</param>
public sealed record FlagRecord(
    RecordId Id,
    string? Label = null,
    bool Initial = false,
    FlagFormula? Formula = null,
    RecordId? Journal = null);

/// <summary>
/// A flag's formula: an operation over the input flags, optionally compared against an operand.
/// </summary>
/// <param name="Kind">Whether the formula yields logic, a value or a count.</param>
/// <param name="Op">The operation over the input flags.</param>
/// <param name="Operand">The number comparisons are made against.</param>
/// <param name="Inputs">The flags the formula reads.</param>
public sealed record FlagFormula(
    FlagFormulaKind Kind,
    FlagOperation Op,
    int Operand,
    IReadOnlyList<RecordId> Inputs)
{
    /// <summary>A one-line plain-language reading of the formula.</summary>
    public string Describe()
    {
        var inputs = Inputs.Count;
        var comparison = Op switch
        {
            FlagOperation.Equal => "=",
            FlagOperation.Greater => ">",
            FlagOperation.Less => "<",
            FlagOperation.NotEqual => "≠",
            _ => null,
        };
        return (Kind, Op) switch
        {
            (FlagFormulaKind.Logic, FlagOperation.And) => $"all of {inputs} set",
            (FlagFormulaKind.Logic, FlagOperation.Or) => $"any of {inputs} set",
            (FlagFormulaKind.Logic, FlagOperation.Xor) => $"one of {inputs} set",
            (FlagFormulaKind.Logic, FlagOperation.Not) => $"none of {inputs} set",
            (FlagFormulaKind.Logic, FlagOperation.Mask) => $"{inputs} as bits = {Operand}",
            (FlagFormulaKind.Value, _) when comparison is not null =>
                $"{inputs} as bits {comparison} {Operand}",
            (FlagFormulaKind.Count, _) when comparison is not null =>
                $"how many of {inputs} set {comparison} {Operand}",
            _ => $"{Kind} {Op}, always clear",
        };
    }
}
