using DRADALIA.Core.Characters;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Trek;

public static class Camping
{
    /// <summary>The chance the ambush roll has to reach at most; the party's best ranger lowers it.</summary>
    public static int AmbushChance(CampingRecord rules, float factor, Party party)
    {
        var ranger = party.MostSkilled(Skill.Ranger)?.Skills.Modified(Skill.Ranger) ?? 0;
        var skill = Math.Clamp(ranger, 0, rules.RangerCap);
        return (ushort)((rules.AmbushBase - skill) * rules.AmbushScale * factor);            // truncates toward zero
    }

    /// <summary>
    /// The event's flag has to be set, then 1..100 is rolled against the chance.
    /// </summary>
    public static bool Ambushed(CampingRecord rules, float factor, Party party, Func<RecordId, bool> isSet, IRandom random)
        => isSet(rules.Ambushes) && random.RollD(1, 100) <= AmbushChance(rules, factor, party);
}
