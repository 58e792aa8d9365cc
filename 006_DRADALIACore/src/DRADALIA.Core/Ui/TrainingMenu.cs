using System.Numerics;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Flags;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// <summary>The training window: the party header, the listing of skill or
/// spell names, the price footer, and the popups this window owns
/// (confirmation, verdict, message, details).</summary>
public sealed class TrainingMenu : IPartyWindow
{
    /// <summary>The window's popups: the confirmation, the verdict, messages and
    /// the details page of the highlighted skill or spell.</summary>
    public MenuOverlay Overlay { get; } = new();

    // The text lines of the confirmation's options.
    public const int YesLine = 31, NoLine = 32;

    // The text lines this window shows.
    private const int CostLine = 493, CostAmountLine = 494, YourExpLine = 495, FirstSpellHelpLine = 497,
        CantLearnSpellLine = 498, KnowsNoMoreSpellsLine = 499, WizardTooLowLine = 500, WrongSchoolLine = 501,
        CantAffordSpellPaidLine = 502, CantAffordSpellFreeLine = 503,
        AnswerSpellPaidLine = 504, AnswerSpellFreeLine = 505,
        TrainerAnswerLine = 513, KnowsNoMoreLine = 514, AtMostSkillLine = 515,
        CantAffordSkillPaidLine = 516, CantAffordSkillFreeLine = 517,
        AnswerSkillPaidLine = 518, AnswerSkillFreeLine = 519, NextLevelLine = 520, AtMostSpellLine = 552;

    /// <summary>
    /// Without flags, the first spell help is never shown.
    /// </summary>
    private readonly FlagNetwork? _flags;

    private TrainingMenu(
        PartyMenu party, Trainer trainer, FlagNetwork? flags)
    {
        Party = party;
        Trainer = trainer;
        _flags = flags;
        var gridLayout = Layout;

        // Each row's bonus is the trainer's modified figure less its base.
        Skills = gridLayout.List([.. trainer.SkillsOffered.Select(
            s => new SkillRow(s, party.Shown.Rules[s].Name,
                s.IsSkill ? party.Shown.Rules[s].Icon : null,
                trainer.Skills.Base(s), trainer.Skills.Modified(s) - trainer.Skills.Base(s)))]);
        Spells = gridLayout.List([.. trainer.Spells.Select(
            s => new SpellRow(new LearnedSpell(s.Spell, s.Level),
                MenuImages.AspectIcon(PartyMenuRows.SpellAspect(s.Spell)),
                MenuImages.SchoolIcon(s.Spell.School), s.Spell.Icon))]);
        // The window starts on skills, with the party's list pointed at the first row where it can
        // be.
        Party.ShowList(PartyList.Skills);
        Follow();
    }

    public static TrainingMenu For(
        PluginSet plugins, Party party, Trainer trainer,
        FlagNetwork? flags, IRandom? random = null, int member = 0)
        => new(PartyMenu.From(plugins, party, member, random), trainer, flags);

    /// <summary>The party menu this window displays, whose engine it redraws and
    /// names every shared member by.</summary>
    public PartyMenu Party { get; }

    PartyMenu IPartyWindow.Menu => Party;

    /// <summary>
    /// Sideways here toggles the listing whatever the direction.
    /// </summary>
    bool IPartyWindow.ChangesMember => true;

    void IPartyWindow.Sideways(int direction) => Switch();

    public Trainer Trainer { get; }

    /// <summary>The skills being offered.</summary>
    public MenuList<SkillRow> Skills { get; }

    /// <summary>The spells on offer, when the trainer teaches spells.</summary>
    public MenuList<SpellRow> Spells { get; }

    /// <summary>Which listing the window is showing.</summary>
    public bool OnSpells => Party.List == PartyList.Spells;

    public RecordId Title => MenuImages.TrainTitle;

    /// <summary>True when the party's own list last found the highlighted row
    /// and was pointed at it.</summary>
    public bool Followed { get; private set; }

    public MenuMessage? Message => Overlay.Message;

    public MenuChoice? Choice => Overlay.Choice;

    public string Help => Overlay.Help;

    public bool HasPopup => Overlay.HasPopup;

    public DetailsPane DetailsPane => Overlay.Details;

    public void PressDetails()
        => Overlay.PressDetails(!HasPopup && Details() is not null);

    public void ReleaseDetails() => Overlay.ReleaseDetails();

    public Rgba PopupHighlight => Overlay.Highlight;

    /// <summary>
    /// The footer's three lines: the price, the experience the shown member
    /// can spend, and the next level's figure unless the trainer is free. The
    /// experience line always shows; the others are blank when the cursor is
    /// on neither a skill nor a spell.
    /// </summary>
    public IReadOnlyList<string> PriceLines
    {
        get
        {
            var text = Party.Text;
            var experience = text.Format(
                YourExpLine, Party.Shown?.SpendableExp ?? 0u);
            // Nothing under the cursor, or no member shown: price and next level are blank, and
            // the experience line still shows.
            if (Party.Shown is not { } student || ShownCost(student) is not (var gold, var nextLevel))
                return [" ", experience, " "];
            // No price means training can go no further, and the bare cost line shows without an
            // amount.
            var leftGold = gold is { } g ? text.Format(CostAmountLine, g) : text[CostLine];
            // A free trainer leaves the next level line blank.
            return [leftGold, experience, Trainer.Free ? " " : text.Format(NextLevelLine, nextLevel)];
        }
    }

    /// <summary>Toggles between the skill listing and the spell listing.
    /// Ignored while a popup is up.</summary>
    public void Switch()
    {
        if (HasPopup) return;
        Party.ShowList(OnSpells ? PartyList.Skills : PartyList.Spells);
        Follow();
    }

    /// <summary>Selects another member for training. Ignored while a popup is up.</summary>
    public void ChangeMember(int by)
    {
        if (HasPopup) return;
        Party.ChangeMember(by);
        Follow();
    }

    public void MoveCursor(int by)
    {
        // An open choice takes the cursor first; any other popup blocks it.
        if (Overlay.MoveCursor(by) || HasPopup) return;
        if (OnSpells) Spells.Move(by); else Skills.Move(by);
        Follow();
    }

    public void Point(int row)
    {
        if (HasPopup) return;
        if (OnSpells) Spells.Point(row); else Skills.Point(row);
        Follow();
    }

    /// <summary>The skill under the cursor in the skill listing.</summary>
    public SkillId? CurrentSkill => OnSpells ? null : Skills.Current?.Skill;

    /// <summary>The spell under the cursor in the spell listing.</summary>
    public SpellRow? CurrentSpell => OnSpells ? Spells.Current : null;

    /// <summary>The details of the highlighted row. Null where no skill or spell
    /// rests under the cursor.</summary>
    public MenuDetails? Details()
    {
        if (CurrentSkill is { } id && Party.Shown is { } student)
            return MenuDetailsBuilder.Skill(student.Rules[id]);
        return CurrentSpell is { } spell
            ? MenuDetailsBuilder.Spell(spell.Spell.Spell, Party.Text, Party.Party.Inventory.Catalog)
            : null;
    }

    public void Step()
    {
        Party.Step();
        Overlay.Step();
    }

    /// <summary>Dismisses a popup or confirms the prompt, when one is up;
    /// otherwise asks to train the highlighted skill or spell and shows the
    /// question when it is allowed or the refusal when it is not. Nothing is
    /// asked while the details page is showing.</summary>
    public void Accept()
    {
        // A popup is dismissed first, then a pending choice is answered, and only then is a new
        // question asked.
        if (Overlay.Dismiss()) return;
        if (Choice is { } choice) { Choose(choice); return; }
        if (!DetailsPane.Showing) Ask();
    }

    /// <summary>Lifts a dismissable popup. True when the press was taken, which a
    /// pending choice or the details page also swallow.</summary>
    public bool Back() => Overlay.Dismiss() || Choice is not null || DetailsPane.Showing;

    public bool CloseMessage() => Overlay.CloseMessage();

    private void Ask()
    {
        var student = Party.Shown;
        if (student is null) return;
        TrainingQuote quote;
        var gold = Party.Party.Gold;
        if (CurrentSkill is { } skill)
            quote = Training.QuoteSkill(student, skill, Trainer, gold);
        else if (CurrentSpell is { } spell)
            quote = Training.QuoteSpell(student, spell.Spell.Spell, Trainer, gold);
        else return;
        var text = Party.Text;
        // The paid and free variants of each line are picked by whether the quote asks for gold.
        var paid = quote.Gold != 0;
        if (quote.Allowed)
        {
            var line = OnSpells
                ? paid ? AnswerSpellPaidLine : AnswerSpellFreeLine
                : paid ? AnswerSkillPaidLine : AnswerSkillFreeLine;
            Overlay.Ask(MenuChoice.Question(
                text.Format(line, quote.Exp, quote.Gold),
                [text[YesLine], text[NoLine]]));
            return;
        }
        // WizardTooLow and WrongSchool have lines only for spells; on skills they fall to the
        // trainer's plain answer.
        var verdict = quote.Refusal switch
        {
            TrainingRefusal.CantLearn => OnSpells ? CantLearnSpellLine : TrainerAnswerLine,
            TrainingRefusal.TrainerKnowsNoMore => OnSpells ? KnowsNoMoreSpellsLine : KnowsNoMoreLine,
            TrainingRefusal.AtMost => OnSpells ? AtMostSpellLine : AtMostSkillLine,
            TrainingRefusal.CantAfford => OnSpells
                ? paid ? CantAffordSpellPaidLine : CantAffordSpellFreeLine
                : paid ? CantAffordSkillPaidLine : CantAffordSkillFreeLine,
            TrainingRefusal.WizardTooLow when OnSpells => WizardTooLowLine,
            TrainingRefusal.WrongSchool when OnSpells => WrongSchoolLine,
            _ => TrainerAnswerLine,
        };
        Overlay.Say(text.Format(verdict, quote.Exp, quote.Gold));
    }

    /// <summary>The drawn cost of the highlighted row, null once it can train no
    /// further, and the next level's figure. Null when nothing is under the
    /// cursor.</summary>
    private (uint? Gold, int NextLevel)? ShownCost(Character student)
    {
        var rules = student.Rules;
        if (CurrentSkill is { } skill)
        {
            var level = student.Skills.RawBase(skill);
            // Level 0 uses FirstLevelGold; otherwise the next level times GoldPerLevel, so level 3
            // at 100 each gives 400.
            var next = level == 0
                ? rules.Training.FirstLevelGold : (level + 1) * rules.Training.GoldPerLevel;
            // The price is null once the skill has reached its base cap.
            return (level < rules[skill].BaseCap
                    ? Discount(student.Skills.TrainingCost(skill), rules) : null,
                next);
        }
        if (CurrentSpell is not { } row) return null;
        // A spell not yet known costs its listed price. A known one costs the next level squared
        // times that price, so level 2 at 50 costs 450 before the discount.
        var known = student.FindSpell(row.Spell.Spell.Id);
        if (known is null)
            return (Discount(row.Spell.Spell.TrainingCost, rules), rules.Training.FirstLevelGold);
        var cost = known.Level < rules.Training.SpellMaxLevel
            ? (uint?)Discount((known.Level + 1) * (known.Level + 1) * row.Spell.Spell.TrainingCost, rules) : null;
        return (cost, (known.Level + 1) * rules.Training.GoldPerLevel);
    }

    /// <summary>Discounts a price paid to the trainer.</summary>
    private static uint Discount(int price, CharacterRules rules) => (uint)((uint)price * rules.Training.TrainerExp);

    private void Choose(MenuChoice choice)
    {
        Overlay.CloseChoice();
        // Only the first option, Yes, trains. Anything else just closes the question.
        if (choice.Choices.Cursor != 0 || Party.Shown is not { } student) return;
        // Gold is worked on a copy and written back afterwards, refused or not.
        var gold = Party.Party.Gold;
        // The header figures are taken before training, so ChangeNumbers can show what changed.
        var header = Party.Numbers;
        var trained = false;
        if (CurrentSkill is { } skill)
        {
            trained = Training.TrainSkill(student, skill, Trainer, ref gold).Allowed;
        }
        else if (CurrentSpell is { } spell)
        {
            trained = Training.TrainSpell(student, spell.Spell.Spell, Trainer, ref gold, out var fresh).Allowed;
            // The first spell help shows once: only for a newly learned spell, and only while its
            // flag is unset.
            if (fresh && student.Rules.Training.FirstSpellFlag is { } flag && _flags is { } && !_flags.IsSet(flag))
            {
                _flags.TrySet(flag, true);
                Overlay.ShowHelp(Party.Text[FirstSpellHelpLine]);
            }
        }
        Party.Party.Gold = gold;
        Party.Refresh();
        if (trained) Party.ChangeNumbers(header);
        Follow();
    }

    /// <summary>Points the party's own list at the row the cursor rests on, when
    /// the shown member has it, and records whether it did.</summary>
    private void Follow()
    {
        int i;
        if (OnSpells)
        {
            var shown = Spells.Current?.Spell.Spell.Id;
            i = shown is null ? -1 : Party.Spells.Rows.ToList().FindIndex(r => r.Spell.Spell.Id == shown);
            if (i >= 0) Party.Spells.Point(i);
        }
        else
        {
            var shown = Skills.Current?.Skill;
            i = shown is null ? -1 : Party.Skills.Rows.ToList().FindIndex(r => r.Skill == shown);
            if (i >= 0) Party.Skills.Point(i);
        }
        // False when the shown member lacks the highlighted row; the party's list then keeps its
        // own position.
        Followed = i >= 0;
    }

    /// <summary>The classic train pile the listings sit on.</summary>
    public static readonly ScreenRect ClassicList = BarterMenu.ClassicPile;

    /// <summary>The layout both listings take on the classic pile.</summary>
    public static readonly ListLayout Layout = new(ClassicList, 13);
}
