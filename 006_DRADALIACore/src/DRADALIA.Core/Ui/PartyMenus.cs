/*
 * Turns party and character state into menu rows, text and portrait sprites for the dungeon menus.
 * MenuText looks up lines of the plugins' Common strings record by fixed index and fills their
 * printf-style placeholders. PartyMenuRows builds sorted inventory, pile, stat, skill, spell and
 * experience rows from a Party or Character, and uses MenuText only for the experience labels.
 * PartyPortraits is a small per-tick state machine: StepFrame slides the card's Top toward its
 * shown or hidden height, and Draw yields the frame and portrait sprites at that height, so
 * StepFrame must be called each tick for the card to move.
 */
using DRADALIA.Core.Characters;
using DRADALIA.Core.Items;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// <summary>Menu line numbers — the dungeon block of the common strings record.</summary>
public sealed class MenuText(IReadOnlyList<string> common)
{
    /// <summary>
    /// Indexes into the Common strings lines; the indexer turns any index at or past the end of the
    /// list into an empty string instead of failing.
    /// </summary>
    public const int XpRemaining = 506;
    public const int TotalXp = 507;
    public const int NextLevel = 508;
    public const int Max = 509;
    public const int MinWizard = 533;
    public const int Requires = 534;
    public const int Skill = 535;
    public const int Aspect = 536;
    public const int MinStrength = 537;
    public const int BaseHit = 538;
    public const int Damage = 539;
    public const int SpellBattery = 540;
    public const int Magic = 541;
    public const int Spell = 542;
    public const int Resists = 543;
    public const int Protection = 544;
    public const int Defense = 545;
    public const int Dexterity = 546;
    public const int Stealth = 547;
    public const int TotalDefense = 548;
    public const int TotalProtection = 549;
    public const int MinIntelligence = 550;
    public const int Charges = 551;
    public const int CantEquip = 96;
    public const int WrongAspect = 97;
    public const int NotInCombat = 98;
    public const int NoMoreRings = 99;
    public const int NeedsStrength = 100;
    public const int NeedsIntelligence = 101;
    public const int HealFailed = 438;
    public const int AlreadyAtMaxHealth = 439;
    public const int HealsBy = 440;
    public const int OnlyWizards = 441;
    public const int AlreadyKnows = 442;
    public const int NeedsWizardRank = 443;
    public const int WrongSchool = 444;
    public const int Learned = 445;
    public const int RestoredBy = 446;
    public const int Alchemy = 454;
    public const int PotionFailed = 455;
    public const int PotionMade = 456;
    public const int PotionComponents = 457;
    public const int FlaskFailed = 458;
    public const int FlaskMade = 459;
    public const int FlaskComponents = 460;
    public const int NoArmorComponents = 461;
    public const int CreateArmor = 462;
    public const int ArmorFailed = 463;
    public const int ArmorMade = 464;
    public const int HealerTasks = 465;
    public const int LayOnHands = 466;
    public const int HealWithHerbs = 467;
    public const int Restore = 468;
    public const int Health = 469;
    public const int StatAtMax = 470;
    public const int FirstSpell = 497;
    public const int OnlyWizardsTrain = 498;
    public const int SpellCantTeach = 499;
    public const int SpellWizardTooLow = 500;
    public const int SpellWrongSchool = 501;
    public const int SpellNeeds = 502;
    public const int SpellNeedsXp = 503;
    public const int TrainSpellFor = 504;
    public const int TrainSpellForXp = 505;
    public const int XpCostMax = 493;
    public const int XpCost = 494;
    public const int XpRemainingLine = 495;
    public const int SkillCantLearn = 513;
    public const int SkillCantTeach = 514;
    public const int SkillAtMost = 515;
    public const int SkillNeeds = 516;
    public const int SkillNeedsXp = 517;
    public const int TrainSkillFor = 518;
    public const int TrainSkillForXp = 519;
    public const int GoldCost = 520;
    public const int SpellAtMost = 552;
    public const int Appraisal = 384;
    public const int PowerfulMagic = 554;
    public const int PotionFromCUp = 488;
    public const int NotTheirTurnToEquip = 489;
    public const int NotTheirTurnToRemove = 490;
    public const int SecretDoor = 379;
    public const int TrapExit = 427;
    public const int TrapDisarm = 428;
    public const int TrapDisarmed = 429;
    public const int TrapSlightly = 430;
    public const int TrapModerately = 431;
    public const int TrapVery = 432;
    public const int TrapDanger = 433;
    public const int TrapDamage = 434;
    public const int TrapExploded = 435;
    public const int LockNoOne = 447;
    public const int LockFar = 448;
    public const int LockALittle = 449;
    public const int LockDefinitely = 450;
    public const int LockBeyond = 451;
    public const int LockTooTired = 452;
    public const int LockPicked = 453;
    public const int PickedUpGold = 482;
    public const int SellConfirm = 471;
    public const int DropConfirm = 472;
    public const int SellNo = 473;
    public const int DropNo = 474;
    public const int SellYes = 475;
    public const int DropYes = 476;
    public const int SellSome = 477;
    public const int DropSome = 478;
    public const int SellAll = 479;
    public const int DropAll = 480;
    public const int LeaveItems = 485;
    public const int LeaveItemsNo = 486;
    public const int LeaveItemsYes = 487;
    public const int FirstPotion = 521;
    public const int NothingThere = 522;
    public const int CantAfford = 523;
    public const int StackFull = 524;
    public const int InventoryFull = 525;
    public const int MerchantRefuses = 526;
    public const int CantDrop = 527;
    public const int UnequipToSell = 528;
    public const int UnequipToDrop = 529;
    public const int FoundGold = 530;
    public const int Value = 531;
    public const int MustTake = 532;

    public string this[int line] => line < common.Count ? common[line] : "";

    /// <summary>Formats a C-printf fragment, the way every dungeon message does.</summary>
    public string Format(int line, params object[] args) => Fill(this[line], args);

    /// <summary>
    /// Fills a C-printf fragment. A missing argument prints as nothing, a conversion it
    /// doesn't know prints literally.
    /// </summary>
    public static string Fill(string format, params object[] args)
    {
        var text = new System.Text.StringBuilder();
        var argument = 0;
        for (var i = 0; i < format.Length; i++)
        {
            // A lone '%' at the very end fails the bounds check and falls through, so it is copied
            // as an ordinary character.
            if (format[i] == '%' && i + 1 < format.Length)
            {
                var k = i + 1;
                while (k < format.Length && format[k] is 'h' or 'l') k++;
                if (k < format.Length && format[k] is 'd' or 'i' or 's' or 'u')
                {
                    // Each recognised conversion consumes the next argument in order, formatted
                    // with the invariant culture; once arguments run out it prints nothing, and
                    // surplus arguments are ignored, so Fill("%d of %s", 3) gives "3 of ".
                    text.Append(argument < args.Length ? Convert.ToString(args[argument],
                        System.Globalization.CultureInfo.InvariantCulture) : "");
                    argument++;
                    // Jumps to the conversion letter; the loop's i++ then moves to the character
                    // after it.
                    i = k;
                }
                else if (k < format.Length && format[k] == '%')
                {
                    // %% prints one percent sign and uses no argument.
                    text.Append('%');
                    i = k;
                }
                else
                {
                    // Only the percent sign is emitted and i is not advanced, so the rest of an
                    // unknown spec such as %5d or %lx is copied literally on the following
                    // iterations.
                    text.Append('%');
                }
            }
            else
            {
                text.Append(format[i]);
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// Uses the first strings record named Common; without one the list is empty and every line
    /// reads as an empty string.
    /// </summary>
    public static MenuText From(PluginSet plugins) =>
        new(plugins.All<StringsRecord>("strings").FirstOrDefault(s => s.Name == "Common")?.Lines ?? []);
}

/// <summary>
/// Label and value pairs for the three experience figures, filled by PartyMenuRows.Experience.
/// </summary>
public sealed record ExperienceLines(string RemainingLabel, string Remaining, string TotalLabel,
    string Total, string NextLevelLabel, string NextLevel)
{
}

/// <summary>Rows both the dungeon menu and the live screen draw from.</summary>
public static class PartyMenuRows
{
    /// <summary>Worn gear first, starting with the wearer shown — then the rucksack.</summary>
    public static IReadOnlyList<InventoryRow> Inventory(Party party, int shown)
    {
        var rows = new List<InventoryRow>();
        // Each worn item becomes its own row of quantity 1 tagged with the wearer's slot index,
        // and empty slots are skipped; rucksack stacks keep their quantity and have no wearer.
        foreach (var (member, slot) in party.Slots.Select((m, i) => (m, i)))
            if (member is not null)
                rows.AddRange(member.Equipment.All.Select(item => new InventoryRow(item, 1, slot)));
        var rucksack = party.Inventory.Stacks.Select(s => new InventoryRow(s.Instance, s.Quantity, null));

        // Rotates wearers so the shown slot sorts first and the others follow in slot order with
        // wraparound: with shown 2, slots 2, 3, 0, 1 get keys 0, 1, 2, 3. Items of one wearer sort
        // by InventoryOrder, and all rucksack rows come after all worn gear. Every row in this
        // list has a wearer, so the ! holds.
        return [..rows.OrderBy(r => (r.Wearer!.Value - shown + 4) % 4)
                      .ThenBy(r => r.Item, ItemComparer.Instance),
                ..rucksack.OrderBy(r => r.Item, ItemComparer.Instance)];
    }

    public static IReadOnlyList<InventoryRow> Pile(ItemPile pile) =>
        [..pile.Stacks.Select(s => new InventoryRow(s.Instance, s.Quantity, null))
                      .OrderBy(r => r.Item, ItemComparer.Instance)];

    /// <summary>
    /// Lists every Stat except Level; the bonus is the raw modified value minus the raw base, while
    /// the base column comes from Base.
    /// </summary>
    public static IReadOnlyList<StatRow> Stats(Character character) =>
        [..Enum.GetValues<Stat>().Where(s => s != Stat.Level).Select(s =>
            new StatRow(s, character.Rules[s].Name, character.Stats.Base(s),
                character.Stats.RawModified(s) - character.Stats.RawBase(s)))];

    /// <summary>
    /// Only skills with a base above zero appear; an icon is taken only when the id is a skill, and
    /// the bonus is Modified minus Base.
    /// </summary>
    public static IReadOnlyList<SkillRow> Skills(Character character) =>
        [..SkillId.All.Where(s => character.Skills.Base(s) > 0)
            .Select(s => new SkillRow(s, character.Rules[s].Name, s.IsSkill ? character.Rules[s].Icon : null,
                character.Skills.Base(s), character.Skills.Modified(s) - character.Skills.Base(s)))];

    public static IReadOnlyList<SpellRow> Spells(Character character) =>
        [..character.Spells.Select(s => new SpellRow(s,
            MenuImages.AspectIcon(SpellAspect(s.Spell)), MenuImages.SchoolIcon(s.Spell.School), s.Spell.Icon))];

    /// <summary>
    /// Only the solar and lunar specials give an aspect; every other Special maps to None.
    /// </summary>
    public static Aspect SpellAspect(SpellRecord spell) => spell.Special switch
    {
        SpellSpecial.SolarAspect => Aspect.Solar,
        SpellSpecial.LunarAspect => Aspect.Lunar,
        _ => Aspect.None,
    };

    /// <summary>
    /// Without a next-level threshold the last value is the Max line; otherwise it is the
    /// experience still needed, so a threshold of 1000 with 750 total gives "250".
    /// </summary>
    public static ExperienceLines Experience(Character character, MenuText text) => new(
        text[MenuText.XpRemaining], Num(character.SpendableExp),
        text[MenuText.TotalXp], Num(character.TotalExp),
        text[MenuText.NextLevel], character.NextLevelExp is { } next ? Num(next - character.TotalExp) : text[MenuText.Max]);

    /// <summary>
    /// Invariant culture makes the number read the same in every locale.
    /// </summary>
    private static string Num(long value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Adapts InventoryOrder.Compare to IComparer for OrderBy and ThenBy, shared through one static
    /// instance.
    /// </summary>
    private sealed class ItemComparer : IComparer<Item>
    {
        public static readonly ItemComparer Instance = new();
        public int Compare(Item? a, Item? b) => InventoryOrder.Compare(a!, b!);
    }
}

/// <summary>
/// Slides a strip of four party portrait frames up into view and back down, moving one step per
/// StepFrame call.
/// </summary>
public sealed class PartyPortraits
{
    public static readonly RecordId Frame = HudSprite.Id(223);
    /// <summary>
    /// Frame x positions for slots 0 to 3; Draw also uses this array's length as the most portraits
    /// it shows.
    /// </summary>
    public static readonly int[] FrameX = [84, 122, 160, 198];
    /// <summary>
    /// Down is the hidden height Top starts at and Up the height the card settles at when shown;
    /// their difference of 56 is a multiple of Step, so both are reached exactly.
    /// </summary>
    public const int Down = 240;
    public const int Up = 184;
    public const int Step = 4;
    public const float FrameScale = 0.8f;
    public const float PortraitScale = 0.75f;       // the 48-wide portraits fitted in the 64-wide frames
    public const int PortraitInset = 6;

    public bool Shown { get; set; } = true;
    public int Top { get; private set; } = Down;

    /// <summary>The card flies out, then sits.</summary>
    public void StepFrame()
    {
        // Hidden, it moves down 4 per call until Top reaches Down; shown, it moves up while Top is
        // at least Up + 2, so from 240 it takes 14 calls to land on 184 and then stops instead of
        // overshooting.
        if (!Shown && Top < Down) Top += Step;
        else if (Shown && Top >= Up + Step / 2) Top -= Step;
    }

    public IEnumerable<HudSprite> Draw(IReadOnlyList<RecordId?> portraits, float brightness)
    {
        // At or below Down the card is off-screen, so nothing is yielded.
        if (Top >= Down) yield break;
        // Frames share a half-transparent white tint adjusted for brightness through
        // HudSprite.Times.
        var tint = HudSprite.Times(new Rgba(255, 255, 255, 128), brightness);
        foreach (var x in FrameX)
            yield return new HudSprite(Frame, x, Top, FrameScale, tint);
        // Portraits reuse that tint but apply brightness to the blue channel a second time.
        var portraitTint = tint with { B = ColorBytes.Single(tint.B * brightness) };
        // Portraits are yielded after all four frames, one per slot up to the smaller of the list
        // length and the frame count; a null entry leaves its frame empty, and each portrait is
        // offset by PortraitInset on both axes.
        for (var slot = 0; slot < Math.Min(portraits.Count, FrameX.Length); slot++)
            if (portraits[slot] is { } picture)
                yield return new HudSprite(picture, FrameX[slot] + PortraitInset, Top + PortraitInset,
                    PortraitScale, portraitTint);
    }
}
