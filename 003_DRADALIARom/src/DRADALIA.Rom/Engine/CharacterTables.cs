/*
 * Loads the level experience, stat cap and training cost tables from the ROM into one immutable
 * record. Each table is read as a list of 4-byte values by Words. Words can enforce an exact entry
 * count, and Read adds its own checks on the experience and stat-cap tables before trimming or
 * splitting them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DRADALIA.Rom.Engine;

/// <summary>
/// The level experience requirements, the stat caps, and the training costs.
/// </summary>
public sealed record CharacterTables(
    IReadOnlyList<int> LevelExperience,
    IReadOnlyList<int> BaseStatCaps,
    IReadOnlyList<int> ModdedStatCaps,
    IReadOnlyList<int> StatTrainingCosts,
    IReadOnlyList<int> SkillTrainingCosts,
    IReadOnlyList<int> WeaponTrainingCosts)
{
    public const int StatCount = 7;
    public const int SkillCount = 12;
    public const int WeaponClassCount = 11;
    public const int MaxLevel = 40;

    public static CharacterTables Read(RomImage rom)
    {
        var experience = Words(rom, CodeTable.LevelExp);
        // The experience table must hold 42 entries: one for each level from 0 to 40, plus a
        // trailing 0 that is dropped below.
        if (experience.Count != MaxLevel + 2 || experience[^1] != 0)
            throw new InvalidDataException($"The level experience table has {experience.Count} entries, " +
                                           $"ending with {experience[^1]}.");

        var caps = Words(rom, CodeTable.StatCaps);
        // The 14 entries split in half, with the first 7 as base caps and the last 7 as modded
        // caps.
        if (caps.Count != 2 * StatCount)
            throw new InvalidDataException($"The stat caps table has {caps.Count} entries, not {2 * StatCount}.");

        return new CharacterTables(
            experience.Take(MaxLevel + 1).ToList(),
            caps.Take(StatCount).ToList(),
            caps.Skip(StatCount).ToList(),
            Words(rom, CodeTable.StatTrainingCosts, StatCount),
            Words(rom, CodeTable.SkillTrainingCosts, SkillCount),
            Words(rom, CodeTable.WeaponTrainingCosts, WeaponClassCount));
    }

    private static List<int> Words(RomImage rom, CodeTable table, int? count = null)
    {
        var data = rom.Table(table);
        // With a count, the table must be exactly 4 bytes per entry, so 7 stats need 28 bytes.
        // Without a count, any length is accepted.
        if (count is { } expected && data.Length != expected * 4)
            throw new InvalidDataException($"The {table} table is {data.Length} bytes, not {expected * 4}.");

        return Be.S32s(data).ToList();
    }
}
