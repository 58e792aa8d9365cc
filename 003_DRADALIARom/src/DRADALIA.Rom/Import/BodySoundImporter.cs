/*
 * Attaches sound data to already-built entity, weapon and spell records by row position. Each
 * WithSounds overload walks the matching GameDb list, turns each row's id into a RecordId through
 * DbRecordIds.For, and pairs that id with the sound table entry at the same row index. The
 * incoming records are then matched by Id: matches are copied with their sound fields set, and the
 * rest pass through unchanged. Sound table values are indexes that Sequence turns into sequence
 * record ids, and Kinds builds the per-kind footstep definitions from the same tables.
 */
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Db;
using DRADALIA.Rom.Engine;

namespace DRADALIA.Rom.Import;

/// <summary>
/// Attaches the sound cues to the records after aggregation, matched through the shared DbRecordIds keys.
/// </summary>
internal static class BodySoundImporter
{
    private static RecordId Sequence(int index) => RecordId.Hex("sequence", index);

    /// <summary>Every entity that owns a body profile with a non-zero kind gets its body sounds.</summary>
    public static List<EntityRecord> WithSounds(GameDb db, BodySoundTables tables, List<EntityRecord> entities)
    {
        // Maps each database entity's record id to its row index, which is also its index into
        // tables.Profiles; TryAdd keeps the first row when two rows map to the same id.
        var positions = new Dictionary<RecordId, int>();
        for (var i = 0; i < db.Entities.Count; i++)
        {
            if (DbRecordIds.For(db.Entities[i].Id) is { } id) positions.TryAdd(id, i);
        }

        return entities.Select(e =>
        {
            // An entity is returned unchanged if it has no database row, its row is past the end
            // of the profile table, or its profile is null or has Kind 0.
            if (!positions.TryGetValue(e.Id, out var at) || at >= tables.Profiles.Count ||
                tables.Profiles[at] is not { Kind: not 0 } body) return e;

            return e with
            {
                Sounds = new BodySounds(body.Kind, [.. body.Keys.Select(k => Key(k, tables.VoiceSounds))]),
            };
        }).ToList();
    }

    public static List<WeaponRecord> WithSounds(GameDb db, BodySoundTables tables, List<WeaponRecord> weapons)
    {
        var sounds = new Dictionary<RecordId, IReadOnlyList<RecordId>>();
        for (var i = 0; i < db.Weapons.Count; i++)
        {
            if (DbRecordIds.For(db.Weapons[i].Id) is not { } id || !tables.WeaponSounds.TryGetValue(i, out var cues)) continue;

            // Fire and Impact index into VoiceSounds, and the values found there become sequence
            // ids, with fire first and impact second.
            sounds.TryAdd(id, [Sequence(tables.VoiceSounds[cues.Fire]), Sequence(tables.VoiceSounds[cues.Impact])]);
        }

        return weapons.Select(w => sounds.TryGetValue(w.Id, out var s) ? w with { Sounds = s } : w).ToList();
    }

    public static List<SpellRecord> WithSounds(GameDb db, BodySoundTables tables, List<SpellRecord> spells)
    {
        var casts = new Dictionary<RecordId, RecordId>();
        // The loop stops at the shorter of the two lists, so spells past the end of SpellSounds
        // get no cast sound.
        for (var i = 0; i < db.Spells.Count && i < tables.SpellSounds.Count; i++)
        {
            if (DbRecordIds.For(db.Spells[i].Id) is { } id) casts.TryAdd(id, Sequence(tables.SpellSounds[i]));
        }

        return spells.Select(s => casts.TryGetValue(s.Id, out var cast) ? s with { Cast = cast } : s).ToList();
    }

    /// <summary>
    /// The shared step definitions, one per kind: its loudness and the footstep keys of each surface in its step set.
    /// </summary>
    public static List<BodyKind> Kinds(BodySoundTables tables)
    {
        return BodySoundTables.KindStepSet.Select((set, kind) =>
        {
            // An out-of-range step set leaves a null placeholder, so each entry's index in the
            // list still equals its kind.
            if (set < 0 || set >= tables.StepSets.Count) return null!;

            return new BodyKind((float)BodySoundTables.KindLoudness[kind], [.. tables.StepSets[set].Select(s => new FootstepSurface(
                Step(tables, s.Set),
                Step(tables, s.Walk),
                Step(tables, s.Run)))]);
        }).ToList();
    }

    /// <summary>
    /// A footstep index beyond the Footsteps table yields a null key instead of throwing.
    /// </summary>
    private static SoundKey? Step(BodySoundTables tables, int entry) =>
        tables.Footsteps.ElementAtOrDefault(entry) is { } key ? Key(key, tables.StepSounds) : null;

    private static SoundKey Key(RomSoundKey key, IReadOnlyList<int> sounds)
    {
        var frac = key.Frac;
        var request = key.Request;
        var ids = new List<RecordId>();
        // Each id is an index into the given sound table; for example, id 2 with sounds[2] = 40
        // becomes Sequence(40).
        ids.AddRange(key.Ids.Select(id => Sequence(sounds[id])));
        return new SoundKey(frac, request, ids);
    }
}
