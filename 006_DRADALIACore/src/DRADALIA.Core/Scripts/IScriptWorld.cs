/*
 * The world that scripts query and change: party membership, items, stats, gold, experience, camp
 * healing and remembered values. Several of the change methods return a bool.
 */
using DRADALIA.Core.MapObjects;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;

namespace DRADALIA.Core.Scripts;

public interface IScriptWorld
{
    bool InParty(RecordId entity);

    bool HasItem(RecordId item);

    int SkillCheck(int skill, IRandom random);

    int BestStat(int stat);

    int WorstStat(int stat);

    int MemberStat(RecordId? member, int stat);

    int PartySize { get; }

    string PlayerName { get; }

    uint Gold { get; set; }

    void AddItem(RecordId item);

    bool TakeItem(RecordId item);

    bool AddMember(RecordId entity);

    void RemoveMember(RecordId entity);

    bool AddExp(RecordId member, int amount);

    void CampHeal();

    /// <summary>
    /// TryRecall follows the Try pattern, returning a bool and giving the value through its out
    /// parameter.
    /// </summary>
    bool TryRecall(Memory memory, out int value);

    void Remember(Memory memory, int value);
}
