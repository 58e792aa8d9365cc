using DRADALIA.Plugins.Records;

namespace DRADALIA.Plugins;

/// <summary>
/// The directed flag graph.<br/>
/// A flag is read by conditions and dialogue gates; written by dialogue, item grants,
/// container loot, party members, map regions and the engine's state machine; and a
/// journal entry names the flag it belongs to. The graph answers, for any flag, what
/// reads it and what would have set it.<br/>
/// Built in one pass; every query is a lookup.
/// </summary>
public sealed class QuestIndex
{
    private readonly ILookup<RecordId, FlagUse> _byFlag;
    private readonly ILookup<RecordId, FlagUse> _byUser;
    private readonly ILookup<RecordId, QuestEdge> _into;     // key touched by flag, or script dispatched
    private readonly ILookup<RecordId, QuestEdge> _outOf;    // key set by key, or script set a flag
    private readonly List<(RecordId Author, int Node, string Text)> _text;
    private readonly ILookup<RecordId, ScriptStarter> _startersOf;   // dispatch → start points
    private readonly ILookup<RecordId, ScriptStarter> _startedBy;    // host → scripts it starts

    /// <summary>
    /// Everything is sorted once here, so each query only copies a group out. Edges derive from
    /// both uses and starters.
    /// </summary>
    private QuestIndex(List<FlagUse> uses, List<ScriptStarter> starters, List<(RecordId, int, string)> text)
    {
        _text = text;
        // Every order here is total, so each per-key group lists in a stable order
        // whatever order the records were read in.
        _byFlag = uses.OrderBy(u => u, Comparer<FlagUse>.Create(CompareByUser)).ToLookup(u => u.Flag);
        // A record's uses are ordered by role, then node, then flag, so within a role one
        // dialogue's steps list in node order.
        _byUser = uses.OrderBy(u => u, Comparer<FlagUse>.Create(CompareByFlag)).ToLookup(u => u.By);
        Comparer<ScriptStarter> byStart = Comparer<ScriptStarter>.Create(
            (a, b) => { int c = Compare(a.By, b.By); return c != 0 ? c : Nullable.Compare(a.At, b.At); });
        _startersOf = starters.OrderBy(s => s, byStart).ToLookup(s => s.Script);
        // Per host, the scripts it starts are in RecordId order, then by node. ThenBy's default
        // comparer also puts a null At first.
        _startedBy = starters.OrderBy(s => s.Script, Comparer<RecordId>.Create(Compare)).ThenBy(s => s.At).ToLookup(s => s.By);

        // An edge keeps no node or inversion, so a dialogue setting one flag at nodes 3 and 7
        // yields the same edge twice, and Distinct keeps one. Script starts join as Set edges from
        // host to script.
        List<QuestEdge> edges = [.. uses.Select(Edge)
            .Concat(starters.Select(s => new QuestEdge(s.By, s.Script, FlagRole.StartsScript, FlagAccess.Set)))
            .Distinct()];
        // Edges are grouped per vertex, each group ordered by the vertex at the other end.
        _into = edges.OrderBy(e => e, Comparer<QuestEdge>.Create((a, b) => CompareEdges(a, b, a.From, b.From)))
            .ToLookup(e => e.To);
        _outOf = edges.OrderBy(e => e, Comparer<QuestEdge>.Create((a, b) => CompareEdges(a, b, a.To, b.To)))
            .ToLookup(e => e.From);
    }

    /// <summary>A total order on flag references, for the uses of one flag.</summary>
    private static int CompareByUser(FlagUse a, FlagUse b)
    {
        int c = a.Role.CompareTo(b.Role);
        if (c == 0) c = Compare(a.By, b.By);
        if (c == 0) c = Nullable.Compare(a.At, b.At);
        return c != 0 ? c : a.Access.CompareTo(b.Access);
    }

    /// <summary>A total order on flag references, for the steps one node sets or reads.</summary>
    private static int CompareByFlag(FlagUse a, FlagUse b)
    {
        int c = a.Role.CompareTo(b.Role);
        if (c == 0) c = Nullable.Compare(a.At, b.At);
        if (c == 0) c = Compare(a.Flag, b.Flag);
        return c != 0 ? c : a.Access.CompareTo(b.Access);
    }

    /// <summary>A total order on edges at one vertex, by the vertex at their other end.</summary>
    private static int CompareEdges(QuestEdge a, QuestEdge b, RecordId otherA, RecordId otherB)
    {
        int c = Compare(otherA, otherB);
        if (c == 0) c = a.Role.CompareTo(b.Role);
        return c != 0 ? c : a.Access.CompareTo(b.Access);
    }

    private static int Compare(RecordId a, RecordId b)
    {
        int c = string.CompareOrdinal(a.Type, b.Type);
        if (c == 0) c = string.CompareOrdinal(a.Namespace, b.Namespace);
        // Shorter keys come first, so numeric keys sort as numbers: "2" before "10", where ordinal
        // order alone gives "10" first.
        if (c == 0) c = a.Key.Length.CompareTo(b.Key.Length);
        return c != 0 ? c : string.CompareOrdinal(a.Key, b.Key);
    }

    public static QuestIndex Build(PluginSet plugins)
    {
        // ToDictionary throws ArgumentException if All yields one id twice.
        Dictionary<RecordId, LootRecord> loot = plugins.All<LootRecord>("loot").ToDictionary(l => l.Id);
        // Only items carrying KeyItem flags are kept. Keys and the dialogue item ops look items up
        // here, so other items give nothing.
        Dictionary<RecordId, KeyItemFlags> keyItems = plugins.All<ItemRecord>("item")
            .Where(i => i.KeyItem is not null).ToDictionary(i => i.Id, i => i.KeyItem!);
        Dictionary<RecordId, MemberFlags> members = plugins.All<EntityRecord>("entity")
            .Where(e => e.Member is not null).ToDictionary(e => e.Id, e => e.Member!);
        List<FlagUse> uses = [];
        List<ScriptStarter> starters = [];
        List<(RecordId, int, string)> texts = [];
        // Which dialogues run a battle – a party whose line leads to one starts it.
        HashSet<RecordId> battles = [];

        // The key items among these: an item itself, or each item a loot table drops.
        IEnumerable<KeyItemFlags> Keys(params RecordId?[] given) => given
            .OfType<RecordId>()
            .SelectMany(i => i.Type == "loot" && loot.TryGetValue(i, out LootRecord? l)
                ? l.Drops.Select(d => d.Item).OfType<RecordId>() : [i])
            .Where(keyItems.ContainsKey).Select(i => keyItems[i])
            .Distinct();

        // Handing out key items sets the flags that mark them held.
        void Give(IEnumerable<KeyItemFlags> keys, RecordId giver, int? at = null)
        {
            // Both the held flag and the region flag count as set by the giver. Use drops either
            // one when it is null.
            foreach (KeyItemFlags key in keys)
            {
                Use(key.Held, giver, FlagAccess.Set, FlagRole.ItemGiven, at: at);
                Use(key.Region, giver, FlagAccess.Set, FlagRole.ItemGiven, at: at);
            }
        }

        // Records one use of a flag; the engine's constant flags are left out.
        void Use(RecordId? flag, RecordId by, FlagAccess access, FlagRole role, bool inverted = false, int? at = null)
        {
            // Null flags and the two constant flags are dropped, so they never become vertices.
            if (flag is RecordId value && !IsConstant(value))
                uses.Add(new FlagUse(value, by, access, role, at, inverted));
        }

        // What one map object reads, sets and starts.
        void ObjectUses(RecordId voxel, MapObject o)
        {
            if (o.Visible is { } visible)
                Use(visible.Flag, voxel, FlagAccess.Read, FlagRole.ObjectVisible, visible.Invert);
            if (o.Enabled is { } enabled)
                Use(enabled.Flag, voxel, FlagAccess.Read, FlagRole.ObjectEnabled, enabled.Invert);
            // A used flag marked Clear is recorded as cleared, and otherwise as set. Only
            // containers and triggers use this; parties record their used flag below.
            FlagAccess used = o.Used is { Clear: true } ? FlagAccess.Clear : FlagAccess.Set;

            switch (o)
            {
                case ContainerObject container:
                    // The opened flag is both read and set, so it sits both upstream and
                    // downstream of the voxel.
                    Use(container.Opened, voxel, FlagAccess.Read, FlagRole.ContainerOpened);
                    Use(container.Opened, voxel, FlagAccess.Set, FlagRole.ContainerOpened);
                    Use(container.Exploded, voxel, FlagAccess.Read, FlagRole.ContainerExploded);
                    Use(container.Exploded, voxel, FlagAccess.Set, FlagRole.ContainerExploded);
                    Use(container.Used?.Flag, voxel, used, FlagRole.ObjectUsed);
                    Give(Keys(container.Item, container.Loot), voxel);
                    break;
                case TriggerObject trigger:
                    // Only a SetFlag trigger writes its Flag. Any other kind's Flag is not
                    // recorded.
                    if (trigger.Kind == TriggerKind.SetFlag)
                        Use(trigger.Flag, voxel, FlagAccess.Set, FlagRole.TriggerSets);
                    Use(trigger.Used?.Flag, voxel, used, FlagRole.ObjectUsed);
                    break;
                case MonsterPartyObject party:
                    if (party.Dialogue is RecordId talk)
                    {
                        // A silent party starts nothing and records no flags, even when it has a
                        // dialogue.
                        if (!party.Flags.HasFlag(PartyFlags.Silent))
                        {
                            starters.Add(new ScriptStarter(talk, voxel, null));
                            Use(party.Used?.Flag, voxel, FlagAccess.Set, FlagRole.PartyTalkedTo);
                            // battles is filled by the dialogue pass, which runs before the map
                            // pass. If the map pass ran first, it would record no PartyFought use
                            // and no loot for talking parties.
                            if (battles.Contains(talk))
                            {
                                Use(party.BattleFlag, voxel, FlagAccess.Set, FlagRole.PartyFought);
                                Give(Keys(party.Loot), voxel);
                            }
                        }
                    }
                    else
                    {
                        // A party without dialogue has its used flag both read and set as beaten.
                        Use(party.Used?.Flag, voxel, FlagAccess.Read, FlagRole.PartyBeaten);
                        Use(party.Used?.Flag, voxel, FlagAccess.Set, FlagRole.PartyBeaten);
                        Give(Keys(party.Loot), voxel);
                    }
                    break;
                case TeleporterObject door:
                    // Lock and trap flags count only at a nonzero level. The secret flag is read
                    // and set whatever the levels.
                    if (door.LockLevel != 0)
                    {
                        Use(door.LockFlag, voxel, FlagAccess.Read, FlagRole.DoorLocked);
                        Use(door.PickedFlag, voxel, FlagAccess.Set, FlagRole.DoorUnlocked);
                    }
                    if (door.TrapLevel != 0)
                    {
                        Use(door.TrapFlag, voxel, FlagAccess.Read, FlagRole.TrapArmed);
                        Use(door.DisarmFlag, voxel, FlagAccess.Set, FlagRole.TrapDisarmed);
                    }
                    Use(door.SecretFlag, voxel, FlagAccess.Read, FlagRole.SecretFound);
                    Use(door.SecretFlag, voxel, FlagAccess.Set, FlagRole.SecretFound);
                    break;
                case DialogueObject speaker:
                    starters.Add(new ScriptStarter(speaker.Script, voxel, null));
                    break;
            }
        }

        foreach (DialogueRecord d in plugins.All<DialogueRecord>("dialogue"))
        {
            foreach (DialogueNode node in d.Nodes)
            {
                // The node's own words.
                if (node.Text.Length > 0)
                    texts.Add((d.Id, node.Index, node.Text));
                // What a gesture does.
                foreach (DialogueOp op in node.Ops ?? [])
                {
                    // The branches are exclusive and the first match wins. A flag target with
                    // Check, Set or Clear is a flag use; any other command goes on to the checks
                    // below.
                    if (op.Target is RecordId target && target.Type == "flag"
                        && ScriptAccess(op.Command) is { } access)
                    {
                        Use(target, d.Id, access, FlagRole.ScriptOp, at: node.Index);
                    }
                    else if (op is { Command: DialogueCommand.RandomLine, Target: RecordId dispatched })
                    {
                        starters.Add(new ScriptStarter(dispatched, d.Id, node.Index));
                    }
                    else if (op.Command == DialogueCommand.Battle)
                    {
                        // This only marks the dialogue. The fight's flag and loot are recorded on
                        // the party that starts it.
                        battles.Add(d.Id);
                    }
                    else if (op is { Command: DialogueCommand.AddItem, Target: RecordId added }
                             && keyItems.TryGetValue(added, out KeyItemFlags? taken))
                    {
                        // Giving a key sets the flags that mark it held.
                        Give([taken], d.Id, node.Index);
                    }
                    else if (op is { Command: DialogueCommand.TakeItem, Target: RecordId removed }
                             && keyItems.TryGetValue(removed, out KeyItemFlags? taken2))
                    {
                        // Only Held is recorded as cleared; the region flag is not touched.
                        Use(taken2.Held, d.Id, FlagAccess.Clear, FlagRole.ItemTaken, at: node.Index);
                    }
                    else if (op is { Command: DialogueCommand.AddMember or DialogueCommand.RemoveMember,
                        Target: RecordId member } && members.TryGetValue(member, out MemberFlags? flags))
                    {
                        // Joining sets the joined flag and clears the left one; leaving does the reverse.
                        bool add = op.Command == DialogueCommand.AddMember;
                        FlagRole role = add ? FlagRole.Member : FlagRole.MemberRemoved;
                        Use(flags.Joined, d.Id, add ? FlagAccess.Set : FlagAccess.Clear, role, at: node.Index);
                        Use(flags.Left, d.Id, add ? FlagAccess.Clear : FlagAccess.Set, role, at: node.Index);
                    }
                }
            }
            // The flag a dialogue sets when it is done.
            if (d.DoneFlag is RecordId f)
                uses.Add(new FlagUse(f, d.Id, FlagAccess.Set, FlagRole.ScriptDone));

            // The flag a dialogue's battle sets.
            if (d.BattleFlag is RecordId b)
            {
                uses.Add(new FlagUse(b, d.Id, FlagAccess.Set, FlagRole.ScriptBattle));
            }
        }

        // A flag that derives from other flags reads them; a flag may add a journal entry.
        foreach (FlagRecord f in plugins.All<FlagRecord>("flag"))
        {
            foreach (RecordId input in f.Formula?.Inputs ?? [])
            {
                Use(input, f.Id, FlagAccess.Read, FlagRole.DerivedInput);
            }

            if (f.Journal is RecordId journal)
            {
                // This is recorded as the journal entry reading the flag, so the edge runs from
                // flag to entry, the same way as the listed link below.
                Use(f.Id, journal, FlagAccess.Read, FlagRole.JournalAdds);
            }
        }

        // A journal entry lists the flag it belongs to.
        foreach (JournalRecord j in plugins.All<JournalRecord>("journal"))
        {
            Use(j.Flag, j.Id, FlagAccess.Read, FlagRole.JournalListed);
        }

        // A map is a quest step wherever its objects read flags: the gates, the loot it
        // hands over, the fight it starts or is won in.
        foreach (MapRecord map in plugins.All<MapRecord>("map"))
        {
            foreach (MapObject o in map.Objects)
            {
                // Each object gets its own voxel id, so uses are told apart per object rather than
                // per map.
                ObjectUses(MapRecord.VoxelId(map.Id, o.Index), o);
            }
        }

        // A shop gives the key items it stocks.
        foreach (ShopRecord shop in plugins.All<ShopRecord>("shop"))
        {
            // The cast fits the stock to the nullable parameters of Keys. A stocked loot table
            // expands to its drops.
            Give(Keys(shop.Stock.Select(s => (RecordId?)s.Item).ToArray()), shop.Id);
        }

        // Each party member sets its joined, left and died flags.
        foreach ((RecordId id, MemberFlags flags) in members)
        {
            // A member's own record sets all three flags, in addition to what dialogue joins and
            // removes.
            Use(flags.Joined, id, FlagAccess.Set, FlagRole.Member);
            Use(flags.Left, id, FlagAccess.Set, FlagRole.Member);
            Use(flags.Died, id, FlagAccess.Set, FlagRole.Member);
        }

        // Each key item sets the flags that mark it held.
        foreach ((RecordId id, KeyItemFlags k) in keyItems)
        {
            Use(k.Held, id, FlagAccess.Set, FlagRole.KeyItem);
            Use(k.Region, id, FlagAccess.Set, FlagRole.KeyItem);
        }

        // A map's regions: entering one sets its flag.
        foreach (MapSetRecord set in plugins.All<MapSetRecord>("mapset"))
        {
            // A chunk without a region gives null and is dropped. Distinct records a region
            // spanning several chunks once.
            foreach (RecordId region in set.Chunks.Select(c => c.RegionFound(plugins, set.Id)).OfType<RecordId>().Distinct())
            {
                Use(region, set.Id, FlagAccess.Set, FlagRole.ChunkEntered);
            }
        }

        // The engine sets the state machine's flags, and reads the one for random skill checks.
        foreach (StateFlagsRecord s in plugins.All<StateFlagsRecord>("stateflags"))
        {
            IReadOnlyList<RecordId>[] runs = [s.MoonPhase, s.TimeOfDay, s.DayOfSeason, s.Season,
                s.DayOfWeek, s.Week, s.Rain, s.Terrain];
            foreach (RecordId flag in runs.SelectMany(run => run).Append(s.NewJournalEntry))
            {
                uses.Add(new FlagUse(flag, s.Id, FlagAccess.Set, FlagRole.Engine));
            }

            // This is the only flag the engine reads, and it may be absent.
            if (s.RandomSkillChecks is RecordId rolled)
                uses.Add(new FlagUse(rolled, s.Id, FlagAccess.Read, FlagRole.Engine));
        }

        return new QuestIndex(uses, starters, texts);
    }

    /// <summary>
    /// Each call copies its group. A key with no entries gives an empty list, since a lookup
    /// returns an empty group for a missing key.
    /// </summary>
    public IReadOnlyList<FlagUse> UsesOf(RecordId flag) => [.. _byFlag[flag]];
    public IReadOnlyList<FlagUse> UsesBy(RecordId record) => [.. _byUser[record]];
    /// <summary>
    /// Upstream lists the edges ending at the key, and Downstream those starting there. See Edge
    /// for which way each runs.
    /// </summary>
    public IReadOnlyList<QuestEdge> Upstream(RecordId key) => [.. _into[key]];
    public IReadOnlyList<QuestEdge> Downstream(RecordId key) => [.. _outOf[key]];
    /// <summary>Where dispatching this script starts, across every plugin.</summary>
    public IReadOnlyList<ScriptStarter> StartersOf(RecordId script) => [.. _startersOf[script]];
    /// <summary>What a dispatch point can start.</summary>
    public IReadOnlyList<ScriptStarter> StartedBy(RecordId record) => [.. _startedBy[record]];

    /// <summary>Every dialogue node whose text contains this, case-insensitive.</summary>
    public IReadOnlyList<(RecordId Author, int Node)> FindText(string text) => text.Length == 0
        ? []
        : [.. _text.Where(t => t.Text.Contains(text, StringComparison.OrdinalIgnoreCase)).Select(t => (t.Author, t.Node))];

    /// <summary>The engine's two constant flags, kept out of the graph.</summary>
    private static bool IsConstant(RecordId flag) =>
        flag.Namespace == "aidyn" && flag.Type == "flag" && flag.Key is "0" or "1";

    /// <summary>
    /// Returns null for every command that doesn't touch a flag's value.
    /// </summary>
    private static FlagAccess? ScriptAccess(DialogueCommand command) => command switch
    {
        DialogueCommand.CheckFlag => FlagAccess.Read,
        DialogueCommand.SetFlag => FlagAccess.Set,
        DialogueCommand.ClearFlag => FlagAccess.Clear,
        _ => null,
    };

    /// <summary>
    /// Reads run from flag to reader; sets and clears run from writer to flag. So a flag's upstream
    /// holds what writes it, and its downstream holds what reads it.
    /// </summary>
    private static QuestEdge Edge(FlagUse use) => use.Access == FlagAccess.Read
        ? new QuestEdge(use.Flag, use.By, use.Role, use.Access)
        : new QuestEdge(use.By, use.Flag, use.Role, use.Access);
}
