/*
 * Map object kinds, per-object state bits and collision surface codes, stored as ushort and byte
 * values.
 */
namespace DRADALIA.Rom.Maps;

public enum VoxelType : ushort
{
    /// <summary>
    /// Kinds run contiguously from 0 to 12 with no gaps.
    /// </summary>
    Scene            = 0,
    Container        = 1,
    Light            = 2,
    Audio            = 3,
    WanderNode       = 4,
    MonsterParty     = 5,
    ReferencePoint   = 6,
    Teleporter       = 7,
    Camera           = 8,
    Dialogue         = 9,
    Trigger          = 10,
    SavePoint        = 11,
    Code             = 12,
}

[Flags]
public enum VoxelFlags : ushort
{
    None            = 0,
    FacesCamera     = 1 << 0,
    /// <summary>
    /// The two expansion bits are separate, so a value can hold both, either or neither.
    /// </summary>
    NoExpansionPak  = 1 << 5,
    ExpansionPak    = 1 << 6,
    InvertVisible   = 1 << 7,
    InvertEnabled   = 1 << 8,
    ClearFlagBOnUse = 1 << 9,
    Reachable       = 1 << 10,
    Occludable      = 1 << 12,
    Tangible        = 1 << 13,
    Unknown4000     = 1 << 14,
    /// <summary>
    /// Active is the top bit, 0x8000, and bits 1-4 and 11 have no named members.
    /// </summary>
    Active          = 1 << 15,
}

public enum CollisionSurface : byte
{
    Default            = 0,
    PlayerAndCamera    = 1,
    Player             = 2,
    Snow               = 3,
    Grass              = 4,
    Sand               = 5,
    Mucky              = 6,
    Sizzle             = 7,
    Cave               = 8,
    Wood               = 9,
    WoodEcho           = 10,
    Stone              = 11,
    StoneEcho          = 12,
    StoneHugeEcho      = 13,
    /// <summary>
    /// Water is the only material surface without a Trans counterpart.
    /// </summary>
    Water              = 14,
    /// <summary>
    /// Trans surfaces repeat Snow through StoneHugeEcho in the same order, each 12 above its base:
    /// Snow 3 becomes TransSnow 15, and StoneHugeEcho 13 becomes 25.
    /// </summary>
    TransSnow          = 15,
    TransGrass         = 16,
    TransSand          = 17,
    TransMucky         = 18,
    TransSizzle        = 19,
    TransCave          = 20,
    TransWood          = 21,
    TransWoodEcho      = 22,
    TransStone         = 23,
    TransStoneEcho     = 24,
    TransStoneHugeEcho = 25,
}
