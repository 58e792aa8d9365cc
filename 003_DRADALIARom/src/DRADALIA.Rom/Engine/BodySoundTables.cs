using DRADALIA.Plugins;

namespace DRADALIA.Rom.Engine;

/// <summary>One voicing profile: a kind and the sound keys it plays under.</summary>
public sealed record RomBodySounds(int Kind, IReadOnlyList<RomSoundKey> Keys);

/// <summary>
/// The rules the character engine applies to its sound keys.
/// </summary>
public sealed record BodySoundTables(
    IReadOnlyList<RomBodySounds> Profiles,
    IReadOnlyList<RomSoundKey> Footsteps,
    IReadOnlyList<IReadOnlyList<(int Set, int Walk, int Run)>> StepSets,
    IReadOnlyList<int> StepSounds,
    IReadOnlyList<int> VoiceSounds,
    IReadOnlyList<int> SpellSounds,
    IReadOnlyDictionary<int, (int Fire, int Impact)> WeaponSounds)
{
    /// <summary>
    /// Each step-set row holds one footfall triple per surface.
    /// </summary>
    public const int Surfaces = 26;

    public static BodySoundTables Read(RomImage rom)
    {
        byte[] t = rom.Table(DbTable.AudioKeys).ToArray();
        // Header: table-relative offsets of the profile, key and set arrays, then the profile and
        // key counts.
        int profiles = Uint32(t, 0), keys = Uint32(t, 4), sets = Uint32(t, 8);
        int profileCount = Uint16(t, 12), keyCount = Uint16(t, 14);

        var key = new List<RomSoundKey>();
        for (int k = 0; k < keyCount; k++) key.Add(Key(t, keys + k * 8));

        var profile = new List<RomBodySounds>();
        for (int v = 0; v < profileCount; v++)
        {
            int at = profiles + v * 8;
            // A profile entry is eight bytes: kind at 0, then its run's count and first index in
            // the set array.
            int count = Uint16(t, at + 2), start = Uint16(t, at + 4);
            var list = new List<RomSoundKey>();
            // Each set slot is a two-byte index into the key list; an index at or past keyCount
            // throws.
            for (int i = start; i < start + count; i++) list.Add(key[Uint16(t, sets + i * 2)]);
            profile.Add(new RomBodySounds(Uint16(t, at), list));
        }

        // Entry 0 holds no key.
        ReadOnlySpan<byte> f = rom.Table(CodeTable.FootstepEntries);
        var footsteps = new List<RomSoundKey?> { null };
        // Starting at byte 8 skips entry 0, so list index equals entry number; a short tail is
        // dropped.
        for (int at = 8; at + 8 <= f.Length; at += 8) footsteps.Add(Key(f, at));

        // Eighty bytes a step-set: twenty-six surfaces, three footfalls each.
        byte[] s = rom.Table(CodeTable.StepSets).ToArray();
        var stepSets = new List<IReadOnlyList<(int, int, int)>>();
        // Only 78 of each row's 80 bytes (26 × 3) are read; the last two are skipped.
        for (int at = 0; at + 80 <= s.Length; at += 80)
            stepSets.Add([.. Enumerable.Range(0, Surfaces).Select(k =>
                ((int)s[at + k * 3], (int)s[at + k * 3 + 1], (int)s[at + k * 3 + 2]))]);

        // Each weapon with a model, up to an 0xFF end marker, has an eight-byte
        // sound entry: the fire sound, then the impact sound.
        ReadOnlySpan<byte> named = rom.Table(CodeTable.WeaponsWithModels);
        ReadOnlySpan<byte> sound = rom.Table(CodeTable.WeaponSounds);
        var weapons = new Dictionary<int, (int, int)>();
        // Stops at the end marker or the end of either table; a repeated weapon id keeps its later
        // sounds.
        for (int w = 0; w < named.Length && named[w] != 0xFF && (w + 1) * 8 <= sound.Length; w++)
            weapons[named[w]] = (Uint16(sound, w * 8), Uint16(sound, w * 8 + 2));

        return new BodySoundTables(
            profile, footsteps, stepSets,
            Be.S32s(rom.Table(CodeTable.StepSounds)),
            Be.S32s(rom.Table(CodeTable.VoiceSounds)),
            Be.S32s(rom.Table(CodeTable.SpellSounds)), weapons);
    }

    /// <summary>The step-set row for each profile kind; -1 for none.</summary>
    public static readonly int[] KindStepSet = [-1, 0, 0, 1, 2, 3];

    /// <summary>How loudly a profile's footfalls sound, by kind.</summary>
    public static readonly double[] KindLoudness = [0, 0.5, 0.75, 1, 1, 1];

    internal static int Uint16(ReadOnlySpan<byte> d, int at) => Be.U16(d, at);

    internal static int Uint32(ReadOnlySpan<byte> d, int at) => (int)Be.U32(d, at);

    /// <summary>A sixteen-bit bank, a type byte, a count, then up to four codes.</summary>
    static RomSoundKey Key(ReadOnlySpan<byte> data, int at)
    {
        int bank = Be.U16(data, at), type = data[at + 2];
        // The count byte is capped at four, so codes stay within the eight-byte entry.
        byte[] seq = data.Slice(at + 4, Math.Min((int)data[at + 3], 4)).ToArray();
        var continued = new int[seq.Length];
        // Each code widens to 0–255, never negative.
        int i = 0; foreach (byte c in seq) continued[i++] = c;
        return new RomSoundKey(bank, type, continued);
    }
}
