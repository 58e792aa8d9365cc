using System.Linq;
using Godot;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Items;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Editor
{
    /// <summary>A recipe's page: its shopping list and what it makes, the skill and level it needs, and who in the party the
    /// plugins give can actually make it.</summary>
    public partial class RecipePanel : PagePanel
    {
        /// <summary>
        /// Kept for the party copies; may be null when the plugins can't build a game.
        /// </summary>
        private readonly EditorGame _game;
        private readonly CharacterRules _rules;
        private readonly ItemCatalog _items;
        private readonly RecipeRecord _recipe;

        public RecipePanel(PluginCatalog catalog, EditorGame game, CharacterRules rules, ItemCatalog items, RecipeRecord recipe, System.Action<RecordId> open)
            : base(catalog, open)
        {
            _game = game;
            _rules = rules;
            _items = items;
            _recipe = recipe;
            Build();
        }

        private void Build()
        {
            var recipe = _recipe;
            string skill = NameOf(recipe.Skill);

            // What goes in and what comes out: a flow of what is used, then what it makes, each linking to what it is.
            var flow = new HFlowContainer();
            flow.AddThemeConstantOverride("h_separation", 8);
            for (int i = 0; i < recipe.Ingredients.Count; i++)
            {
                var ingredient = recipe.Ingredients[i];
                if (i > 0) flow.AddChild(new Label { Text = "+" });
                flow.AddChild(Link(ingredient.Item, ingredient.Count));
            }
            flow.AddChild(new Label { Text = "→" });
            flow.AddChild(Link(recipe.Product, 1));
            Body.AddChild(flow);

            // The skill that makes it.
            Body.AddChild(LinkButton(recipe.Skill, $"Made with the {skill} skill"));

            // Mechanic recipes are offered from the base skill and every other skill from the
            // modified one, so the wording follows the recipe's skill.
            string pick = recipe.Skill == Crafting.Mechanic ? "base" : "modified";
            Line($"Offered from {pick} {skill} {recipe.Level}{(recipe.Step > 0 ? $"; the check's step must reach {recipe.Step}." : "; any check that passes makes it.")}");
            Line(recipe.Skill == Crafting.Mechanic
                ? "The check is (Mechanic × 5 + Intelligence + Dexterity) × 2 on d100, and passing costs 5 less Mechanic in Stamina, at least 1. The hide is used up whatever happens."
                : "The check is Intelligence × 3 + Alchemist × 6 on d100. The reagents are used up whatever happens.", PagePanel.Dim);

            if (_rules != null) ShowOnParty(_rules);
        }

        /// <summary>The link for one thing it takes or makes: its icon beside its name when it has a record, or just its id.</summary>
        private Control Link(RecordId id, int count)
        {
            var item = _items.TryGet(id);
            return item == null
                ? LinkButton(id, id.ToString())
                : ItemLink(id, item.Icon, ItemText.Stack(id, count, _items));
        }

        /// <summary>Who, of the party the plugins give, is able to make it, and how often out of a hundred rolls.</summary>
        private void ShowOnParty(CharacterRules rules)
        {
            Heading("Making it");
            // This copy is made only to count the members; every roll below builds its own copy.
            var count = EditorCharacters.CopyParty(Plugins, rules, _game, _items).Members.Count();
            var grid = PagePanel.Grid("", "");
            for (int i = 0; i < count; i++)
            {
                string who = null;
                string reason = null;
                int made = 0;
                // Stops at the first roll that finds the recipe not offered. Otherwise all 100
                // faces run once each, so made is already a percentage: 37 successes reads as 37%.
                for (int r = 1; r <= 100 && reason == null; r++)
                {
                    // A fresh party each roll, so what one attempt uses up or changes never
                    // carries into the next.
                    var party = EditorCharacters.CopyParty(Plugins, rules, _game, _items);
                    var maker = party.Members.ElementAt(i);
                    who = EditorCharacters.Label(_game, maker);
                    // The ingredients are always supplied, so the only reason a member is turned
                    // away is their skill.
                    foreach (var ingredient in _recipe.Ingredients) party.Inventory.Add(ingredient.Item, ingredient.Count);
                    if (!Crafting.Offered(party, maker, new[] { _recipe }).Any())
                        reason = $"not offered; their {NameOf(_recipe.Skill)} is below {_recipe.Level}";
                    else if (Crafting.Make(party, maker, _recipe, new Roll(r)) == CraftResult.Made)
                        made++;
                }
                // The label from the last roll, which names the same member as every other roll.
                grid.AddChild(new Label { Text = who });
                grid.AddChild(new Label { Text = reason ?? $"makes it {made}% of the time" });
            }
            Body.AddChild(grid);
        }

        /// <summary>A random source that always returns the same value, placed so that roll r of 1 to 100 comes up as that
        /// face of a d100.</summary>
        private sealed class Roll : IRandom
        {
            private readonly uint _next;
            /// <summary>
            /// Spreads the faces evenly over the uint range: r = 1 gives 0, r = 2 gives
            /// ceil(42,949,672.96) = 42,949,673, and r = 100 gives 4,252,017,624, which is still
            /// below uint.MaxValue.
            /// </summary>
            public Roll(int roll) => _next = (uint)System.Math.Ceiling((roll - 1) * 4294967296d / 100);
            public uint Next() => _next;
        }
    }
}
