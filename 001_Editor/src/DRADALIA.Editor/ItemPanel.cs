/*
 * Builds the editor page for one item, putting everything into the page body from the base panel.
 * The header shows the icon, name and tags, and sections follow for wielding, requirements,
 * bonuses and key-item flags, with spell, skill and flag records as links. The constructor stores
 * its inputs and builds the page at once. When character rules are present and the item is armor,
 * a shield, a weapon or gear, each party member gets a row showing what equipping or reading it
 * would do. Each row is worked out on its own fresh party copy.
 */
using DRADALIA.Core.Characters; using DRADALIA.Core.Items; using DRADALIA.Plugins; using DRADALIA.Plugins.Records;
using Godot; using System.Collections.Generic; using System.Linq;

namespace DRADALIA.Editor;

/// <summary>An item, shown as what it is by its kind, with what it does in combat and what it adds,
/// each spell or weapon skill clicking through to its record. A scroll reports, per party member,
/// learning its spell or not; equipment shows what it changes of each character's sheet.</summary>
public partial class ItemPanel : PagePanel
{
    readonly EditorGame _game; readonly CharacterRules _rules; readonly ItemCatalog _items;
    readonly Item _item;

    public ItemPanel(PluginCatalog catalog, EditorGame game, CharacterRules rules,
        ItemCatalog items, Item item, System.Action<RecordId> open) : base(catalog, open)
    {
        _game = game; _rules = rules; _items = items; _item = item;
        // Build reads every field, so it has to run after all four are assigned.
        Build();
    }

    private void Build()
    {
        var item = _item;
        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 12);
        // Skipped when Icon gives nothing; otherwise the icon is drawn at three times its size
        // with nearest filtering so its pixels stay sharp.
        if (Icon(item.Icon) is { } icon) head.AddChild(new TextureRect
        {
            Texture = icon, TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            CustomMinimumSize = icon.GetSize() * 3f,
        });
        var text = new VBoxContainer();
        var name = new Label { Text = item.Name };
        name.AddThemeFontSizeOverride("font_size", 20);
        text.AddChild(name);
        // Tags are joined by " · "; N0 adds group separators in the current culture, so a price of
        // 1500 reads "1,500 gold".
        var tags = new List<string> { Kind(item), $"{item.Price:N0} gold" };
        if (item.Traits.OwnSlot) tags.Add("a slot of its own");
        if (item.Traits.MustTake) tags.Add("loot can't be left with it");
        if (item.Weapon is { Fixed: true }) tags.Add("can't be taken off");
        text.AddChild(new Label { Text = string.Join(" · ", tags), Modulate = PagePanel.Dim });
        head.AddChild(text);
        Body.AddChild(head);

        if (item.Weapon is { } weapon)
        {
            Heading("Wielding it");
            // The link id is the weapon class's integer value under the "weaponskill" type.
            Body.AddChild(LinkButton(RecordId.Decimal("weaponskill", (int)weapon.Class),
                $"{weapon.Class} skill, which must be above 0"));
            // The element part is added only when the damage type is not None.
            Line($"Damage {weapon.Damage}, hit {weapon.Hit}, range {weapon.Range}{
                (weapon.DamageType != Element.None ? $", {weapon.DamageType} damage" : "")}.");
        }
        if (item.Armor is { Slot: ArmorSlot.Shield } armor)
            Line($"Defense {armor.Defense}. Carrying it needs the shield skill.");
        var needs = new List<string>();
        if (item.RequiredStrength > 0) needs.Add($"base Strength {item.RequiredStrength}");
        if (item.RequiredIntelligence > 0) needs.Add($"base Intelligence {item.RequiredIntelligence}");
        // Either or both needs may appear, as in "Needs base Strength 12 and base Intelligence
        // 8."; with neither set, no line is shown.
        if (needs.Count > 0) Line("Needs " + string.Join(" and ", needs) + ".");

        var does = ItemText.Does(NameOf, item).ToList();
        if (does.Count > 0)
        {
            Heading(item.Weapon is not null ? "What it does" : "Wearing it");
            // Capitalises the first character of each phrase and closes it with a full stop, so
            // each phrase from ItemText.Does must have at least one character.
            foreach (var line in does) Line(char.ToUpperInvariant(line[0]) + line[1..] + ".");
            // The granted and enchantment spells are gathered, nulls are dropped by OfType, and
            // Distinct links a spell only once when both are the same.
            foreach (var spell in new[] { item.Bonuses.Spell?.Spell, item.Bonuses.Enchantment?.Spell }.OfType<RecordId>().Distinct())
                Body.AddChild(LinkButton(spell, NameOf(spell)));
            if (item.Bonuses.Skill is not null)
                Line("A skill bonus counts only while the wearer's base level in it is above 0.", PagePanel.Dim);
        }
        if (item.Kind == ItemKind.Potion)
            Line("What potions do comes with combat (2.5).", PagePanel.Dim);

        if (item.KeyItem is { } key)
        {
            Heading("Key item");
            Line("While the party has it, it sets:");
            Body.AddChild(LinkButton(key.Held, $"flag {key.Held.Key}, cleared when the last is taken"));
            if (key.Region is { } region)
            {
                Line("When first gained, it reveals a region of the world map:");
                Body.AddChild(LinkButton(region, "flag " + region.Key));
            }
        }

        // The party section is left out entirely when no rules were given.
        if (_rules is { } rules && (item.Kind is ItemKind.Armor or ItemKind.Shield or ItemKind.Weapon || item.IsGear))
            ShowOnParty(rules);
    }

    /// <summary>
    /// Weapons name their class, which relies on Weapon being set for that kind; other kinds fall
    /// back to the lower-cased enum name, so Potion gives "potion".
    /// </summary>
    private static string Kind(Item item) => item.Kind switch
    {
        ItemKind.Armor => "body armor",
        ItemKind.Misc => "item",
        ItemKind.Weapon => $"{item.Weapon!.Class} weapon",
        _ => item.Kind.ToString().ToLowerInvariant(),
    };

    /// <summary>The effect on each member of the party, where the item has one: what a
    /// scroll makes of the reader, and what a piece of equipment changes of the sheet.</summary>
    private void ShowOnParty(CharacterRules rules)
    {
        // One copy is made only to count the members.
        int members = NewParty(rules).Members.Count();
        Heading(_item.Kind == ItemKind.Scroll ? "Reading it" : "Equipping it");
        var rows = Grid(new[] { "", "" });
        for (int i = 0; i < members; i++)
        {
            // Each member gets a new copy, so an item equipped or read in one row never carries
            // into the next.
            var copy = NewParty(rules);
            var member = copy.Members.ElementAt(i);
            // The sheet and the worn list are captured before the item is touched, so they serve
            // as the baseline for the comparison.
            var before = Sheet(member, rules);
            var worn = member.Equipment.All.ToList();
            // Puts one of the item into the copy's inventory, which ReadScroll and Equip then
            // refer to by id.
            copy.Inventory.Add(_item, 1);
            string effect;
            if (_item.Kind == ItemKind.Scroll)
            {
                // Any result not listed maps to empty text.
                effect = copy.ReadScroll(member, _item.Id, this.Plugins.Get<SpellRecord>) switch
                {
                    ScrollResult.Learned => $"learns {NameOf(_item.Bonuses.Spell!.Spell)}",
                    ScrollResult.NotAWizard => "can't; they can't learn Wizard",
                    ScrollResult.NoSpell => "can't; it holds no spell",
                    ScrollResult.AlreadyKnown => "knows its spell already",
                    ScrollResult.NeedsWizard => $"can't; their base Wizard is below {this.Plugins.Get<SpellRecord>(_item.Bonuses.Spell!.Spell!).Wizard}",
                    ScrollResult.WrongSchool => "can't; the spell is of another school",
                    _ => "",
                };
            }
            else
            {
                var refusal = copy.Equip(member, _item.Id);
                if (refusal != EquipRefusal.None) effect = "can't; " + ItemText.Refusal(refusal, _item);
                else
                {
                    // Zip pairs the new sheet with the old one by position, which relies on both
                    // having the same entries in the same order. A Strength rise gives "Strength
                    // 10 → 12".
                    var changed = Sheet(member, rules).Zip(before).Where(p => p.First.Value != p.Second.Value)
                        .Select(p => $"{p.First.Name} {p.Second.Value} → {p.First.Value}").ToList();
                    // Anything worn before but gone afterwards was displaced by the new item.
                    var unequipped = worn.Where(w => !member.Equipment.All.Contains(w)).Select(w => w.Item.Name).ToList();
                    // For example, "replacing Leather Armor: protection 2 → 5"; with no
                    // differences the row says there is no change.
                    effect = (unequipped.Count > 0 ? $"replacing {string.Join(", ", unequipped)}: " : "") +
                        (changed.Count > 0 ? string.Join(", ", changed) : "no change to the sheet");
                }
            }
            rows.AddChild(new Label { Text = EditorCharacters.Label(_game, member) });
            rows.AddChild(new Label { Text = effect, AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        }
        Body.AddChild(rows);
    }

    private Party NewParty(CharacterRules rules) => EditorCharacters.CopyParty(Plugins, rules, _game, _items);

    /// <summary>A character's sheet as names and values, attributes first.</summary>
    private static List<(string Name, int Value)> Sheet(Character c, CharacterRules rules)
    {
        // The attributes come first, one entry per Stat value with modifiers applied. Then come
        // hit points, the skills the character can learn, protection and damage.
        var all = System.Enum.GetValues<Stat>().Select(s => (Name: rules[s].Name, Value: c.Stats.Modified(s))).ToList();
        all.Add((Name: "hit points", Value: c.MaxHp));
        all.AddRange(SkillId.All.Where(c.Skills.CanLearn).Select(s => (Name: rules[s].Name, Value: c.Skills.Modified(s))));
        // Protection adds the character's own value to what their armor gives.
        all.Add((Name: "protection", Value: c.Protection + c.Equipment.ArmorProtection));
        all.Add((Name: "damage", Value: c.Damage));
        return all;
    }
}
