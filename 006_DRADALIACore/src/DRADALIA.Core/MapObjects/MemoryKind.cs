/*
 * Five memory kinds, from RandomLine at zero through PutOut.
 */
namespace DRADALIA.Core.MapObjects;

public enum MemoryKind
{
    RandomLine,
    SkillCheck,
    Opened,
    Beaten,
    PutOut,
}
