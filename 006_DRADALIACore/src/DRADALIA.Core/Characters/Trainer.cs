/*
 * Describes a character who teaches, built only through From: it reads the entity record's skill
 * levels into a skill set under the given rules, resolves each listed spell through the lookup
 * with its level, and marks the trainer free when the rules' free-trainer list holds its id.
 * Skills offered are exactly the skills it has learnt.
 */
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Characters;

/// <summary>
/// A character offering skills and/or spells to teach.
/// </summary>
public sealed class Trainer
{
    private Trainer(RecordId entity, CharacterSkills skills,
        IReadOnlyList<(SpellRecord Spell, int Level)> spells, bool free)
    {
        Entity = entity;
        Skills = skills;
        Spells = spells;
        Free = free;
    }

    public RecordId Entity { get; }
    public CharacterSkills Skills { get; }
    public IReadOnlyList<(SpellRecord Spell, int Level)> Spells { get; }

    /// <summary>
    /// Gold cost and exp added is ignored.
    /// </summary>
    public bool Free { get; }

    public IEnumerable<SkillId> SkillsOffered => Skills.Learnt;

    public static Trainer From(EntityRecord entity, CharacterRules rules, Func<RecordId, SpellRecord> spells) =>
        new(entity.Id, new CharacterSkills(rules, Character.SkillLevels(entity)),
            [.. entity.Spells.Select(s => (spells(s.Spell), (int)s.Level))],
            rules.Training.FreeTrainers.Contains(entity.Id));
}
