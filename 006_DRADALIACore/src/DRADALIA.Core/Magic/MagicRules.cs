using System;
using System.Collections.Generic;
using System.Linq;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Magic
{
    // A game's magic rules: the spells, the potions, the magic ruleset, and the inventory one because reagents live there.
    public sealed class MagicRules
    {
        private readonly Dictionary<RecordId, SpellRecord> _spells;
        private readonly Dictionary<RecordId, ItemRecord> _potions;

        public MagicRules(MagicRecord record, IEnumerable<SpellRecord> spells, IEnumerable<ItemRecord> potions, InventoryRecord inventory)
        {
            Record = record;
            // Ids must be unique, because ToDictionary throws on a duplicate key, so one repeated
            // spell id stops the whole set from loading. Potions follow the same rule below.
            _spells = spells.ToDictionary(s => s.Id);

            // A potion is an item of kind potion. There is no separate record for one.
            _potions = potions.Where(p => p.Kind == ItemKind.Potion).ToDictionary(p => p.Id);
            Inventory = inventory;
        }

        public MagicRecord Record { get; }
        public InventoryRecord Inventory { get; }
        public IEnumerable<SpellRecord> Spells => _spells.Values;
        /// <summary>
        /// An unknown id gives null rather than throwing, so callers must check.
        /// </summary>
        public SpellRecord Spell(RecordId id) => _spells.GetValueOrDefault(id);
        /// <summary>
        /// An item that exists but isn't of kind potion also gives null here, because the
        /// constructor drops it.
        /// </summary>
        public ItemRecord Potion(RecordId id) => _potions.GetValueOrDefault(id);
        public IEnumerable<ItemRecord> Potions => _potions.Values;

        // Effects on spells and potions that loaded but do nothing in this build, one line each.
        public IEnumerable<string> Problems => _spells.Values.Select(s => (s.Id, s.Effects))
            .Concat(_potions.Values.Select(p => (p.Id, p.Effects)))
            .SelectMany(r => (r.Effects ?? Array.Empty<Effect>()).Where(e => e is LuaEffect || e.GetType() == typeof(Effect))
                .Select(e => e is LuaEffect lua ? $"{r.Id} has a Lua effect ({lua.Script}, {lua.Handler}), which does nothing until scripts come."
                    : $"{r.Id} has an effect of a type this build doesn't know, which does nothing."));

        // The item a reagent is drawn from, or none.
        public RecordId? ReagentItem(Reagent reagent) => reagent switch
        {
            Reagent.Spice => Inventory.Spice,
            Reagent.Herb => Inventory.Herb,
            Reagent.Gemstone => Inventory.Gemstone,
            _ => null,
        };

        /// <summary>
        /// Every item record is passed in, and the constructor keeps only the potions.
        /// </summary>
        public static MagicRules From(PluginSet plugins) =>
            new(plugins.Singleton<MagicRecord>(), plugins.All<SpellRecord>("spell"), plugins.All<ItemRecord>("item"), plugins.Singleton<InventoryRecord>());
    }
}
