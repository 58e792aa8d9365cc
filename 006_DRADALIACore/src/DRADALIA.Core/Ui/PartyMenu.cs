using DRADALIA.Core.Characters;
using DRADALIA.Core.Items;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// <summary>
/// The main menu: one member's inventory, stats, skills and spells.
///
/// The header - member, numbers and the slots they have equipped - stays with the menu
/// whichever list is shown, so switching between inventory, stats, skills and spells swaps
/// only the list below it. A skill may open a crafting panel over the list, and a details
/// card describes whatever the cursor is on.
/// </summary>
public sealed class PartyMenu : IPartyWindow
{
    /// <summary>The menu's tunable words, in the game's own text.</summary>
    private readonly MenuText _text;

    /// <summary>Find a spell by record id - how a scroll's description names what it teaches.</summary>
    private readonly Func<RecordId, SpellRecord?> _spells;

    /// <summary>The screen area the ordinary lists are drawn in.</summary>
    public static readonly ScreenRect ClassicList = new(160, 101, 300, 205);

    /// <summary>The positional and text grammar for the lists.</summary>
    public static ListLayout Layout(PartyList list) =>
        new(ClassicList, list == PartyList.Stats ? 11 : 13);

    /// <summary>The rolls drinking and crafting need.</summary>
    public IRandom Random { get; set; } = new Lcg(0x3DBB6CD);

    /// <summary>Every recipe the running plugins made, in their index order.</summary>
    public IReadOnlyList<RecipeRecord> Recipes { get; init; } = Array.Empty<RecipeRecord>();

    /// <summary>What shows above the lists - the message window and the details card - and steps its glide.</summary>
    public MenuOverlay Overlay { get; } = new();

    /// <summary>The current-member highlight's colour and counter.</summary>
    private readonly MenuPulse _pulse = new(ticksPerStep: 1, frames: 20);

    /// <summary>Small display ticks between steps of the slides.</summary>
    private readonly FrameGate _frame = new(1);

    /// <summary>Which list is shown.</summary>
    public PartyList List { get; private set; } = PartyList.Inventory;

    /// <summary>
    /// A main menu over party slot <paramref name="member"/>, details built from
    /// <paramref name="text"/> and spells found by <paramref name="spells"/> id (empty or
    /// always-null where there are none).
    /// </summary>
    public PartyMenu(
        Party party,
        MenuText text,
        Func<RecordId, SpellRecord?> spells,
        Func<RecordId, RecordId?> portraits,
        int member = 0)
    {
        Party = party;
        _text = text;
        _spells = spells;
        _portraits = portraits;

        Member = Math.Clamp(member, 0, 3);
        // Walks back to the nearest filled slot below the one asked for. Slot 0 is kept even when
        // it is empty. With slots 2 and 3 empty, a request for 3 ends on 1.
        while (Member > 0 && party.Slots.ElementAtOrDefault(Member) is null)
            Member--;

        // The lists exist before Refresh fills them. _text is set before Refresh because Refresh
        // builds the experience wording from it.
        Inventory = Layout(PartyList.Inventory).List(Array.Empty<InventoryRow>());
        Stats = Layout(PartyList.Stats).List(Array.Empty<StatRow>());
        Skills = Layout(PartyList.Skills).List(Array.Empty<SkillRow>());
        Spells = Layout(PartyList.Spells).List(Array.Empty<SpellRow>());
        Refresh();
    }

    /// <summary>
    /// Build the main menu from the loaded plugins and a character roster, read from each
    /// definition's localized strings.
    /// </summary>
    public static PartyMenu From(
        PluginSet plugins,
        Party party,
        int member = 0,
        IRandom? random = null)
    {
        // Every recipe key must parse as an invariant-culture integer, or building the menu
        // throws. Sorting on the number puts "10" after "9" rather than after "1".
        PartyMenu menu = new(
            party,
            MenuText.From(plugins),
            id => plugins.TryGet<SpellRecord>(id),
            id => plugins.TryGet<EntityRecord>(id)?.Portrait,
            member)
        {
            Random = random ?? new Lcg(0x3DBB6CD),
            Recipes = plugins.All<RecipeRecord>("recipe")
                .OrderBy(r => int.Parse(r.Id.Key, System.Globalization.CultureInfo.InvariantCulture)).ToList()
        };
        return menu;
    }

    /// <summary>The party roster every member comes from.</summary>
    public Party Party { get; }

    PartyMenu IPartyWindow.Menu => this;
    bool IPartyWindow.ChangesMember => true;
    /// <summary>
    /// A sideways step of +1 shows the previous list.
    /// </summary>
    void IPartyWindow.Sideways(int direction) => ChangeList(-direction);

    /// <summary>The roster slot shown - may be outside the live roster.</summary>
    public int Member { get; private set; }

    /// <summary>The member on screen.</summary>
    public Character? Shown => Party.Slots.ElementAtOrDefault(Member);

    /// <summary>The tunable words behind name, magic and damage lines.</summary>
    public MenuText Text => _text;

    /// <summary>The inventory list.</summary>
    public MenuList<InventoryRow> Inventory { get; }

    /// <summary>The stats list.</summary>
    public MenuList<StatRow> Stats { get; }

    /// <summary>The skills list.</summary>
    public MenuList<SkillRow> Skills { get; }

    /// <summary>The spells list.</summary>
    public MenuList<SpellRow> Spells { get; }

    /// <summary>The experience wording; rebuilt when the member changes.</summary>
    public ExperienceLines Experience { get; private set; }

    /// <summary>The open crafting panel, which draws over whatever list is shown.</summary>
    public CraftingMenu? Crafting { get; private set; }

    /// <summary>The details card - at most one open at a time, painted above the list and crafting it was drawn from, closing back to them.</summary>
    public DetailsPane DetailsPane => Overlay.Details;

    /// <summary>The roster order the header's thumbnail slots read, starting at the shown member.</summary>
    public IReadOnlyList<int> PortraitOrder =>
        [.. Enumerable.Range(0, 4).Select(i => (Member + i) % 4).Where(i => Party.Slots.ElementAtOrDefault(i) is not null)];

    /// <summary>A character's thumbnail, looked up by their record id - null for one a plugin stats but has no face for.</summary>
    public RecordId? Portrait(RecordId entity) => _portraits(entity);

    /// <summary>Width of the gauge for the shown <see cref="Character"/> - zero with nobody shown.</summary>
    public int HealthBar(int width) => HealthBar(Shown, width);

    /// <summary>Widths, the same arithmetic throughout - <c>current / maximum * width</c>.</summary>
    public static int HealthBar(Character? member, int width) =>
        member is null ? 0 : HealthBar(member.Hp, member.MaxHp, width);

    /// <inheritdoc cref="HealthBar(Character?,int)"/>
    public static int HealthBar(int hp, int maxHp, int width) =>
        maxHp > 0 ? (int)((float)hp / maxHp * width) : 0;

    /// <summary>The slot thumbnail: the worn item's icon, else its empty-slot cell.</summary>
    public RecordId SlotImage(EquipmentSlot slot) => ShownIcon(slot) ?? MenuImages.EmptySlots[(int)slot];

    private RecordId? ShownIcon(EquipmentSlot slot)
    {
        // In combat the weapon slot shows whatever the hand holds, such as a flask, instead of the
        // worn weapon.
        if (slot == EquipmentSlot.Weapon && Shown is { } member && Combat?.Held?.Invoke(member) is { } held)
            return held.Icon;
        return Worn(slot)?.Item.Icon;
    }

    /// <inheritdoc cref="SlotImage(EquipmentSlot)"/>
    public static RecordId SlotImage(EquipmentSlot slot, Character? member) =>
        Worn(slot, member)?.Item.Icon ?? MenuImages.EmptySlots[(int)slot];

    /// <summary>The item in <paramref name="slot"/>, if anything is worn there.</summary>
    public ItemInstance? Worn(EquipmentSlot slot) => Worn(slot, Shown);

    /// <inheritdoc cref="Worn(EquipmentSlot)"/>
    public static ItemInstance? Worn(EquipmentSlot slot, Character? member)
    {
        // No member or no equipment leaves every slot empty.
        Equipment? equipment = member?.Equipment;
        if (equipment is null)
            return null;

        return slot switch
        {
            EquipmentSlot.Weapon => equipment.Weapon,
            EquipmentSlot.Armor => equipment.Armor,
            EquipmentSlot.Shield => equipment.Shield,
            EquipmentSlot.Gloves => Nth(ItemKind.Gloves, 0),
            EquipmentSlot.Ring1 => Nth(ItemKind.Ring, 0),
            EquipmentSlot.Ring2 => Nth(ItemKind.Ring, 1),
            EquipmentSlot.Helmet => Nth(ItemKind.Helmet, 0),
            EquipmentSlot.Amulet => Nth(ItemKind.Amulet, 0),
            EquipmentSlot.Cloak => Nth(ItemKind.Cloak, 0),
            EquipmentSlot.Belt => Nth(ItemKind.Belt, 0),
            EquipmentSlot.Boots => Nth(ItemKind.Boots, 0),
            EquipmentSlot.Wand => Nth(ItemKind.Wand, 0),
            EquipmentSlot.Scroll1 => Nth(ItemKind.Scroll, 0),
            EquipmentSlot.Scroll2 => Nth(ItemKind.Scroll, 1),
            EquipmentSlot.Scroll3 => Nth(ItemKind.Scroll, 2),
            _ => null
        };

        // Counts worn items of one kind in Gear order, skipping empty entries. Ring2 is the second
        // ring found, and the result is null when fewer than n + 1 of that kind are worn.
        ItemInstance? Nth(ItemKind kind, int n) =>
            equipment.Gear.OfType<ItemInstance>()
                .Where(i => i.Item.Kind == kind).ElementAtOrDefault(n);
    }

    /// <summary>Frames of a member change and of a list slide, and the distance a list slides.</summary>
    public const int MemberFrames = 15,
        ListFrames = 20,
        ListDistance = 140;

    /// <summary>The lists' text colour.</summary>
    public static readonly Rgba TextColor = MenuDetailsBuilder.TextColor;

    /// <summary>The highlight's colour at the far end of its pulse.</summary>
    public static readonly Rgba HighlightColor = new(151, 141, 191, 255);

    /// <summary>The highlight's colour at the start of its pulse.</summary>
    public static readonly Rgba HighlightFrom = new(68, 42, 34, 255);

    /// <summary>The colour the lists call current - the client's own pulse.</summary>
    public Rgba HighlightNow => _pulse.Now(HighlightFrom, HighlightColor);

    /// <summary>The stats a restore offers, in the order the panel lists them.</summary>
    public static readonly IReadOnlyList<Stat> RestoreOrder =
    [
        Stat.Intelligence, Stat.Willpower, Stat.Dexterity, Stat.Endurance, Stat.Strength,
        Stat.Stamina
    ];

    /// <summary>The open message window - the overlay's.</summary>
    public MenuMessage? Message => Overlay.Message;

    /// <summary>Whether a popup hides the menu from actions that would reach it.</summary>
    public bool HasPopup => Overlay.HasPopup || Crafting is not null;

    /// <summary>The crafting panel while it is fully open and no details card covers it.</summary>
    private CraftingMenu? OpenCraftingPopup =>
        Crafting is { Fade.IsOpen: true } crafting && !DetailsPane.Showing ? crafting : null;

    /// <summary>Press the details button - the card opens only over something to describe with nothing else in the way.</summary>
    public void PressDetails() =>
        Overlay.PressDetails(Message is null && (Crafting is null || OpenCraftingPopup is not null) && Details() is not null);

    /// <summary>Release the details button.</summary>
    public void ReleaseDetails() => Overlay.ReleaseDetails();

    /// <summary>Accept - closes a message, chooses in an open crafting panel, uses an item or opens a skill.</summary>
    public void Accept()
    {
        // A message takes the press before anything else, and a details card swallows it.
        if (Message is not null) { CloseMessage(); return; }
        if (DetailsPane.Showing) return;

        if (Crafting is not null)
        {
            // While the panel fades in or out, or a card covers it, Accept does nothing and never
            // reaches the list below.
            if (OpenCraftingPopup is { } crafting) Choose(crafting);
            return;
        }

        if (List == PartyList.Inventory && Inventory.Current is { } row)
            Use(row);
        else if (List == PartyList.Skills && Skills.Current is { } skill)
            OpenCrafting(skill.Skill);
    }

    /// <summary>
    /// Cancel - a message or an open crafting panel closes; false once there is nothing
    /// left to cancel.
    /// </summary>
    public bool Back()
    {
        if (Message is not null) { CloseMessage(); return true; }
        // Only a fully open panel with no card over it is closed here.
        if (OpenCraftingPopup is { } open) { open.Fade.Close(); return true; }
        // While a panel is still fading or a details card shows, the press still counts as
        // handled, so the caller does not treat the menu as finished.
        return Crafting is not null || DetailsPane.Showing;
    }

    /// <summary>Close the open message window - false when none is open.</summary>
    public bool CloseMessage()
    {
        // Message is read before the overlay clears it. A message raised by crafting takes the
        // panel down with it.
        if (Message?.FromCrafting == true) Crafting?.Fade.Close();
        return Overlay.CloseMessage();
    }

    /// <summary>Open a message window with <paramref name="text"/>.</summary>
    private void Say(string? text, bool fromCrafting = false)
    {
        // A null line opens no window, which keeps silent outcomes silent.
        if (text is not null) Overlay.Say(new MenuMessage(text, fromCrafting));
    }

    /// <summary>One of this window's lines, formatted.</summary>
    private string? Format(int line, params object?[] args) => _text.Format(line, args);

    /// <summary>The wording crafting and scrolls bring, read from the loaded items plugin.</summary>
    private InventoryMessages Messages => Party.Inventory.Catalog.Rules.Messages;

    /// <summary>
    /// Combat help: a walked-in character holds a flask in hand instead of anywhere in the
    /// slots, holds a worn held weapon instead of taking it off, and worn armor or a shield
    /// cannot be taken off at all mid-encounter.
    /// </summary>
    public CombatPause? Combat { get; set; }

    private void Use(InventoryRow row)
    {
        if (Shown is not { } member)
            return;

        // Header numbers and icons are taken before the use, so the glide starts from what was on
        // screen.
        HeaderNumbers numbers = Numbers;
        IReadOnlyList<RecordId?> crossfade = WornIcons;
        bool? handled = Combat is { } combat ? UseInCombat(combat, member, row) : null;
        // A null from the combat path hands the row to the ordinary path. The header glides only
        // when a use reports success.
        if (handled ?? UseInTrek(member, row))
            ChangeHeader(numbers, crossfade);
    }

    /// <summary>Use with no fight on.</summary>
    private bool UseInTrek(Character member, InventoryRow row)
    {
        // Wearer is the roster slot of whoever wears the row, who may not be the shown member.
        if (row.Wearer is { } slot)
            return TakeOff(row, slot);

        switch (row.Item.Kind)
        {
            case ItemKind.Potion:
                DrinkResult drunk = Potions.Drink(Party, member, row.Item, Random);
                Say(drunk switch
                {
                    DrinkResult.NotNow => Messages?.PotionNotNow,
                    DrinkResult.NotInTrek => Messages?.PotionNotInTrek,
                    _ => null
                });
                // The lists refresh whether or not the potion was drunk. Only a drink counts as
                // success.
                Refresh();
                return drunk == DrinkResult.Drunk;

            case ItemKind.Scroll:
                Read(member, row.Item);
                // Reading reports success whatever the outcome, so the header always glides after
                // it.
                Refresh();
                return true;
        }

        // Anything that is not a potion or a scroll is equipped.
        return Equip(member, row);
    }

    /// <summary>
    /// Use with a fight on: null when the row is not one combat owns.
    /// </summary>
    private bool? UseInCombat(CombatPause combat, Character member, InventoryRow row)
    {
        // Only the member the combat is acting for may use items. A carried row and a worn row get
        // different wording.
        if (member != combat.Member)
        {
            Say(Text[row.Wearer is null ? 489 : 490]);
            return false;
        }

        if (row.Wearer is { } slot)
        {
            // Worn armor and shields stay on for the whole encounter.
            if (row.Item.Kind is ItemKind.Armor or ItemKind.Shield)
            {
                Say(Text[98]);
                return false;
            }

            // Only a worn weapon that is not fixed comes off here.
            if (row.Item.Kind == ItemKind.Weapon && row.Item.Weapon is not { Fixed: true })
            {
                bool took = TakeOff(row, slot);
                combat.WeaponChanged(false);
                return took;
            }

            // Other worn items, a fixed weapon included, fall to the ordinary path. There, taking
            // off a fixed weapon is refused with its message.
            return null;
        }

        switch (row.Item.Kind)
        {
            // A flask goes into the hand rather than the slots, and the weapon slot then shows it
            // through Held.
            case ItemKind.Potion when Potions.IsFlask(row.Item):
                combat.HoldFlask(row.Item);
                Refresh();
                return true;

            case ItemKind.Potion:
                Say(Text[488]);
                return false;

            case ItemKind.Shield or ItemKind.Armor:
                Say(Text[96]);
                return false;

            case ItemKind.Weapon:
                ItemInstance? held = member.Equipment.Weapon;
                bool equipped = Equip(member, row);
                // Combat hears of a weapon change only when the worn weapon differs afterwards.
                if (member.Equipment.Weapon != held)
                    combat.WeaponChanged(true);
                return equipped;

            // In combat a scroll is equipped, not read.
            case ItemKind.Scroll:
                return Equip(member, row);
        }

        // Kinds combat does not own fall back to the ordinary use.
        return null;
    }

    /// <summary>
    /// Move a worn item back into the slots. A fixed weapon is the one piece the menu
    /// refuses to give back, and says so.
    /// </summary>
    private bool TakeOff(InventoryRow row, int slot)
    {
        // A wearer slot that is empty or outside the roster gives no message and no change.
        if (Party.Slots.ElementAtOrDefault(slot) is not { } from)
            return false;

        if (row.Item.Weapon?.Fixed == true)
        {
            Say(Format(554, row.Item.Name, from.Name));
            return false;
        }

        // Unequips from the wearer, not from the shown member.
        Party.Unequip(from, row.Instance);
        Refresh();
        return true;
    }

    /// <summary>Equip a row - its worn flag clears and the list follows the shown member.</summary>
    private bool Equip(Character member, InventoryRow row)
    {
        // Equips by item id, so Party picks which carried copy goes on.
        EquipRefusal outcome = Party.Equip(member, row.Item.Id);
        switch (outcome)
        {
            case EquipRefusal.None:
                Refresh();

                // Carrying another of the same item leaves a row behind; point at it.
                var (carried, row_) = Inventory.Rows
                    .Select((r, i) => (Row: r, Index: i))
                    .FirstOrDefault(e => e.Row.Wearer is null && e.Row.Item == row.Item);
                // Pointing comes after Refresh so the index matches the rebuilt rows. With no copy
                // left, the cursor stays where it was, because the inventory refresh keeps it.
                if (carried is not null)
                    Inventory.Point(row_);
                return true;

            case EquipRefusal.WrongAspect:
                Say(Text[97]);
                break;

            case EquipRefusal.NeedsStrength:
                Say(Text[100]);
                break;

            case EquipRefusal.NeedsIntelligence:
                Say(Text[101]);
                break;

            // The fixed-weapon wording needs a held weapon. Without one, this refusal falls to the
            // default wording.
            case EquipRefusal.Fixed when member.Equipment.Weapon is { } held:
                Say(Format(554, held.Item.Name, member.Name));
                break;

            default:
                Say(Text[96]);
                break;
        }
        return false;
    }

    /// <summary>Read a scroll - its spell is learned once and survives.</summary>
    private void Read(Character member, Item scroll)
    {
        string? outcome;
        // A scroll naming a spell no plugin defines throws KeyNotFoundException from the lookup
        // instead of giving an outcome.
        switch (Party.ReadScroll(member, scroll.Id,
                id => _spells(id) ?? throw new KeyNotFoundException($"No spell {id}.")))
        {
            case ScrollResult.Learned:
                // An empty spell name is used when the scroll's bonus names no spell or the lookup
                // finds none.
                outcome = Format(445, member.Name, scroll.Bonuses.Spell is { } spell
                    ? _spells(spell.Spell)?.Name ?? "" : "");
                break;

            case ScrollResult.NotAWizard:
                outcome = Text[441];
                break;

            case ScrollResult.NoSpell:
                // With no messages loaded, nothing is said.
                outcome = Messages?.ScrollNoSpell;
                break;

            case ScrollResult.AlreadyKnown:
                outcome = Format(442, member.Name);
                break;

            case ScrollResult.NeedsWizard:
                outcome = Text[443];
                break;

            default:
                outcome = Text[444];
                break;
        }
        Say(outcome);
    }

    /// <summary>Open a skill's window - a panel dropping over whatever list is shown.</summary>
    private void OpenCrafting(SkillId skill)
    {
        // Crafting panels never open during combat.
        if (Shown is not { } user || !skill.IsSkill || Combat is not null)
            return;

        // Skills other than these three open nothing.
        switch ((Skill)skill.Slot)
        {
            case Skill.Alchemist:
                // The panel records the shown slot as its user, so later work is done by that
                // member.
                Crafting = new CraftingMenu(
                    CraftingTask.Alchemy,
                    _text[454],
                    RecipeRows(user, Items.Crafting.Alchemist),
                    Member, null, null);
                break;

            case Skill.Mechanic:
                // A mechanic with nothing to make gets a message instead of an empty panel. An
                // alchemist's panel opens even when empty.
                List<CraftingRow> armors = RecipeRows(user, Items.Crafting.Mechanic);
                if (armors.Count == 0)
                    Say(_text[461]);
                else
                    Crafting = new CraftingMenu(CraftingTask.Armor, _text[462], armors, Member, null, null);
                break;

            case Skill.Healer:
                Crafting = new CraftingMenu(CraftingTask.HealerTasks, _text[465],
                    [
                        new CraftingRow(_text[466], Task: CraftingTask.LayOnHands),
                        new CraftingRow(_text[467], Task: CraftingTask.HealWithHerbs),
                        new CraftingRow(_text[468], Task: CraftingTask.Restore)
                    ],
                    Member, null, null);
                break;
        }
    }

    /// <summary>The recipes a skill makes, each brought up to its crafter's level.</summary>
    private List<CraftingRow> RecipeRows(Character member, RecordId skill) =>
        Items.Crafting.Offered(Party, member, Recipes.Where(r => r.Skill == skill))
            .Select(r => new CraftingRow(
                Party.Inventory.Catalog.TryGet(r.Product)?.Name ?? r.Product.ToString(), Recipe: r))
            .ToList();

    /// <summary>The focused row's work - always with the panel's user as its maker.</summary>
    private void Choose(CraftingMenu crafting)
    {
        CraftingRow? row = crafting.Rows.Current;
        // The work is done by the panel's user slot, not by whoever is shown now. If the user slot
        // has emptied, nothing happens.
        if (row is null || Party.Slots.ElementAtOrDefault(crafting.User) is not { } user)
            return;

        // Taken before any work so the header glides over the cost.
        HeaderNumbers before = Numbers;
        switch (crafting.Task)
        {
            case CraftingTask.Alchemy:
                Brew(user, row.Recipe!, before);
                break;

            case CraftingTask.Armor:
                bool made = Items.Crafting.MakeArmor(Party, user, row.Recipe!, Random)
                    == CraftResult.Made;
                Result(Text[made ? 464 : 463], before);
                break;

            case CraftingTask.HealerTasks:
                // The healer menu is replaced by a target list that keeps the current fade, so the
                // panel does not reopen.
                Crafting = Targets(crafting.User, row.Task!.Value, crafting.Fade);
                break;

            case CraftingTask.LayOnHands:
                Healed(user, row.Member!.Value,
                    Items.Crafting.LayOnHands(user, Party.Slots[row.Member.Value], false), before);
                break;

            case CraftingTask.HealWithHerbs:
                Healed(user, row.Member!.Value,
                    Items.Crafting.HerbHeal(Party, user, Party.Slots[row.Member.Value], Random, false), before);
                break;

            case CraftingTask.Restore:
                // The chosen friend's slot rides along as the new panel's target.
                Crafting = new CraftingMenu(CraftingTask.RestoreStat, _text[468],
                    [.. RestoreOrder.Select(s => new CraftingRow(user.Rules[s].Name, Stat: s))],
                    crafting.User, row.Member, crafting.Fade);
                break;

            case CraftingTask.RestoreStat:
                // A null target reads slot -1, which gives null, so the choice is ignored
                // silently. A target slot emptied since is ignored the same way.
                if (Party.Slots.ElementAtOrDefault(crafting.Target ?? -1) is not { } friend)
                    return;
                Stat stat = row.Stat!.Value;
                HealResult stored = Items.Crafting.Restore(Party, user, friend, stat, Random);
                Result(stored.Outcome switch
                {
                    HealOutcome.Healed => Format(446, friend.Name, row.Text, stored.Amount),
                    HealOutcome.AlreadyWell => Format(470, friend.Name, row.Text),
                    _ => Format(438, user.Name)
                }, before);
                break;
        }
    }

    /// <summary>Brew a recipe and name the outcome, worded for a flask or any other product.</summary>
    private void Brew(Character user, RecipeRecord recipe, HeaderNumbers before)
    {
        // An unknown product gets the non-flask wording.
        bool flask = Party.Inventory.Catalog.TryGet(recipe.Product) is { } product
            && Potions.IsFlask(product);

        // Any outcome other than missing ingredients or made gets the failure wording.
        Result(Items.Crafting.Brew(Party, user, recipe, Random) switch
        {
            CraftResult.MissingIngredients => Text[flask ? 460 : 457],
            CraftResult.Made => Text[flask ? 459 : 456],
            _ => Text[flask ? 458 : 455]
        }, before);
    }

    /// <summary>
    /// The members a heal may reach: the dead are left out, and a healer cannot lay hands
    /// on themselves. The panel is titled with the task itself.
    /// </summary>
    private CraftingMenu Targets(int user, CraftingTask task, PopupFade? fade)
    {
        List<CraftingRow> rows = [];
        foreach ((var member, int slot) in Party.Slots
            .Select((m, i) => (Member: m, Slot: i)))
        {
            // Empty slots and the dead are left out. Herbs may still be used on the healer.
            if (member is null || member.IsDead
                || (task is CraftingTask.LayOnHands && slot == user))
                continue;
            rows.Add(new CraftingRow(member.Name, null, null, slot,
                Format(469, member.Hp, member.MaxHp)));
        }

        // Titles match the labels of the healer options. Any other task gets the restore title.
        int title = task switch
        {
            CraftingTask.LayOnHands => 466,
            CraftingTask.HealWithHerbs => 467,
            _ => 468,
        };
        return new CraftingMenu(task, _text[title], rows, user, null, fade);
    }

    /// <summary>Name the outcome of a heal and refresh the lists.</summary>
    private void Healed(Character healer, int target, HealResult result, HeaderNumbers before)
    {
        Character patient = Party.Slots[target];
        Result(result.Outcome switch
        {
            HealOutcome.Healed => Format(440, healer.Name, patient.Name, result.Amount),
            HealOutcome.AlreadyWell => Format(439, patient.Name),
            _ => Format(438, healer.Name)
        }, before);
    }

    /// <summary>Say what happened, refresh the lists, and glide the header's numbers over what they cost.</summary>
    private void Result(string? text, HeaderNumbers before)
    {
        // Marked as coming from crafting, so closing this message also closes the panel.
        Say(text, fromCrafting: true);
        Refresh();
        ChangeNumbers(before);
    }

    /// <summary>The shown list's cursor.</summary>
    public int Cursor => List switch
    {
        PartyList.Inventory => Inventory.Cursor,
        PartyList.Stats => Stats.Cursor,
        PartyList.Skills => Skills.Cursor,
        _ => Spells.Cursor
    };

    /// <summary>
    /// Show the member after this one; <paramref name="by"/> sideways steps, wrapping.
    /// The header swaps its numbers and slot icons across together.
    /// </summary>
    public void ChangeMember(int by)
    {
        // Blocked while any popup is open or any slide is running.
        if (HasPopup || Changing) return;
        List<int> rosters = Enumerable.Range(0, 4)
            .Where(i => Party.Slots.ElementAtOrDefault(i) is not null).ToList();
        // With fewer than two members there is nothing to change to.
        if (rosters.Count < 2) return;

        int at = rosters.IndexOf(Member);
        // The slide starts before Member moves, so it captures the outgoing member, portrait
        // order, numbers and icons.
        StartMemberChange();
        // Wraps over filled slots only, in roster order. With slots 0, 2 and 3 filled and Member
        // on 3, a step of 1 gives (2 + 1) % 3 = 0, which is slot 0. A step of -1 from slot 0 gives
        // ((0 - 1) % 3 + 3) % 3 = 2, which is slot 3. The added Count keeps C#'s negative
        // remainder in range. If Member sits on an empty slot, IndexOf gives -1, so a step of 1
        // lands on the first filled slot.
        Member = rosters[((at + by) % rosters.Count + rosters.Count) % rosters.Count];
        Refresh();
    }

    /// <summary>
    /// Show the previous or next list (in the order given, which defaults to all four) -
    /// the box slides across.
    /// </summary>
    public void ChangeList(int by, IReadOnlyList<PartyList>? among = null)
    {
        // Only a list slide blocks this. Member and header glides may still be running.
        if (HasPopup || Slide is not null) return;

        IReadOnlyList<PartyList> offered = among ?? Enum.GetValues<PartyList>();
        int count = offered.Count;
        // A shown list missing from the offered order counts as the first, so the step starts from
        // index 0.
        int at = Math.Max(0, offered.ToList().IndexOf(List));
        // Started before List changes, so the slide remembers the list leaving the screen. Only
        // the sign of the step is kept as its direction.
        StartListSlide(by);
        // Same wrap as a member change. With four lists and the last one shown, a step of 1 gives
        // (3 + 1) % 4 = 0, the first list.
        List = offered[((at + by) % count + count) % count];
    }

    /// <summary>Open a list straight away, without a slide.</summary>
    public void ShowList(PartyList list) => List = list;

    /// <summary>Move the shown list's cursor, or an open crafting panel's.</summary>
    public void MoveCursor(int by)
    {
        // A list may not move while a message owns the window or a details card
        // covers the screen.
        if (Message is not null || DetailsPane.Showing) return;

        // While a panel exists the list cursor stays put. The panel's own cursor moves only once
        // the panel is fully open.
        if (Crafting is { } crafting)
        {
            if (crafting.Fade.IsOpen) crafting.Rows.Move(by);
            return;
        }
        switch (List)
        {
            case PartyList.Inventory: Inventory.Move(by); break;
            case PartyList.Stats: Stats.Move(by); break;
            case PartyList.Skills: Skills.Move(by); break;
            default: Spells.Move(by); break;
        }
    }

    /// <summary>Point the shown list's cursor, or an open crafting panel's, at a row.</summary>
    public void Point(int row)
    {
        if (Message is not null || DetailsPane.Showing) return;

        if (Crafting is { } crafting)
        {
            if (crafting.Fade.IsOpen) crafting.Rows.Point(row);
            return;
        }
        switch (List)
        {
            case PartyList.Inventory: Inventory.Point(row); break;
            case PartyList.Stats: Stats.Point(row); break;
            case PartyList.Skills: Skills.Point(row); break;
            default: Spells.Point(row); break;
        }
    }

    /// <summary>
    /// The detail card for what the shown list has under its cursor - null with no
    /// member to discuss or an empty list. A stat or skill card needs <see cref="Character.Rules"/>,
    /// which a live character always carries.
    /// </summary>
    public MenuDetails? Details()
    {
        if (Shown is not { } member)
            return null;
        // An open crafting panel's recipe comes first - the card of the item it makes.
        if (Crafting is { } crafting)
        {
            // Rows without a recipe, such as healer tasks, show no card. Neither do products
            // missing from the catalog.
            if (crafting.Rows.Current?.Recipe is not { } recipe
                || Party.Inventory.Catalog.TryGet(recipe.Product) is not { } item)
                return null;
            // The card describes a fresh instance of the product, not a carried one.
            return MenuDetailsBuilder.Item(new ItemInstance(item), member, _text, _spells,
                items: Party.Inventory.Catalog);
        }
        return List switch
        {
            PartyList.Inventory when Inventory.Current is { } row =>
                MenuDetailsBuilder.Item(row.Instance, member, _text, _spells,
                    items: Party.Inventory.Catalog),
            PartyList.Stats when Stats.Current is { } row =>
                MenuDetailsBuilder.Stat(member.Rules[row.Stat]),
            PartyList.Skills when Skills.Current is { } row =>
                MenuDetailsBuilder.Skill(member.Rules[row.Skill]),
            PartyList.Spells when Spells.Current is { } row =>
                MenuDetailsBuilder.Spell(row.Spell.Spell, _text, Party.Inventory.Catalog),
            _ => null
        };
    }

    /// <summary>The detail card for a worn or held item - null with no member shown.</summary>
    public MenuDetails? ItemDetails(ItemInstance item) =>
        Shown is { } member
            ? MenuDetailsBuilder.Item(item, member, _text, _spells, items: Party.Inventory.Catalog)
            : null;

    /// <summary>Rebuild the lists from the shown member's records and the party's gear.</summary>
    public void Refresh()
    {
        // The inventory is rebuilt even with nobody shown. Stats keep their cursor, while skills
        // and spells go back to the top.
        Inventory.Replace(PartyMenuRows.Inventory(Party, Member), resetCursor: false);

        if (Shown is { } member)
        {
            Stats.Replace(PartyMenuRows.Stats(member), resetCursor: false);
            Skills.Replace(PartyMenuRows.Skills(member), resetCursor: true);
            Spells.Replace(PartyMenuRows.Spells(member), resetCursor: true);
            Experience = PartyMenuRows.Experience(member, _text);
        }
    }

    /// <summary>
    /// One tick: the highlight pulses and the popups fade every tick, the slides step
    /// whenever the frame gate lets them.
    /// </summary>
    public void Step()
    {
        // Two colour steps a tick.
        _pulse.Step();
        _pulse.Step();
        StepPopups();
        // Popups fade on every tick, but slides advance only when the frame gate allows.
        if (_frame.Tick()) StepMotion();
    }

    /// <summary>Advance the crafting panel's fade, dropping it once gone, and the overlay.</summary>
    private void StepPopups()
    {
        if (Crafting is { } crafting)
        {
            crafting.Fade.Advance();
            // The panel is kept until its fade is fully gone, so HasPopup stays true and input
            // stays blocked through the fade-out.
            if (crafting.Fade.IsGone) Crafting = null;
        }
        Overlay.Step();
    }

    /// <summary>The member the last member change took the display away from - for rendering it mid-slide.</summary>
    public Character? Previous => _memberChange?.From.Member;

    /// <summary>The slide's roster order before the change.</summary>
    public IReadOnlyList<int> PreviousOrder => _memberChange?.From.Order ?? Array.Empty<int>();

    /// <summary>Where the last slide has got to: 0 to 1, starting where the member came from and ending on <see cref="Shown"/>.</summary>
    public float MemberChange => _memberChange?.Change ?? 1f;

    /// <summary>The header numbers the last change took the display away from - null with nothing sliding.</summary>
    public HeaderNumbers? PreviousNumbers => _numbersChange?.From;

    /// <summary>Where that slide has got to: 0 to 1, starting with <see cref="PreviousNumbers"/> and ending with <see cref="Numbers"/>.</summary>
    public float NumbersChange => _numbersChange?.Change ?? 1f;

    /// <summary>The slot icons the last change took the display away from - null with nothing sliding.</summary>
    public IReadOnlyList<RecordId?>? PreviousSlots => _slotsChange?.From;

    /// <summary>
    /// Where that slide has got to: 0 to 1, starting with <see cref="PreviousSlots"/> and
    /// ending with <see cref="WornIcons"/>.
    /// </summary>
    public float SlotsChange => _slotsChange?.Change ?? 1f;

    /// <summary>
    /// Of a change in progress: is the slot's icon crossfading rather than one of them
    /// just popping?
    /// </summary>
    public bool SlotCrossfades(EquipmentSlot slot)
    {
        // With no slot slide running, no slot crossfades.
        if (PreviousSlots is not { } old)
            return false;

        // After a member change a slot crossfades where one side is empty and the other
        // is not; after a gear change, wherever its icon differs.
        return _slotsFromMember
            ? old[(int)slot] is not null == (Worn(slot) is null)
            : old[(int)slot] != Worn(slot)?.Item.Icon;
    }

    /// <summary>
    /// Of the list change in progress: which list is on screen, and which one heads
    /// toward it.
    /// </summary>
    public MenuSlide<PartyList>? Slide { get; private set; }

    /// <summary>Where that slide has got to: 0 to 1, starting at the previous list in full and ending with the shown one in full.</summary>
    public float ListChange => Slide?.Change ?? 1f;

    /// <summary>Is anything sliding right now?</summary>
    public bool Changing => _memberChange is not null || _numbersChange is not null
        || _slotsChange is not null || Slide is not null;

    /// <summary>The header's numbers for the shown member.</summary>
    public HeaderNumbers Numbers => HeaderNumbers.Of(Shown);
    /// <summary>The slots as the header draws them: the combat pose where a held weapon stands in for the worn one.</summary>
    public IReadOnlyList<RecordId?> WornIcons =>
        [.. Enum.GetValues<EquipmentSlot>().Select(ShownIcon)];

    private MenuSlide<(Character Member, IReadOnlyList<int> Order)>? _memberChange;
    private MenuSlide<HeaderNumbers>? _numbersChange;
    private MenuSlide<IReadOnlyList<RecordId?>>? _slotsChange;

    /// <summary>Whether a slot slide follows a member change - its roster already swapped - rather than a gear change.</summary>
    private bool _slotsFromMember;

    /// <summary>The portrait lookup.</summary>
    private readonly Func<RecordId, RecordId?> _portraits;

    /// <summary>Glide the header's numbers from <paramref name="before"/>.</summary>
    public void ChangeNumbers(HeaderNumbers before) =>
        _numbersChange = new MenuSlide<HeaderNumbers>(before, 0, MemberFrames, MenuTween.Ease);

    /// <summary>Glide the header's numbers and icons over a gear change, as a member change does.</summary>
    private void ChangeHeader(HeaderNumbers numbers, IReadOnlyList<RecordId?> slots)
    {
        ChangeNumbers(numbers);
        _slotsChange = new MenuSlide<IReadOnlyList<RecordId?>>(slots, 0, MemberFrames, MenuTween.Ease);
        // Marks this as a gear change, so a slot crossfades wherever its icon differs.
        _slotsFromMember = false;
    }

    /// <summary>Open a member change, its header glide started with it.</summary>
    private void StartMemberChange()
    {
        // With nobody shown there is no member slide, but the numbers and icons still glide from
        // what was shown before.
        _memberChange = Shown is { } member
            ? new MenuSlide<(Character, IReadOnlyList<int>)>(
                (member, PortraitOrder), 0, MemberFrames, MenuTween.Ease)
            : null;
        ChangeNumbers(Numbers);
        _slotsChange = new MenuSlide<IReadOnlyList<RecordId?>>(WornIcons, 0, MemberFrames, MenuTween.Ease);
        // Marks this as a member change, so a slot crossfades only where one side is empty.
        _slotsFromMember = true;
    }

    /// <summary>Start a list slide.</summary>
    private void StartListSlide(int direction)
        => Slide = new MenuSlide<PartyList>(List, Math.Sign(direction), ListFrames, MenuTween.Ease);

    /// <summary>Step every running slide, dropping those that have finished.</summary>
    private void StepMotion()
    {
        // A finished slide returns false from Step and is dropped. An absent slide gives null
        // rather than false, so it stays absent.
        if (_memberChange?.Step() == false) _memberChange = null;
        if (_numbersChange?.Step() == false) _numbersChange = null;
        if (_slotsChange?.Step() == false) _slotsChange = null;

        if (Slide?.Step() == false)
            Slide = null;
    }
}
