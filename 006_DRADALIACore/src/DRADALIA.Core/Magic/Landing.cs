using DRADALIA.Core.Characters;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Magic;

/// <summary> What a landing produced. </summary>
sealed class LandingResult
{
    /// <summary>
    /// Null until set, so an unset value stays distinct from a set zero.
    /// </summary>
    public int? Dice { get; set; }
    public bool Banished { get; set; }
    /// <summary>
    /// These counts start at zero and Banished at false, so a landing that changes nothing needs no
    /// assignment here.
    /// </summary>
    public int Dispels { get; set; }
    public int Dispelled { get; set; }
    public int Healed { get; set; }
}

/// <summary>
/// What landing on one target needs: the spell, its school and level, the margin, the caster and the target,
/// and the random for any dice still to roll.
/// </summary>
sealed record Landing(
    RecordId Source,
    MagicSchool School,
    int Level,
    int Margin,
    EffectTarget Caster,
    EffectTarget Target,
    IRandom Random)
{
    /// <summary> The margin the record's effects read; the cast's own unless set. </summary>
    public int RecordMargin { get; init; } = Margin;

    /// <summary> Where a blast is centred, when it has one. </summary>
    public (int x, int y)? Centre { get; init; }

    /// <summary> The blast's radius, when it has one. </summary>
    public int? Blast { get; init; }
}
