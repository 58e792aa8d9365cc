/*
 * Immutable positional records with value equality, holding grid coordinates with a 3D position
 * and 2D facing, memory entries, items, and slotted item stacks.
 */
using System.Numerics;

namespace DRADALIA.Rom.Rig;

public sealed record CheckpointPlace(
    int MapSet,
    int Row,
    int Column,
    Vector3 Position,
    Vector2 Facing);

public sealed record CheckpointMemory(
    int Index,
    int Lifetime,
    int MapSet,
    int Row,
    int Column,
    int Type,
    uint Value);

/// <summary>
/// StatMod and Charges are nullable, so an item can carry neither.
/// </summary>
public sealed record CheckpointItem(
    ushort Id,
    int Price,
    (int, int)? StatMod,
    int? Charges);

public sealed record CheckpointStack(int Slot, CheckpointItem Item, int Quantity);
