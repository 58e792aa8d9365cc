using System.Collections.Generic;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Flags;
using DRADALIA.Core.MapObjects;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Scripts;

/// <summary>
/// One conversation's state and the meanings of its commands: conditions are asked here and
/// effects are applied here.
/// </summary>
public sealed class ScriptOps(
    FlagNetwork flags,
    IScriptWorld world,
    IRandom random,
    RecordId? randomSkillChecks = null,
    IScriptHost? host = null,
    IDictionary<int, int>? keptChecks = null,
    RecordId? mapObject = null)
{
    /// <summary>
    /// This skill's check skips the map object's memory; it is still kept for the conversation.
    /// </summary>
    private const int Troubadour = 9;

    /// <summary>
    /// The flag handle is looked up once. Without a flag, checks are never rolled at random.
    /// </summary>
    private readonly int? _randomSkillChecks =
        randomSkillChecks is { } randomFlag ? flags.Handle(randomFlag) : null;

    /// <summary>The commands that change the world. A condition must not change it.</summary>
    public static bool ChangesState(DialogueCommand command) => command is
        DialogueCommand.SetFlag or DialogueCommand.ClearFlag
        or DialogueCommand.AddGold or DialogueCommand.TakeGold
        or DialogueCommand.AddItem or DialogueCommand.TakeItem
        or DialogueCommand.AddMember or DialogueCommand.RemoveMember
        or DialogueCommand.AddExp;

    /// <summary>One condition's number, cut to its low 16 bits.</summary>
    public int Condition(DialogueCommand command, RecordId? target, int value,
        RecordId? speaker) => (command switch
    {
        DialogueCommand.CheckMember => target is { } id && world.InParty(id) ? 1 : 0,
        DialogueCommand.CheckFlag => target is { } id && flags.IsSet(id) ? 1 : 0,
        DialogueCommand.CheckSkill => SkillCheck(value),
        DialogueCommand.CheckItem => target is { } id && world.HasItem(id) ? 1 : 0,
        DialogueCommand.CheckBestStat => world.BestStat(value),
        DialogueCommand.CheckWorstStat => world.WorstStat(value),
        DialogueCommand.CheckSpeakerStat => world.MemberStat(speaker, value),
        DialogueCommand.CheckPartySize => world.PartySize,
        DialogueCommand.CheckGold => (int)world.Gold,
        _ => 0,
    }) & 0xFFFF;

    /// <summary>
    /// The number a skill check lands on: kept for the rest of the conversation and
    /// remembered by the map object; else asked.
    /// </summary>
    public int SkillCheck(int skill)
    {
        // A kept number wins over the map object's memory. Without a kept-checks table, each call
        // asks again.
        if (keptChecks is null || !keptChecks.TryGetValue(skill, out int number))
        {
            // Only the low byte is kept, so 300 becomes 44.
            number = world.SkillCheck(skill, random) & 0xFF;
            // The troubadour's check is not remembered by the map object.
            if (skill != Troubadour && mapObject is { } object_)
            {
                Memory memory = new(object_, MemoryKind.SkillCheck, skill);
                // A remembered number replaces the fresh one, so the same object gives the same
                // result in later conversations.
                if (world.TryRecall(memory, out int kept)) number = kept;
                else world.Remember(memory, number);
            }
            // The number is stored after recall, so the table holds the remembered value.
            if (keptChecks is not null) keptChecks[skill] = number;
        }
        // When the flag is set, the check is rolled at random instead.
        return _randomSkillChecks is { } handle && flags.Get(handle) ? random.Range(0, 21) : number;
    }

    /// <summary>One effect. False when it could not happen, which ends the conversation.</summary>
    public bool Effect(DialogueCommand command, RecordId? target, int value, RecordId? member)
    {
        switch (command)
        {
            // With no target, both flag commands fall to the default and end the conversation.
            case DialogueCommand.SetFlag or DialogueCommand.ClearFlag
                when target is { } flag:
                return flags.TrySet(flag, command == DialogueCommand.SetFlag);
            case DialogueCommand.AddGold:
                // The amount is cut to 16 bits, so -1 adds 65535.
                world.Gold += (uint)(value & 0xFFFF);
                host?.Cue(new SoundCue(ScriptSound.GoldGained));
                return true;
            case DialogueCommand.TakeGold:
                // The check comes first so the unsigned gold cannot wrap. When the party is short,
                // gold is unchanged and no sound plays.
                if (world.Gold < (uint)(value & 0xFFFF)) return false;
                world.Gold -= (uint)(value & 0xFFFF);
                host?.Cue(new SoundCue(ScriptSound.GoldPaid));
                return true;
            case DialogueCommand.AddItem when target is { } id:
                world.AddItem(id);
                return true;
            case DialogueCommand.TakeItem when target is { } id:
                return world.TakeItem(id);
            case DialogueCommand.AddMember when target is { } id:
                return world.AddMember(id);
            case DialogueCommand.RemoveMember when target is { } id:
                world.RemoveMember(id);
                return true;
            case DialogueCommand.AddExp when member is { } id:
                // The sound plays only when experience was given.
                if (!world.AddExp(id, value)) return false;
                host?.Cue(new SoundCue(ScriptSound.Experience));
                return true;
            // Commands missing their target or member also land here.
            default: return false;
        }
    }
}
