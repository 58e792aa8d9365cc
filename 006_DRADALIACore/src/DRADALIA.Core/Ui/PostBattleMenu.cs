using System;
using System.Collections.Generic;
using System.Linq;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Combat;
using DRADALIA.Plugins.Records;
using DRADALIA.Plugins;
using DRADALIA.Core.Rng;

namespace DRADALIA.Core.Ui
{
    /// <summary>
    /// The <i>Post-Battle Menu</i>: what the battle earned, who levelled up, and training for
    /// the party's stats, skills and spells.
    /// </summary>
    public sealed class PostBattleMenu : IPartyWindow
        {
        /// <summary>The text line for the experience earned.</summary>
        public const int EarnedLine = 491;

        /// <summary>The text line for a member who levelled up.</summary>
        public const int LevelLine = 492;

        /// <summary>The text line telling the player a stat can't be trained further.</summary>
        public const int StatAtMost = 510;

        /// <summary>The text line telling the player a stat's training can't be afforded.</summary>
        public const int StatNeeds = 511;

        /// <summary>The text line asking the player whether to train a stat.</summary>
        public const int TrainStatFor = 512;

        /// <summary>Where the experience earned is printed: (20, 92).</summary>
        public static readonly (int X, int Y, int Spot) EarnedPlace = (20, 92, 130);

        /// <summary>Where the level-ups are printed: (20, 135).</summary>
        public static readonly (int X, int Y, int Spot) LevelPlace = (20, 135, 4);

        /// <summary>Where the cost block's two lines go: (20, 186).</summary>
        public static readonly (int X, int Y, int Spot) CostPlace = (20, 186, 11);

        /// <summary>The picture of the training menu's heading.</summary>
        public RecordId Title => MenuImages.TrainTitle;

        /// <summary>Spells, then skills, then stats — left to right.</summary>
        public static readonly IReadOnlyList<PartyList> Lists =
            new[] { PartyList.Spells, PartyList.Skills, PartyList.Stats };

        /// <summary>The message, choice and details open on the window.</summary>
        public MenuOverlay Overlay { get; } = new MenuOverlay();

        private PostBattleMenu(PartyMenu party, BattleSpoils spoils)
            {
            Party = party;
            Spoils = spoils;

            var text = party.Text;

            Earned = text.Format(EarnedLine, (int) (spoils.Experience * Award(party)));
            Levelled = spoils.Levelled
                             .Select(m => text[LevelLine].Replace("%s", m.Name, StringComparison.Ordinal))
                             .ToList();

            // The menu opens on the stats list.
            party.ShowList(PartyList.Stats);
            }

        /// <summary>A fresh post-battle menu, showing what was won and starting on the stats list.</summary>
        /// <param name="plugins">Where the game's files and tables are.</param>
        /// <param name="party">The party that fought.</param>
        /// <param name="spoils">What the battle was worth.</param>
        /// <param name="random">The chance the training draws on, if any.</param>
        /// <param name="member">The member shown first.</param>
        public static PostBattleMenu For(PluginSet plugins, Party party, BattleSpoils spoils, IRandom? random = null, int member = 0) =>
            new PostBattleMenu(PartyMenu.From(plugins, party, member, random), spoils);

        /// <summary>The experience multiplier in force for the member being shown.</summary>
        /// <remarks>
        /// 1.5 when no member is shown.
        /// </remarks>
        private static float Award(PartyMenu party) =>
            party.Shown?.Rules.Progression.ExpAward ?? 1.5f;

        /// <summary>The battle's result: what it was worth.</summary>
        public BattleSpoils Spoils { get; }

        /// <summary>The party's menu the training is done on.</summary>
        public PartyMenu Party { get; }

        PartyMenu IPartyWindow.Menu => Party;

        bool IPartyWindow.ChangesMember => true;

        /// <summary>
        /// The experience earned, printed at <see cref="EarnedPlace" />.
        /// </summary>
        public string Earned { get; }

        /// <summary>
        /// One line per member who levelled up in the battle, printed at <see cref="LevelPlace" />.
        /// </summary>
        public IReadOnlyList<string> Levelled { get; }

        /// <summary>The two lines of the cost block: the cost of the highlighted row, then the
        /// shown member's spendable experience.</summary>
        /// <remarks>
        /// The first line is blank when there's nothing to cost, and says the row is at its
        /// most when the cost is negative.
        /// </remarks>
        public IReadOnlyList<string> CostLines
            {
            get
                {
                var t = Party.Text;
                var q = t.Format(495, Party.Shown?.SpendableExp ?? 0u);

                if (Party.Shown is not { } m || RowCost(m) is not { } d)
                    {
                    return new[] { " ", q };
                    }

                return new[] { $"{(d < 0 ? $"{t[493]}" : $"{t.Format(494, d)}")}", q };
                }
            }

        /// <summary>The details of the highlighted row, if it has any.</summary>
        public MenuDetails? Details() => Party.Details();

        /// <inheritdoc cref="MenuOverlay.Message" />
        public MenuMessage? Message => Overlay.Message;

        /// <inheritdoc cref="MenuOverlay.Choice" />
        public MenuChoice? Choice => Overlay.Choice;

        /// <inheritdoc cref="MenuOverlay.HasPopup" />
        public bool HasPopup => Overlay.HasPopup || Party.HasPopup;

        /// <inheritdoc cref="MenuOverlay.Details" />
        public DetailsPane DetailsPane => Overlay.Details;

        /// <inheritdoc cref="MenuOverlay.Highlight" />
        public Rgba PopupHighlight => Overlay.Highlight;

        /// <summary>Presses Details, opening the box only when nothing's popped up and the
        /// highlighted row has details.</summary>
        public void PressDetails() => Overlay.PressDetails(!HasPopup && Details() is not null);

        /// <inheritdoc cref="MenuOverlay.ReleaseDetails" />
        public void ReleaseDetails() => Overlay.ReleaseDetails();

        /// <summary>Carries everything through a frame: the menu and the overlay.</summary>
        public void Step()
            {
            Party.Step();
            Overlay.Step();
            }

        /// <summary>Moves the cursor, unless a box takes it first.</summary>
        public void MoveCursor(int by)
            {
            if (Overlay.MoveCursor(by) || HasPopup) return;

            Party.MoveCursor(by);
            }

        /// <summary>Changes list, if nothing's popped up.</summary>
        public void Sideways(int direction)
            {
            if (HasPopup) return;

            Party.ChangeList(-direction, Lists);
            }

        /// <summary>Changes member, if nothing's asking for an answer.</summary>
        public void ChangeMember(int by)
            {
            if (HasPopup) return;

            Party.ChangeMember(by);
            }

        /// <summary>Confirms: dismisses a message, answers a choice, or asks about the highlighted row.</summary>
        public void Accept()
            {
            if (Overlay.Dismiss()) return;

            if (Choice is not null) Choose(Choice);
            else if (!DetailsPane.Showing) Ask();
            }

        /// <summary>Goes back, one thing at a time; whether anything took the key.</summary>
        public bool Back()
            {
            if (Overlay.Dismiss()) return true;

            return Choice is not null || DetailsPane.Showing;
            }

        /// <inheritdoc cref="MenuOverlay.CloseMessage" />
        public bool CloseMessage() => Overlay.CloseMessage();

        /// <summary>What a further step on the highlighted row of the focused list would cost, in experience (negative when it's already maxed).</summary>
        /// <remarks>
        /// Null for a list with nothing highlighted.
        /// </remarks>
        private long? RowCost(Character member)
            {
            switch (Party.List)
                {
                case PartyList.Stats:
                    return Party.Stats.Current is { } stat
                        ? member.Stats.IsCapped(stat.Stat) ? -1 : member.Stats.TrainingCost(stat.Stat) ?? -1
                        : null;

                case PartyList.Skills:
                    return Party.Skills.Current is { } skill
                        ? member.Skills.RawBase(skill.Skill) >= member.Rules[skill.Skill].BaseCap
                          ? -1
                          : member.Skills.TrainingCost(skill.Skill)
                        : null;

                case PartyList.Spells:
                    return Party.Spells.Current is { } characterSpell
                        ? (int) characterSpell.Spell.Level >= member.Rules.Training.SpellMaxLevel
                            ? -1
                            : CharacterRules.TrainingCost((int) characterSpell.Spell.Level,
                                                          characterSpell.Spell.Spell.TrainingCost)
                        : null;

                default:
                    return null;
                }
            }

        /// <summary>Asks the player if they want to train the highlighted row of the shown member,
        /// or tells them why it can't be trained.</summary>
        private void Ask()
            {
            if (Party.Shown is not { } member) return;

            var t = Party.Text;
            var gold = Party.Party.Gold;

            (TrainingQuote Quote, int Question, Func<TrainingRefusal, int>? Reason) quote = Party.List switch
                {
                PartyList.Stats
                    when Party.Stats.Current is { } stat =>
                    (Training.QuoteStat(member, stat.Stat), TrainStatFor,
                     (Func<TrainingRefusal, int>) (r => r == TrainingRefusal.CantAfford ? StatNeeds : StatAtMost)),

                PartyList.Skills
                    when Party.Skills.Current is { } skill =>
                    (Training.QuoteSkill(member, skill.Skill, null, gold), 519,
                     (Func<TrainingRefusal, int>) (r => r switch
                        {
                        TrainingRefusal.CantLearn => 513,
                        TrainingRefusal.TrainerKnowsNoMore => 514,
                        TrainingRefusal.AtMost => 515,
                        _ => 517,
                        })),

                PartyList.Spells
                    when Party.Spells.Current is { } characterSpell =>
                    (Training.QuoteSpell(member, characterSpell.Spell.Spell, null, gold), 505,
                     (Func<TrainingRefusal, int>) (r => r switch
                        {
                        TrainingRefusal.CantLearn => 498,
                        TrainingRefusal.TrainerKnowsNoMore => 499,
                        TrainingRefusal.AtMost => 552,
                        TrainingRefusal.WizardTooLow => 500,
                        TrainingRefusal.WrongSchool => 501,
                        _ => 503,
                        })),

                _ => default
                };

            if (quote.Reason is null) return;

            if (quote.Quote.Allowed)
                {
                Overlay.Ask(MenuChoice.Question(t.Format(quote.Question, quote.Quote.Exp), new[] { t[31], t[32] }));
                }
            else
                {
                Overlay.Say(t.Format(quote.Reason(quote.Quote.Refusal), quote.Quote.Exp));
                }
            }

        /// <summary>Trains the highlighted row of the shown member, when the answer's the first choice.</summary>
        private void Choose(MenuChoice choice)
            {
            Overlay.CloseChoice();

            if (choice.Choices.Cursor is not 0 || Party.Shown is not { } member) return;

            var gold = Party.Party.Gold;
            var before = Party.Numbers;

            var quote = Party.List switch
                {
                PartyList.Stats when Party.Stats.Current is { } stat
                    => Training.TrainStat(member, stat.Stat),

                PartyList.Skills when Party.Skills.Current is { } skill
                    => Training.TrainSkill(member, skill.Skill,
                                           null, ref gold),

                PartyList.Spells when Party.Spells.Current is { } characterSpell
                    => Training.TrainSpell(member, characterSpell.Spell.Spell,
                                           null, ref gold, out _),

                _ => (TrainingQuote?) null
                };

            Party.Refresh();

            if (quote is { Allowed: true })
                Party.ChangeNumbers(before);
            }
        }
    }
