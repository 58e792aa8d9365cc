/*
 * Row and header records for the party menu, each wrapping a domain object and exposing just the
 * numbers and names a row shows.
 */
using DRADALIA.Core.Characters;
using DRADALIA.Core.Items;
using DRADALIA.Plugins;

namespace DRADALIA.Core.Ui;

public sealed record InventoryRow(ItemInstance Instance, int Quantity, int? Wearer)
{
    public Item Item => Instance.Item;
}

public readonly record struct HeaderNumbers(int Hp, int MaxHp, int Level)
{
    public static HeaderNumbers Of(Character? member) =>
        member is null ? default : new(member.Hp, member.MaxHp, member.Level);

    public int Bar(int width) => PartyMenu.HealthBar(Hp, MaxHp, width);
}

public sealed record StatRow(Stat Stat, string Name, int Value, int Change);
public sealed record SkillRow(SkillId Skill, string Name, RecordId? Icon, int Value, int Change);
public sealed record SpellRow(LearnedSpell Spell, RecordId? Aspect, RecordId? School, RecordId? Symbol)
{
    /// <summary>
    /// Rank is read from the learned spell's level.
    /// </summary>
    public int Rank => Spell.Level;
    public string Name => Spell.Spell.Name;
}
