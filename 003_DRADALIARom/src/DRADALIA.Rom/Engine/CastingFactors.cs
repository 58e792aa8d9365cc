using System.Linq;
using DRADALIA.Plugins;

namespace DRADALIA.Rom.Engine;

/// <summary>The casting factors: by the phase of the moon, by the part of the day,
/// for improvement, and for the same and the other aspect.</summary>
public sealed record CastingFactors(
    IReadOnlyList<float> ByMoon,
    IReadOnlyList<float> ByPartOfDay,
    float Improvement,
    float SameAspect,
    float OtherAspect)
{
    public static CastingFactors Read(RomImage rom)
    {
        ReadOnlySpan<byte> r = rom.Table(CodeTable.CastingFactors);
        // Bytes 0–15 are by moon, 16–35 by part of day, then single floats at 36, 44 and 48; bytes
        // 40–43 go unread.
        return new CastingFactors(
            ByMoon: Be.F32s(r[..16]).ToArray(),
            ByPartOfDay: Be.F32s(r[16..36]).ToArray(),
            Improvement: Be.F32(r, 36),
            SameAspect: Be.F32(r, 44),
            OtherAspect: Be.F32(r, 48));
    }
}
