/*
 * Immutable records pairing RecordId references with numeric settings; each ShadowRule nests one
 * ShadowBoost, which holds a list of StatGain entries.
 */
using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

public sealed record ShadowRule(
    RecordId Entity,
    RecordId Item,
    RecordId Merges,
    float Radius,
    int VanishRounds,
    float MergeReach,
    int Dexterity,
    RecordId Cinematic,
    ShadowBoost Boost);

/// <summary>
/// Generated record equality compares Stats by list reference, not element by element.
/// </summary>
public sealed record ShadowBoost(
    IReadOnlyList<StatGain> Stats,
    int Protection,
    int Least,
    int SpellCap,
    RecordId Flag);

public sealed record StatGain(RecordId Stat, int Amount);

public sealed record FlaskDanger(RecordId Item, int Radius);

public sealed record BossFlag(RecordId Entity, RecordId Flag);

public sealed record GameOverScene(RecordId Map, RecordId Script);
