using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.Items;
using DRADALIA.Core.Magic;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Rng;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using MovementMode = DRADALIA.Core.Movement.MovementMode;

namespace DRADALIA.Core.Combat;

public sealed partial class Battle : IMagicHost
{
    /// <summary>
    /// Rolls a chest's gold, its equipment drops, its reagents and its item
    /// drops into the pools.
    /// </summary>
    private void AddChestLoot(LootRecord chest, EntityRecord entity)
    {
        var plugins = Game.Plugins;
        var inv = plugins.Singleton<InventoryRecord>();

        var random = Game.Random.Loot;
        GoldPool += random.Range(chest.GoldMin, chest.GoldMax);

        if (entity is not null) RollEquipmentDrops(chest, entity, random);

        // A chance of 0 skips the roll, so no draw is taken.
        if (chest.ReagentChance is not 0 && random.RollD(1, 100) <= chest.ReagentChance)
        {
            var item = new[] { inv.Spice, inv.Herb, inv.Gemstone }[random.Range(0, 2)];
            var nReag = random.Range(chest.ReagentMin, chest.ReagentMax);
            Add(item, nReag);
            // Reagent experience counts once, while drops below count once per item.
            ExperiencePool += ExperienceValue(item);
        }

        for (var i = 0; i < chest.Drops.Count; i++)
        {
            var drop = chest.Drops[i];
            if (drop.Chance is 0 || random.RollD(1, 100) > drop.Chance) continue;

            // draws only an amount from the first two rows
            var count = i < 2 ? random.Range(drop.Min, drop.Max) : 1;
            if (drop.Item is { } item)
            {
                Add(item, count);
                ExperiencePool += count * ExperienceValue(item);
            }
        }
    }

    /// <summary>
    /// The entity's armor, shield and first three weapons, each at its own
    /// chance. A known weapon drops only when its class is among the rules'
    /// dropped classes.
    /// </summary>
    private void RollEquipmentDrops(LootRecord chest, EntityRecord entity, IRandom random)
    {
        RollDrop(entity.Armor, chest.ArmorChance, random);
        RollDrop(entity.Shield, chest.ShieldChance, random);
        for (var i = 0; i < 3; i++)
        {
            // A missing weapon or chance becomes null and 0.
            RecordId? weapon = i < entity.Weapons.Count ? entity.Weapons[i] : null;
            var chance = i < chest.WeaponChances.Count ? chest.WeaponChances[i] : 0;
            // A known weapon whose class is not dropped is skipped without a roll. An id with no
            // record still rolls.
            if (weapon is { } id && Game.Plugins.TryGet<WeaponRecord>(id) is { } record &&
                _rules.DroppedClasses?.Contains(record.Class) != true) continue;
            RollDrop(weapon, chance, random);
        }
    }

    /// <summary>
    /// The experience an item is worth: a weapon's modifier, an armor's bonus,
    /// and an item's multiplier unless it is a potion.
    /// </summary>
    public int ExperienceValue(RecordId item) => item.Type switch
    {
        "weapon" => Game.Plugins.TryGet<WeaponRecord>(item)?.ExpModifier ?? 0,
        "armor" => Game.Plugins.TryGet<ArmorRecord>(item) is { } armor ? armor.ExpBonus : 0,
        "item" => Game.Plugins.TryGet<ItemRecord>(item) is { } any && any.Kind is not ItemKind.Potion ? any.ExpMultiplier : 0,
        _ => 0,
    };

    private void Add(RecordId item, int count)
    {
        // Counts of 0 or less and items missing from the catalog are dropped.
        if (count <= 0 || Game.Items.TryGet(item) is null) return;
        Loot.Add(item, count);
    }

    /// <summary>
    /// The kill flags: every boss among the first four enemies sets its flag.
    /// </summary>
    internal void SetKillFlags()
    {
        if (_rules.Bosses is not { } bosses) return;
        // Only the first four enemies can set kill flags.
        foreach (var id in Enemies.Take(4))
        {
            var boss = bosses.FirstOrDefault(b => b.Entity == id);
            if (boss is not null) Game.Flags.TrySet(boss.Flag, true);
        }
    }

    /// <summary>
    /// Draws the enemy list, takes the ally out of it when it is among the
    /// first four, and builds the battle.
    /// </summary>
    public static Battle Begin(GameState game, BattleSetup setup, Arena arena, CollisionWorld world, ICombatHost host = null)
    {
        var plugins = game.Plugins;
        var combat = plugins.Singleton<CombatRecord>();
        var random = game.Random.Combat;
        var cast = setup.EnemyList(game.Party, e => plugins.TryGet<EntityRecord>(e)?.Level ?? 0, random, combat.Fallback).ToList();
        // At most four enemies take the field, and the rest wait as reserves.
        var onField = Math.Min(cast.Count, 4);

        // The ally is recognised only among the first four. Its first occurrence is removed: with
        // 6 listed and the ally at index 1, 5 remain, 3 take the field, and NextReserve is 3.
        RecordId? ally = combat.Ally is { } a && cast.Take(4).Contains(a) ? a : null;
        if (ally is { } recruited)
        {
            cast.RemoveAt(cast.IndexOf(recruited));
            onField--;
        }

        var battle = new Battle(game, setup, arena, world, cast)
        {
            EnemiesOnField = onField, NextReserve = onField, Host = host
        };
        battle.Build(combat, ally);
        return battle;
    }

    /// <summary>
    /// The seats the renderer and its tests read, without a world: positions
    /// and animations need no movement model.
    /// </summary>
    internal static Battle Of(BattleSetup setup, CombatRecord rules, Arena arena, int partySize, int enemiesOnField, IReadOnlyList<Combatant> slots)
    {
        var battle = new Battle(null!, setup, arena, new(), [])
        {
            PartySize = partySize, EnemiesOnField = enemiesOnField, _rules = rules
        };
        for (var i = 0; i < slots.Count; i++) battle._slots[i] = slots[i];
        battle.Gui = CombatGui.For(battle);
        return battle;
    }

    /// <summary>
    /// A battle that only plays its ending out: the roster is neither sprung
    /// nor laid, so nothing is spawned.
    /// </summary>
    internal static Battle Ending(GameState game, BattleSetup setup, IReadOnlyList<RecordId> enemies)
    {
        // NextReserve equal to the count means no reserve ever waits.
        var battle = new Battle(game, setup, null!, new(), enemies) { NextReserve = enemies.Count };
        battle._rules = game.Plugins.Singleton<CombatRecord>();
        return battle;
    }

    /// <summary>
    /// The formation: 2 on an ambush, otherwise the encounter's own.
    /// </summary>
    private int CollisionByte => Setup.Ambush ? AmbushByte : Setup.CollisionByte;

    /// <summary>
    /// Seats the party, the ally and the enemies on their spawn points, sets
    /// the order and the first turn, and applies the encounter's rule.
    /// </summary>
    private void Build(CombatRecord rules, RecordId? ally)
    {
        var random = Game.Random.Combat;
        _rules = rules;

        // a fresh grid, then the surface heights over it
        Grid.Init(Arena.Map);
        Grid.Fill(World, Arena.Origin, ChunkKey.Of(Arena.Set, Arena.Chunk));

        // only an ambushed trip rolls, and the roll ends up in the party's spawn set.
        var surprise = CollisionByte == AmbushByte ? AmbushRoll(Game.Party, random) : 0;

        var partySlot = 0;
        foreach (var character in Game.Party.Slots)
        {
            // Dead or empty party seats take no slot, so later members move up.
            if (character is null || character.IsDead) continue;
            Add(partySlot, character, false, true, partySlot, surprise);
            partySlot++;
        }

        if (ally is RecordId id && Game.Recruit(id) is { } companion)
        {
            var armed = ArmFromList(companion, Game.Items);
            // The ally always takes letter 3 on the party's side.
            GiveAi(Add(partySlot, companion, false, true, 3, surprise), armed);
            partySlot++;
        }

        PartySize = partySlot;
        Danger = PartyDanger(rules);

        for (var i = 0; i < EnemiesOnField; i++)
        {
            // Enemies take slots after the party. Skipped kinds take no slot but still use up
            // their letter i.
            var kind = Enemies[i];
            if (rules.Bystanders.Contains(kind))
            {
                _problems.Add($"{kind} never fights, and is left out.");
                continue;
            }

            var sheet = Game.Recruit(kind);
            if (sheet is null)
            {
                // No plugin carries this kind, so no seat is drawn for it.
                _problems.Add($"{kind} is in no plugin.");
                continue;
            }

            var weapon = ArmFromList(sheet, Game.Items);

            // Shadow is quickened when the party carries his item.
            QuickenShadow(sheet);

            var added = Add(partySlot, sheet, hostile: true, party: false, letter: i, roll: surprise);
            GiveAi(added, weapon);
            // A later enemy overrides an earlier one's flee rule. The encounter flag below
            // overrides both.
            if (rules.NoFlee.Contains(kind)) CanFlee = false;
            else if (rules.Flee.Contains(kind)) CanFlee = true;

            // The leader is the highest base Intelligence, and a tie keeps the earlier enemy.
            if (Leader is null || sheet.Stats.Base(Stat.Intelligence) > Leader.Sheet.Stats.Base(Stat.Intelligence))
                Leader = added;
            LeaderSlot = Leader.Slot;
            LeaderMorale = Leader.Ai.Morale;

            partySlot++;
        }

        HasFleePoints = Enumerable.Range(0, 8).Any(i => Arena.Point(FleePoint(i)) is not null);

        // The order is built only after every seat is filled.
        Order.Build(this, random);
        Current = Order.Current(this);
        FocusAt(Current?.Cell ?? default);

        if (Setup.EncounterFlag is { } flag &&
            rules.FleeByEncounter.FirstOrDefault(e => e.Flag == flag) is { } flee)
            CanFlee = flee.CanFlee;

        _rooted = rules.Rooted ?? [];

        // The bodies are settled onto the ground at their cells.
        foreach (var combatant in Combatants)
        {
            var seek = BodyStart(Arena.Origin, combatant.Cell);
            combatant.Body.Sphere.Position = Body.SetDown(World, seek, combatant.Look.Radius, Game.Random.Combat).At;
            combatant.UpdateRadius(this);
            combatant.PlaceField(this);
        }

        var seat = Current?.Body.Sphere.Position ?? Arena.Origin + ZonePoint;
        CombatCamera = new(seat, Current?.Body.Heading ?? Vector2.UnitX);
        Gui = CombatGui.For(this);
        StartFirstTurn();
        Fade.In(FadePerTick);

        if (Rule is { } rule)
        {
            if (rule.HealsLeader && Game.Party.Slots[0] is { } leader)
                leader.Heal(leader.MaxHp - leader.Hp);
            KeelOverHits = rule.KeelOver?.Hits ?? 0;
        }
    }

    /// <summary>
    /// Arms a sheet from its weapon list: the third weapon first, then the
    /// first if the hand is still empty. The first is handed back as the
    /// spare only when both are listed.
    /// </summary>
    internal static ItemInstance ArmFromList(Character sheet, ItemCatalog items)
    {
        var weapons = sheet.Record.Weapons;
        var naked = weapons.Count > 0 ? weapons[0] : null;
        var melee = weapons.Count > 2 ? weapons[2] : null;

        // reset, so an arming keeps nothing from an earlier one
        sheet.Equipment.RemoveWeapon();
        sheet.Spares.Clear();
        if (melee is { } id) sheet.Equipment.EquipWeapon(new(items[id]));
        if (naked is { } other && sheet.Equipment.Weapon is null) sheet.Equipment.EquipWeapon(new(items[other]));
        // The spare is a new instance of the first weapon, and is given only when the third is
        // listed too.
        return naked is { } last && melee is not null ? new(items[last]) : null;
    }

    /// <summary>
    /// Replaces a live slot's record in place. Position, direction, flags,
    /// and the body all carry over, keyed by the slot.
    /// </summary>
    internal Combatant Recast(int slot, Character sheet)
    {
        var old = _slots[slot];
        var spare = ArmFromList(sheet, Game.Items);
        // The old body and flags are kept, and the look falls back to the old one.
        var fresh = new Combatant(slot, sheet, sheet.Record.Body ?? old.Look, old.Body, old.Flags)
        {
            MagicHost = this,
            Cell = old.Cell,
            TurnStart = old.TurnStart,
            Direction = old.Direction,
            Facing = old.Facing,
            ReadFrom = old.ReadFrom,
            Footprint = old.Footprint,
            Party = old.Party,
            Sounds = sheet.Record.Sounds
        };
        fresh.SetDefaultAction(_rules);

        // A caster starts on the first spell it knows.
        if (sheet.Spells.Count > 0) fresh.Spell = new(SpellSourceKind.Known, 0);

        _slots[slot] = fresh;

        GiveAi(fresh, spare);
        fresh.UpdateRadius(this);
        return fresh;
    }

    private void GiveAi(Combatant c, ItemInstance spare)
    {
        c.Controlled = true;
        c.Ai = EnemyAI.Init(c, spare, AllowsMelee, _rules.BossStyles?.Contains(c.Entity) == true);
    }

    /// <summary>
    /// The name of one of the arena's flee points.
    /// </summary>
    public static string FleePoint(int i) => string.Create(CultureInfo.InvariantCulture, $"flee{i}");

    /// <summary>
    /// The name of a spawn point: "good" or "bad", the set, and the letter.
    /// </summary>
    public static string SpawnPoint(bool good, int set, int letter)
        => string.Create(CultureInfo.InvariantCulture, $"{(good ? "good" : "bad")}{set}{(char)('a' + letter)}");

    /// <summary>
    /// Picks a spawn point by side, set and letter, together with the
    /// direction the seat faces. An ambush moves the party's set by the roll.
    /// </summary>
    public (string Match, ReferencePointObject Point, int Extra) Spawn(bool party, bool reserve, int letter, int roll, IRandom random)
    {
        // The cost is drawn before any branching, so every Spawn call advances the generator once.
        var cost = party || CollisionByte != 0 ? random.Range(1, 3) : random.Range(5, 7);

        var ani = Setup.AniByte;
        // A reserve uses set 0, and others use 4 - AniByte: AniByte 1 gives set 3, so letter 0
        // becomes "good3a".
        var set = reserve ? 0 : (byte)(4 - ani);
        var good = true;
        if (CollisionByte == 2)
        {
            good = false;
            if (party)
            {
                if (roll == 0) set = ani == 3 ? 3 : 4;
                else if (roll == 1 && ani != 0) set++;
                else if (roll >= 4 && ani != 3) set--;
            }
        }

        // Enemies take the opposite side from the party. Under CollisionByte 2 the party is "bad"
        // and the enemies "good".
        if (!party) good = !good;

        var name = SpawnPoint(good, set, letter);
        var point = Arena.Point(name);
        return (name, point, cost);
    }

    /// <summary>
    /// The ambush roll: the best ranger who can pay the stamina rolls against
    /// his intelligence and skill. 2 when nobody can.
    /// </summary>
    public static int AmbushRoll(Party party, IRandom random)
    {
        Character best = null;
        var bestScore = 0;
        foreach (var member in party.Slots)
        {
            if (member is null) continue;
            var score = member.Skills.Modified(Skill.Ranger);
            // A strictly higher Ranger score is needed, so ties keep the earlier member and a
            // score of 0 is never chosen. Stamina must cover max(1, 5 - score).
            if (bestScore >= score || member.Stats.Modified(Stat.Stamina) < Math.Max(1, 5 - score)) continue; // strict >
            bestScore = score;
            best = member;
        }

        if (best is null) return NoAmbushRoll; // nobody may help

        // For example, Intelligence 10 and Ranger 3 give a difficulty of 60.
        var difficulty = (ushort)(best.Stats.Modified(Stat.Intelligence) * 3 + bestScore * 10);
        var roll = random.RollD(1, 100);
        if (roll >= difficulty) return 0; // >= fails

        var step = Party.SkillCheckStep((short)(difficulty - roll));
        var cost = Math.Max(1, 5 - bestScore);
        if (best.Stats.Modified(Stat.Stamina) < cost) return 0; // too tired to pay
        best.DrainStamina(cost);
        return step;
    }

    private Combatant Add(int slot, Character sheet, bool hostile, bool party
        , int letter, int roll)
    {
        var (match, point, extra) = Spawn(party, false, letter, roll, Game.Random.Combat);
        // A missing point is recorded, and the seat falls back to ZonePoint through CellOf.
        if (point is null) _problems.Add($"{Arena.Map.Id} has no spawn {match}, where the original stops (FindReferencePointName).");
        return Make(slot, sheet, hostile, party, CellOf(point), extra, false);
    }

    /// <summary>
    /// FRP_X and FRP_Z are bytes, so a negative offset stores ff.
    /// </summary>
    internal static Vector2 CellOf(ReferencePointObject point)
        => point is null ? new(ZonePoint.X, ZonePoint.Z) : new((byte)(int)point.Position.X, (byte)(int)point.Position.Z);

    /// <summary>
    /// A cell's body origin on the arena, one unit up.
    /// </summary>
    internal static Vector3 BodyStart(Vector3 origin, Vector2 cell) => origin + new Vector3(cell.X, 1, cell.Y);

    private Combatant Make(int slot, Character sheet, bool hostile, bool party, Vector2 cell, int direction, bool nudge = true)
    {
        var look = sheet.Record.Body ?? NoBody;
        var footprint = Footprint(look);
        var seat = BodyStart(Arena.Origin, cell);
        // Only a nudged spawn draws from the combat generator, and Add never nudges.
        var body = Body.Spawn(World, seat, look, nudge ? Game.Random.Combat : null);
        body.Heading = Directions[direction];

        body.GiveUpTicks = SwingTicks;
        body.StaysWhenStalled = true;

        var flags = CombatantFlags.Active |
                    (hostile ? CombatantFlags.Hostile | CombatantFlags.FromEnemyList : CombatantFlags.None);
        var combatant = new Combatant(slot, sheet, look, body, flags)
        {
            MagicHost = this,
            Cell = cell,
            TurnStart = cell,
            Direction = direction,
            Facing = Directions[direction],
            ReadFrom = body.Sphere.Position,
            Footprint = footprint,
            Party = party,
            Sounds = sheet.Record.Sounds
        };

        Grid.Occupy((int)cell.X, (int)cell.Y, footprint);
        combatant.SetDefaultAction(_rules);

        // A caster starts on the first spell it knows.
        if (sheet.Spells.Count > 0) combatant.Spell = new(SpellSourceKind.Known, 0);

        _slots[slot] = combatant;
        Cue(new CombatantJoined(combatant));
        return combatant;
    }

    /// <summary>
    /// How many footprint cells a body claims: its scaled diameter, rounded,
    /// and at least one.
    /// </summary>
    public static int Footprint(EntityBody look)
    {
        var diameter = look.Radius * look.Scale;
        diameter += diameter;
        // The diameter rounds half away from zero and is at least 1: radius 0.6 gives 1 cell, and
        // radius 0.8 gives 2.
        var cells = Rounding.HalfAwayToByte(diameter);
        return cells > 0 ? cells : 1;
    }

    public string CombatText(int offset)
    {
        var block = Game.Plugins.All<StringsRecord>("strings").FirstOrDefault(s => s.Name == "Combat");
        return block?.Lines.ElementAtOrDefault(offset / 4) ?? "";
    }

    public int KeelOverHits { get; private set; }

    /// <summary>
    /// Keel over: until the counter is spent, every blow on the rule's member
    /// costs one point and one hit; the last one takes all his Strength.
    /// </summary>
    internal int KeelOver(Combatant t, int damage)
    {
        // Blows that are not on the rule's member, and zero damage, pass through unchanged.
        if (damage is 0 || Rule?.KeelOver is not { } keel || t.Entity != keel.Member) return damage;
        LogHpLoss(t, 1);
        KeelOverHits = (byte)(KeelOverHits - 1);
        if (KeelOverHits is 0)
        {
            // Strength is lowered by its own modified value, leaving none.
            t.Sheet.Stats.ChangeCurrent(Stat.Strength, -t.Sheet.Stats.Modified(Stat.Strength));
            t.UpdateActive(this);
        }

        return 1;
    }

    /// <summary>
    /// Whether the first seat has spent its keel-over counter.
    /// </summary>
    internal bool KeelsOver(Combatant t) => Rule?.KeelOver is not null && t.Slot is 0 && KeelOverHits is 0;

    public ShadowRule ShadowRules => _rules.Shadow;

    /// <summary>
    /// Shadow himself, while he is not freed.
    /// </summary>
    public Combatant Shadow => ShadowRules is { } rules
        ? Combatants.FirstOrDefault(c => c.Entity == rules.Entity && !c.Freed)
        : null;

    /// <summary>
    /// The combatant that merges with Shadow, while he is not freed.
    /// </summary>
    public Combatant Merger => ShadowRules is { } rules
        ? Combatants.FirstOrDefault(c => c.Entity == rules.Merges && !c.Freed)
        : null;

    /// <summary>
    /// The rounds he has fought on.
    /// </summary>
    public int ShadowRounds { get; private set; }

    /// <summary>
    /// Whether the party carries the item that makes Shadow fast.
    /// </summary>
    public bool PartyHasShadowItem => ShadowRules is { } rules && Game.Party.HasItem(rules.Item);

    /// <summary>
    /// Raises Shadow's Dexterity to the rule's value once the party carries
    /// the item.
    /// </summary>
    private void QuickenShadow(Character sheet)
    {
        var rules = ShadowRules;
        if (rules is null || sheet.Entity != rules.Entity || !PartyHasShadowItem) return;
        var extra = rules.Dexterity - sheet.Stats.Base(Stat.Dexterity);
        if (extra > 0) sheet.Stats.Train(Stat.Dexterity, extra);
    }

    /// <summary>
    /// Whether a combatant is inside Shadow's ring, or, for Shadow himself,
    /// whether anybody is.
    /// </summary>
    public bool NearShadow(Combatant combatant)
    {
        var shadow = Shadow;
        if (shadow is null) return false;
        var radius = ShadowRules.Radius;
        return combatant != shadow
            ? Within(combatant, shadow, radius)
            : Combatants.Any(other => other != shadow && Within(other, shadow, radius));
    }

    private static bool Within(Combatant a, Combatant b, float radius)
    {
        var dx = a.Cell.X - b.Cell.X;
        var dy = a.Cell.Y - b.Cell.Y;
        // The box test screens first. The circle is strict, so a cell exactly at the radius is
        // outside.
        return Math.Abs(dx) <= radius && Math.Abs(dy) <= radius && dx * dx + dy * dy < radius * radius;
    }

    /// <summary>
    /// "... is caught in a vortex!": drawn only when the trapped combatant is
    /// the one acting, and never for Shadow himself.
    /// </summary>
    internal void CaughtInVortex(Combatant combatant)
    {
        if (combatant == Current && combatant != Shadow) SayBoth(VortexLine, combatant.Sheet.Name);
    }

    /// <summary>
    /// A combatant inside Shadow's ring has its radius, field and ring
    /// brought up to date from where it stands.
    /// </summary>
    private void FollowNearShadow(Combatant current)
    {
        if (current.Radius is 1 || Shadow is null || !NearShadow(current)) return;
        current.UpdateRadius(this);
        current.Body.Field = (current.Body.Sphere.Position, current.Radius);
        var held = current.TurnStart;
        current.TurnStart = current.Cell; // the ring reads the live cell
        Ring.Update(this, current);
        current.TurnStart = held;
    }

    /// <summary>
    /// Shadow aims at the first seat once the party carries his item.
    /// </summary>
    private (int X, int Z) ShadowGoal(EnemyAI ai, (int X, int Z) goal)
    {
        return ai.Combatant == Shadow && PartyHasShadowItem && _slots[0] is { } monk
            ? Cell8(monk)
            : goal;
    }

    /// <summary>
    /// Cuts a path short where it first enters Shadow's ring.
    /// </summary>
    private void SmoothPathRoundShadow(EnemyAI ai)
    {
        if (ai.Combatant.Radius is 1 || Shadow is not { } shadow) return;
        var previous = new Vector2((sbyte)_path[ai.PathPlace].X, (sbyte)_path[ai.PathPlace].Z);
        for (var i = ai.PathPlace + 1; i < ai.PathLength; i++)
        {
            var step = new Vector2((sbyte)_path[i].X, (sbyte)_path[i].Z);
            if (ClipToCircle(shadow.Cell, ShadowRules.Radius, previous, step) is { } hit)
            {
                // The path is cut to end on the step where it first meets the ring, and that step
                // is moved to the hit point.
                ai.PathLength = (byte)(i + 1);
                _path[i] = (ArenaGrid.CellOf(hit.X) & 0xff, ArenaGrid.CellOf(hit.Y) & 0xff);
                break;
            }

            previous = step;
        }
    }
}
