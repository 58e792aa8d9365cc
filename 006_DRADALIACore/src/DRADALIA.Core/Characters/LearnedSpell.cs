using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Characters;

/// One spell the party knows: the record plus the level stored with it.
public sealed class LearnedSpell
{
    public LearnedSpell(SpellRecord spell, int level)
    {
        Spell = spell;
        // Stored through a byte cast, so outside checked context 300 becomes 44.
        Level = (byte)level;
    }

    public SpellRecord Spell { get; }

    public int Level { get; internal set; }
}
