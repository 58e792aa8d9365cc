namespace DRADALIA.Rom.Db;

/// <summary>One game-state flag's definition, decoded from the GameState Funnel table.</summary>
public sealed record FlagDefinition(
    ushort Operand, ushort InputStart, FlagKind Kind, FlagOp Op, byte InitialValue, byte InputCount);
