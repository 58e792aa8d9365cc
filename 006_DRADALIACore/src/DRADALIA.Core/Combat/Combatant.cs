using System.Numerics;
using DRADALIA.Core.Audio;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Items;
using DRADALIA.Core.Magic;
using DRADALIA.Core.Movement;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Combat;

/// <summary>
/// A figure in battle – a party member facing, or standing for, the players, or one of the
/// things they fight. Short-lived, unlike the party slot that may back it, so testing a round
/// touches nothing persistent.
/// </summary>
public sealed class Combatant
{
	/// <summary>
	/// Indices into _held, which has exactly three entries.
	/// </summary>
	public const int HandSlot = 0;
	public const int ArmSlot = 1;
	public const int NotesSlot = 2;
	public const float NotesRaise = 1f;

	/// <summary>The locators a figure holds a shield and a sword by, when its look is unset.</summary>
	private static readonly int[] DefaultLocators = [0, 2, 3];

	/// <summary>The instrument a playing figure holds out.</summary>
	public static readonly RecordId NotesScene = RecordId.Hex("scene", 0x1ABB);

	/// <summary>The cover radius a given Dexterity carries, in cells.</summary>
	public static readonly IReadOnlyList<byte> RadiusByDexterity =
	[
		0, 0, 0, 3, 7, 12, 16, 21, 26, 28, 30, 33, 36, 38
	];

	/// <summary>
	/// RadiusFor can return 14 for a Dexterity above the table's last entry (38); UpdateRadius cuts
	/// that to 13.
	/// </summary>
	public const int MostRadius = 13;

	/// <summary>How far beyond each body's radius a blow still connects, in metres.</summary>
	public const float Reach = 0.75f;

	/// <summary>Which items this figure holds, by locator slot.</summary>
	private readonly HeldModel?[] _held = new HeldModel?[3];

	/// <summary>Which items this figure holds, indexed by <see cref="HandSlot"/>, <see cref="ArmSlot"/> and <see cref="NotesSlot"/>.</summary>
	public IReadOnlyList<HeldModel?> Held => _held;

	/// <summary>Stands the chosen kit up in its hands – no check, for a figure the player didn't pick.</summary>
	internal void EquipVisuals(CombatRecord? rules)
	{
		RecordId? weaponModel;
		// Defaults are locator 2 for the arm and locator 0 for the hand, from DefaultLocators.
		int leftLocator = DefaultLocators[1], rightLocator = DefaultLocators[0];
		// Both slots are cleared before the kit is re-read, so a dropped weapon or shield leaves
		// no model behind.
		_held[ArmSlot] = _held[HandSlot] = null;
		// A shield is shown only when the character record carries a shield skill.
		weaponModel = Sheet.Record.ShieldSkill is not null ? Sheet.Equipment.Shield?.Item.Armor?.Model : null;
		RecordId? drawn = null;
		// A flask takes the hand ahead of any weapon.
		if (Action == CombatAction.Flask)
			drawn = Battle.FlaskScene;
		else if (Action != CombatAction.None && Sheet.Equipment.Weapon?.Item.Weapon is { } weapon)
		{
			// A missile weapon puts the missile scene in the hand and the weapon's own model on
			// the arm, replacing the shield.
			if (rules?.Missiles?.FirstOrDefault(m => m.Weapon == weapon.Id) is { Scene: { } missileScene })
			{
				drawn = missileScene;
				weaponModel = weapon.Model;
				// rules cannot be null here, since a missile entry was just found in it. Figures
				// listed in OtherHand swap locators 0 and 1.
				var otherHand = rules!.OtherHand?.Contains(Entity) == true;
				rightLocator = otherHand ? 1 : 0;
				leftLocator = otherHand ? 0 : 1;
			}
			else
				drawn = weapon.Model;
		}
		if (weaponModel is { } armShown)
			_held[ArmSlot] = new HeldModel(armShown, leftLocator);
		// Entities listed as UndrawnWeapons never show a hand model, but HandLocator is still
		// updated below.
		if (drawn is { } weaponShown && rules?.UndrawnWeapons?.Contains(Entity) != true)
			_held[HandSlot] = new HeldModel(weaponShown, rightLocator);
		// Read by whatever places the hand item; it may differ from HandSlot after a missile swap.
		HandLocator = rightLocator;
	}

	/// <summary>Empties the right hand.</summary>
	internal void EmptyHand() => _held[HandSlot] = null;

	/// <summary>Which locator the hand carries in – the slot <see cref="EquipVisuals"/> left.</summary>
	public int HandLocator { get; private set; } = HandSlot;

	/// <summary>
	/// Reads the named locator's grip out of the model this figure stands in, if that slot is
	/// occupied – set once a body's spawned and watchers loaded. Left null, the fallbacks below
	/// still place everything.
	/// </summary>
	public Func<int, Vector3?>? LocatorAt { get; set; }

	/// <summary>Takes the music scene up or sets it away.</summary>
	internal void HoldNotes(bool held) =>
		_held[NotesSlot] = held ? new HeldModel(NotesScene, DefaultLocators[NotesSlot], NotesRaise) : null;

	/// <summary>What the figure is doing this turn.</summary>
	public CombatAction Action { get; internal set; }

	/// <summary>Whether a weapon or flask is stood up in the hand.</summary>
	public bool Drawn { get; internal set; }

	/// <summary>Laying on hands or healing with herbs this round.</summary>
	public bool Healing => (Flags & (CombatantFlags.LayOnHands | CombatantFlags.HealWithHerbs)) != 0;

	/// <summary>Hits taken this round, shown beside the name.</summary>
	public int Damage { get; internal set; }

	/// <summary>Hits restored this round.</summary>
	public int Healed { get; internal set; }

	/// <summary>Whether a charmed creature has been freed – felled by the charmer, or knocked out cold.</summary>
	public bool Freed { get; internal set; }

	/// <summary>What the side that felled a charm figure is marked with: rrGGBB, over its body.</summary>
	public float? Mark { get; internal set; }

	/// <summary>Ticks left before <see cref="Mark"/> goes – once the player has seen it.</summary>
	internal int MarkTicks { get; set; }

	/// <summary>Whether the forest's bramble is burned away – by the player's side, or the fire itself.</summary>
	public bool Unfogged { get; internal set; }

	/// <summary>
	/// Whose pose is playing: a figure with its own character holds an idle between strokes;
	/// the rest, left on their last frame.
	/// </summary>
	public bool PoseHeld { get; internal set; }

	/// <summary>Ticks left to fade the corpse out – zero once spent.</summary>
	public int Fading { get; internal set; }

	/// <summary>The vanishing corpse's opacity, read back by the renderer as its tick sink.</summary>
	public byte Alpha =>
		Freed && Fading < 60
			? (byte)(Fading / 60f * 255f)
			: (byte)255;

	/// <summary>Slain this round – once, since the corpse falls and stops changing.</summary>
	internal bool Fallen { get; set; }

	/// <summary>The Explode spell's damage this round, if the figure cast it – hit for exactly this much once.</summary>
	internal (int Request, int Repeats) OneShot { get; set; }

	/// <summary>
	/// Restores the figure's default pre-turn readiness <i>and</i> the matching weapon visual.
	/// </summary>
	internal void SetDefaultAction(CombatRecord? rules)
	{
		var weapon = Sheet.Equipment.Weapon;
		// Drawn stays false with no weapon, and for any weapon without a missile entry.
		Drawn = false;
		if (weapon?.Item.Weapon is not { } weaponRecord)
		{
			Action = CombatAction.None;
		}
		else
		{
			// Range 0 always means melee, whatever the weapon's class or CloseRange listing.
			if (weaponRecord.Range == 0)
				Action = CombatAction.Melee;
			else if (weaponRecord.Class is WeaponClass.Thrown or WeaponClass.Pole ||
				rules?.CloseRange?.Contains(weaponRecord.Id) == true)
				Action = CombatAction.MeleeOrRanged;
			else
				Action = CombatAction.Ranged;
			// Ranged visibility depends on the readied missile record too.
			Drawn = rules?.Missiles?.Any(m => m.Weapon == weaponRecord.Id) == true;
		}
		// Must follow the Action assignment, since EquipVisuals reads Action to choose the hand
		// model.
		EquipVisuals(rules);
	}

	public BodyTint Tint { get; } = new();

	public BodyAudio Audio { get; } = new();

	/// <summary>
	/// Opponent this figure's last attack aimed at this turn – synced from the headless
	/// sim (<see cref="Battle.LastTargetOf"/>) and fed to the model's blow-and-recoil
	/// animation before each tick (<see cref="BattleBodies.SyncStrikes"/>). -1 when none.
	/// </summary>
	public int LastTarget { get; internal set; } = -1;

	/// <summary>
	/// The outcome margin of this figure's last attack this turn: non-negative on a landed blow
	/// (how far the roll beat the mark – 0 the narrowest hit, above ~48 the deepest), -1 on a miss.
	/// Synced beside <see cref="LastTarget"/>, fed to the model's blow-and-recoil animation too.
	/// A charge or tick carries its mark and sets it every round it goes – the eyes close on each
	/// and open only on a fumble, holding the chant the spell begins with before.
	/// </summary>
	public int CastMargin { get; internal set; } = -1;

	internal Combatant(int slot, Character? sheet, EntityBody look, Body body, CombatantFlags flags)
	{
		Slot = slot;
		Sheet = sheet;
		Look = look;
		Body = body;
		Flags = flags;
	}

	/// <summary>The party slot this figure stands for, or -1 for an enemy.</summary>
	public int Slot { get; }

	/// <summary>The party member's live sheet, or null for an enemy.</summary>
	public Character? Sheet { get; }

	/// <summary>The roster entity this figure is – the snapshot's own for a party member, where <see cref="Look"/> is too.</summary>
	public RecordId Entity => Sheet.Entity;

	/// <summary>
	/// What it looks like – the party member's own proportions for a party figure
	/// (<see cref="Characters.CharacterRecord.Look"/>), so the model and everything derived from it follow.
	/// </summary>
	public EntityBody Look { get; internal set; }

	public Body Body { get; }

	/// <summary>What this figure says, by expression – a character's own, else its kind's default.</summary>
	public BodySounds? Sounds { get; init; }

	/// <summary>Party, hostile or flying – see <see cref="CombatantFlags"/>.</summary>
	public CombatantFlags Flags { get; internal set; }

	public bool Hostile => Flags.HasFlag(CombatantFlags.Hostile);

	/// <summary>A figure of the player's own side – <see cref="Slot"/> is not its index, so by this.</summary>
	public bool Party { get; internal init; }

	public bool Controlled { get; internal set; }

	/// <summary>
	/// Still capable of acting this round – conscious, not immobilised, and with every base
	/// stat intact. Recomputed when the round opens
	/// (<see cref="UpdateActive"/>); ticks and slides still run for a figure
	/// that will not act, so the scene keeps moving.
	/// </summary>
	public bool Active => Flags.HasFlag(CombatantFlags.Active);

	/// <summary>Standing place, in the battle's own metres – a coordinate against origin, not a map cell.</summary>
	public Vector2 Cell { get; internal set; }

	public Vector2 TurnStart { get; internal set; }

	/// <summary>Which way it faces – compass, read back off the body each tick.</summary>
	public int Direction { get; internal set; }

	/// <summary>Unit vector it faces along, in the battle's own ground plane — its <see cref="Body.Heading"/> each tick. The predictions' attack cone and advance matching test a chosen place against this.</summary>
	public Vector2 Facing { get; internal set; }

	/// <summary>
	/// UpdateFromBody counts this up to 3; after that, further moves set the Moved flag instead.
	/// </summary>
	public int Moves { get; internal set; }

	/// <summary>Fled the fight, out both bodies' reach – off to one side, past the grid, until the round ends.</summary>
	public bool Gone => Flags.HasFlag(CombatantFlags.Gone);

	/// <summary>
	/// Holds a sustained spell going this round: stays put at the cost of everything else
	/// (<see cref="UpdateRadius"/>).
	/// </summary>
	public bool Performing => Flags.HasFlag(CombatantFlags.Performing);

	/// <summary>
	/// Someone stepped into reach this round – cover holds in melee, so the shrinking is the
	/// one temporary thing attacked back (<see cref="UpdateRadius"/>).
	/// </summary>
	public bool Engaged => Flags.HasFlag(CombatantFlags.Engaged);

	/// <summary>Cover radius, in cells – recomputed each round (<see cref="UpdateRadius"/>).</summary>
	public int Radius { get; internal set; }

	/// <summary>Cells its body covers, x by z – 1 by 1 ground, 2 by 2 flying (<see cref="CombatSimulator.FootprintOf"/>).</summary>
	public int Footprint { get; internal set; }

	/// <summary>
	/// Past its break-off morale – backs off and recovers instead of fighting.
	/// Set true by <see cref="Battle.RunAiTick"/> when its <see cref="Ai"/>'s morale drops to
	/// this <see cref="MoraleThreshold"/>, false once morale recovers, and true from spawn if
	/// the bestiary says the kind never stands (<see cref="DRADALIA.Plugins.Records.EnemyRecord.Routs"/>).
	/// </summary>
	public bool Fleeing => Ai?.IsFleeing ?? false;

	/// <summary>The enemy's own AI – the whole morale cadence and counter loop – null for party figures.</summary>
	public EnemyAI? Ai { get; internal set; }

	/// <summary>Target slot mirrored through <see cref="Look"/>'s budget with doll-id swaps (0→1).</summary>
	public int Mirror { get; internal set; }

	/// <summary>
	/// Null for figures without an AI. Writes are dropped then, and writing null is dropped as
	/// well.
	/// </summary>
	public int? Morale
	{
		get => Ai?.Morale;
		set
		{
			// Stored as an sbyte, so only -128..127 survives the cast unchanged.
			if (Ai is { } a && value is { } morale)
				a.Morale = (sbyte)morale;
		}
	}

	/// <summary>
	/// Owed a fresh morale roll – set off the hook (<see cref="Battle.NotPanickingMove"/>) when
	/// something calmed the figure mid-turn, picked up before the next spell test
	/// (<see cref="Battle.CheckDueMorale"/>). Immobilised figures never do.
	/// </summary>
	public bool MoraleCheckDue
	{
		// A figure without an AI always reads false, and setting it does nothing.
		get => Ai?.Flags.HasFlag(AiFlags.CheckDue) == true;
		set { if (Ai is { } a) a.Flags = value ? a.Flags | AiFlags.CheckDue : a.Flags & ~AiFlags.CheckDue; }
	}

	/// <summary>
	/// Immobilised (web, pikemen stance) – rooted, unable to move or change a turn;
	/// grappled at close range but still swinging if in reach. Refreshed each round by
	/// <see cref="UpdateActive"/>, like <see cref="Active"/>.
	/// </summary>
	public bool IsImmobilised =>
		Sheet.Effects.Any(e => e.Effects.Any(x => x is ImmobiliseEffect));

	/// <summary>
	/// Cover radius with field-radius effects applied – Shadow Siren's vortex additively per
	/// counter. Expiry recalculates (the caller rewrites <see cref="Radius"/> each round).
	/// </summary>
	public int RadiusWithEffects(int radius)
	{
		foreach (var active in Sheet.Effects)
			foreach (var fr in active.Effects.OfType<FieldRadiusEffect>())
			{
				// Each effect's amount scales with the power it was cast at.
				int amount = fr.Amount.At(active.Power);
				// Negative amounts never take the radius below 1. Radius 5 with -3 gives 2; with
				// -5 or -7 it gives 1.
				radius = (byte)(amount >= 0
					? radius + amount
					: (-amount < radius ? radius + amount : 1));
			}
		return radius;
	}

	/// <summary>How this figure casts spells (melee/seeker/burst down) – null for non-caster enemies.</summary>
	internal IMagicHost? MagicHost { get; init; }

	public override string ToString() => $"{Slot}: {Sheet.Name}";

	/// <summary>
	/// What this figure means to cast this turn – picked through
	/// <see cref="Battle.SetCurrentSpell"/>, defaulting to the first known on entering
	/// <see cref="CombatAction.CastSpell"/> (<see cref="Battle.PrepareAction"/>). Cover caps
	/// field radii (<see cref="UpdateRadius"/>); elsewhere it's used from entering
	/// until the cast fires.
	/// </summary>
	public SpellChoice Spell { get; internal set; }

	/// <summary>The action chosen before drawing a flask and therefore restored if it fails.</summary>
	internal CombatAction HeldAction { get; set; }

	/// <summary>
	/// The item this figure held out before drawing up, while <see cref="Action"/> is
	/// <see cref="CombatAction.Flask"/> – what the round pours.
	/// </summary>
	public Item? Potion { get; internal set; }

	/// <summary>A flask the figure holds out.</summary>
	public bool HoldsFlask => Action == CombatAction.Flask && Potion is not null && Potions.IsFlask(Potion);

	/// <summary>What the figure is meant to cast – <see cref="Spell"/>, read off its sheet or equipment.</summary>
	public SpellSource? CurrentSpell(MagicRules? magic) => SpellOf(Spell, magic);

	/// <summary>What a given choice means on this figure's sheet and equipment (<see cref="SpellChoice.None"/> is null).</summary>
	public SpellSource? SpellOf(SpellChoice choice, MagicRules? magic)
	{
		// Known spells index the sheet's spell list; an out-of-range index yields null rather than
		// throwing.
		switch (choice.Source)
		{
			case SpellSourceKind.Known:
				return choice.Index >= 0 && choice.Index < Sheet.Spells.Count
					? SpellSource.From(Sheet.Spells[choice.Index]) : null;
			case SpellSourceKind.None:
				return null;
		}
		var equipment = Sheet.Equipment;
		// Any other kind indexes the carried gear, with the same range check.
		var gear = choice.Source switch
		{
			SpellSourceKind.Armor => equipment.Armor,
			SpellSourceKind.Shield => equipment.Shield,
			SpellSourceKind.Weapon => equipment.Weapon,
			_ => choice.Index >= 0 && choice.Index < equipment.Gear.Count ? equipment.Gear[choice.Index] : null
		};
		// The item needs a spell bonus, and the magic rules must define that spell; otherwise the
		// result is null.
		if (gear?.Item.Bonuses.Spell is not { } perk ||
			magic?.Spell(perk.Spell) is not { } definition) return null;
		return new SpellSource(definition, Known: null, Item: gear, ItemLevel: perk.Level);
	}

	/// <summary>Draws a potion in place of the current action, remembering that action.</summary>
	internal void HoldPotion(Item potion, Battle battle)
	{
		// A second potion drawn while already on a flask keeps the action from before the first
		// one.
		if (Action != CombatAction.Flask)
			HeldAction = Action;
		Action = CombatAction.Flask;
		Potion = potion;
		Drawn = Potions.IsFlask(potion);
		EquipVisuals(battle.Rules);
		// Drawing a potion ends any sustained performance and any healing this round.
		if (Performing) StopPerforming(battle);
		Flags &= ~(CombatantFlags.LayOnHands | CombatantFlags.HealWithHerbs);
	}

	internal void RevertAction(PartyInventory? inventory, CombatRecord? rules)
	{
		Flags &= ~(CombatantFlags.LayOnHands | CombatantFlags.HealWithHerbs);
		// Only a drawn potion has anything to undo; the healing flags are cleared regardless.
		if (Action != CombatAction.Flask || Potion is not { } potion) return;
		if (Potions.IsFlask(potion))
		{
			// A flask still in the inventory stays held.
			if (inventory?.Has(potion.Id) == true) return;
			// A used-up flask leaves no action, while a non-flask restores the earlier one.
			Action = CombatAction.None;
		}
		else
		{
			Action = HeldAction;
		}
		Potion = null;
		Drawn = false;
		// Visuals are refreshed last, after Action and Drawn are settled, since EquipVisuals reads
		// Action.
		EquipVisuals(rules);
	}

	/// <summary>What this figure means to cast (<see cref="Spell"/>) – null when it has nothing fit to cast.</summary>
	internal SpellSource? CurrentSpell(Battle battle) => CurrentSpell(battle.Game?.Rules.Magic);

	/// <summary>The party slot this figure stands for – <see cref="Slot"/> is not the index, so matched by entity.</summary>
	internal int PartySlot(Party party)
	{
		// Linear search by entity; -1 when the figure is not in the party.
		for (var i = 0; i < party.Slots.Count; i++)
			if (party.Slots[i] is { } member && member.Entity == Entity) return i;
		return -1;
	}

	/// <summary>
	/// The cover radius <paramref name="dexterity"/> carries – the count of
	/// <see cref="RadiusByDexterity"/> a reading passes, which yields the table as keyed.
	/// </summary>
	public static int RadiusFor(int dexterity)
	{
		// Dexterity 8 passes 0, 0, 0, 3 and 7, giving 5. Dexterity 0 passes nothing, giving 0.
		var radius = 0;
		while (radius < RadiusByDexterity.Count && RadiusByDexterity[radius] < dexterity) radius++;
		return radius;
	}

	/// <summary>
	/// Recomputes this figure's cover radius (<see cref="RadiusFor"/> the modified Dexterity, with
	/// field-radius effects, cut to one cell in melee or while performing, running
	/// <see cref="Battle.CaughtInVortex"/> for Shadow Siren's reversed kind).
	/// </summary>
	public void UpdateRadius(Battle battle)
	{
		var radius = RadiusFor(Sheet.Stats.Modified(Stat.Dexterity));
		radius = RadiusWithEffects(radius);
		// Engaged is rebuilt each round, so it is cleared before the opponent check.
		Flags &= ~CombatantFlags.Engaged;
		// Contact wins over everything: the radius drops to one, and a performance is broken off.
		if (!battle.FreeOfOpponents(this))
		{
			Flags |= CombatantFlags.Engaged;
			radius = Math.Min(radius, 1);
			if (Performing) StopPerforming(battle);
		}
		else if (Performing)
		{
			// Concentration – covering a sustained spell costs the lone cell.
			radius = Math.Min(radius, 1);
		}
		else if (battle.NearShadow(this))
		{
			battle.CaughtInVortex(this);
			radius = 1;
		}
		// The table cap is applied after effects, which can also push the radius past 13.
		radius = Math.Min(radius, MostRadius);
		// Rooting comes last, so it overrides every rule above with zero.
		if (battle.Rooted(Entity)) radius = 0;
		Radius = radius;
	}

	/// <summary>
	/// Sets a sustained spell down and the notes taken back into the hand, clearing any
	/// <see cref="Battle.TroubadourBonus"/> nothing is charming by any more.
	/// </summary>
	internal void StopPerforming(Battle? battle)
	{
		Flags &= ~CombatantFlags.Performing;
		HoldNotes(false);
		// Without a battle, only the flag and the notes are cleared.
		if (battle is not null)
			battle.TroubadourBonus = 0;
	}

	/// <summary>
	/// Within reach of <paramref name="other"/> – radii and the body reaches summed, plus
	/// play's own contact allowance.
	/// </summary>
	public bool IsWithinReach(Battle battle, Combatant other)
	{
		// A freed figure is never in reach of anyone, and no one is in reach of it.
		if (Freed || other.Freed) return false;
		// Both figures are re-read first, so the distance uses current physics positions.
		SyncFromBody(battle);
		other.SyncFromBody(battle);
		// Two bodies of radius 0.5 connect within 1.75 metres.
		var allowance = BodyRadius(this) + BodyRadius(other) + Reach;
		return Vector2.Distance(Cell, other.Cell) <= allowance;
	}

	/// <summary>The radius of a figure's body – the scaled fighting capsule's half-width, else its physics sphere.</summary>
	internal static float BodyRadius(Combatant c) => MathF.Max(c.Body.ScaledRadius, c.Body.Sphere.Radius);

	/// <summary>
	/// The body position <see cref="SyncFromBody"/> last read – kept beside <see cref="_readCell"/>
	/// so a reposition (<see cref="UpdateFromBody"/>) recognises its own write and skips the
	/// re-read rather than bouncing back through a global round trip.
	/// </summary>
	private Vector3 _readFrom;
	private Vector2 _readCell;

	/// <summary>The body position <i>as last synced</i> – the one write reposition outside a localised per-figure pass (a round boundary, the arena rebased in bulk) makes besides <see cref="SyncFromBody"/>.</summary>
	internal Vector3 ReadFrom
	{
		get => _readFrom;
		// The current Cell is captured with the position, so an unchanged body re-read later keeps
		// this Cell rather than recomputing it.
		set { _readFrom = value; _readCell = Cell; }
	}

	/// <summary>
	/// Reads position back off the physics body – when it has moved in world space since last
	/// read (<see cref="ReadFrom"/>), and cheaply when it hasn't, since this runs around every
	/// full pass of battle: movement slides the body, and the AI re-reads it through here
	/// before deciding the next move.
	/// </summary>
	/// <remarks>
	/// Ground figures' feet follow the floor heightmap at their cell (<see cref="BattleBodies"/>);
	/// winged figures and aquatic ones stand where their action put them – floating clear, or
	/// running along the bed at their own depth, which is how a kelpie's action reads as swimming.
	/// </remarks>
	public void SyncFromBody(Battle battle)
	{
		// Free the cell(s) leaving before taking the new footprint – both outcomes rewrite Cell,
		// and reading it after would vacate where the figure is going and leave where it was stood.
		battle.Grid.Vacate(ArenaGrid.CellOf(Cell.X), ArenaGrid.CellOf(Cell.Y), Footprint);
		// Unchanged position means the cached cell is reused.
		if (Body.Sphere.Position != _readFrom)
		{
			_readFrom = Body.Sphere.Position;
			// World Y is dropped: world Z becomes Cell.Y.
			var offset = _readFrom - battle.Origin;
			_readCell = new Vector2(offset.X, offset.Z);
		}
		Cell = _readCell;
		// The footprint is taken at the new cell only after the old one was freed.
		battle.Grid.Occupy(ArenaGrid.CellOf(Cell.X), ArenaGrid.CellOf(Cell.Y), Footprint);
	}

	/// <summary>
	/// After a move: sync the resting spot and refresh derived state
	/// (<see cref="CombatSimulator.AdjustMovesUsed"/>, <see cref="Battle.FocusOnCombatant"/>,
	/// <see cref="CombatSimulator.UpdateTargetCombatants"/>) – only when position or facing
	/// actually changed, so a round of spells and standing costs no move budget.
	/// </summary>
	public void UpdateFromBody(Battle battle)
	{
		var prevCell = Cell;
		var prevHeading = Facing;
		SyncFromBody(battle);
		// Focus moves to the figure even when it did not move.
		battle.FocusOn(this);
		Facing = Body.Heading;
		// An unchanged position and heading cost no move and leave targets as they were.
		if (Cell == prevCell && Facing == prevHeading) return;
		if (Moves < 3) Moves++; else Flags |= CombatantFlags.Moved;
		battle.RebuildTargets(this);
	}

	/// <summary>
	/// Remembers where the figure is standing as the start of the round
	/// (<see cref="CombatSimulator.RecordMoveStartsForRound"/>).
	/// </summary>
	public void SaveStartPosition() => TurnStart = Cell;

	/// <summary>
	/// Recomputes <see cref="Active"/> – alive, not immobilised, every needed stat above zero
	/// (<see cref="CombatSimulator.UpdateActiveCombatants"/>): a figure that cannot act this
	/// round is passed over, but ticks and slides still run so the scene keeps moving.
	/// </summary>
	public void UpdateActive(Battle battle)
	{
		var stats = Sheet.Stats;
		// Any of the four stats at zero, or an immobilising effect, stops the figure acting.
		var active = stats.Modified(Stat.Intelligence) != 0 &&
			stats.Modified(Stat.Willpower) != 0 &&
			stats.Modified(Stat.Dexterity) != 0 &&
			stats.Modified(Stat.Strength) != 0 &&
			!IsImmobilised;
		Flags = active ? Flags | CombatantFlags.Active : Flags & ~CombatantFlags.Active;
	}

	/// <summary>
	/// Puts the field at the figure's feet – its cover radius, recentred on it while moving
	/// (<see cref="CombatSimulator.PositionFields"/>).
	/// </summary>
	public void PlaceField(Battle battle)
	{
		var center = battle.Origin + new Vector3(Cell.X, 0, Cell.Y);
		// Height comes from the body itself, not from the ground under the cell.
		center.Y = Body.Sphere.Position.Y;
		Body.Field = new(center, Radius);
	}
}

/// <summary>
/// What an attack casts – <see cref="None"/> is a plain weapon blow.
/// </summary>
public readonly record struct SpellChoice(SpellSourceKind Source, int Index = 0)
{
	/// <summary>No spell – a plain weapon blow.</summary>
	public static readonly SpellChoice None = default;

	public bool IsNone => Source == SpellSourceKind.None;
}
