/*
 * Holds one import's ROM, staging directory, options and progress sink, and hands out the ROM's
 * tables, each read on first access and then cached in its property's backing field. Reading the
 * database also verifies the position lists against it, once. All output goes under the staging
 * directory: JSON through the plugin serializer options, records under "records", and assets under
 * a path built from the record ID.
 */
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Borg;
using DRADALIA.Rom.Db;
using DRADALIA.Rom.Engine;
using DRADALIA.Rom.Maps;
using DRADALIA.Rom.Graphics;
using DRADALIA.Rom.Quests;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Numerics;

namespace DRADALIA.Rom.Import;

internal sealed class ImportContext(RomImage rom, string staging, IProgress<string>? progress = null,
    ImportOptions? options = null)
{
    private readonly IProgress<string>? progress = progress;

    public RomImage Rom { get; } = rom;
    /// <summary>
    /// A null options argument falls back to ImportOptions.Default.
    /// </summary>
    public ImportOptions Options { get; } = options ?? ImportOptions.Default;
    public string Staging { get; } = staging;
    public BorgArchive Archive => field ??= BorgArchive.Open(Rom);
    /// <summary>
    /// The database, including the check in ReadDb, is read at most once while the cached value is
    /// non-null.
    /// </summary>
    public GameDb Db => field ??= ReadDb(Rom);

    private static GameDb ReadDb(RomImage rom)
    {
        var db = GameDb.Read(rom);
        // The position lists are checked against the database as soon as it is read.
        PositionLists.Verify(rom, db);
        return db;
    }

    public IReadOnlyList<MapChunk> Chunks => field ??= MapChunks.Read(Rom);
    public EngineTables Engine => field ??= EngineTables.Read(Rom);
    public AudioTables Audio => field ??= AudioTables.Read(Rom);
    public BodySoundTables BodySounds => field ??= BodySoundTables.Read(Rom);
    public IReadOnlyList<int?> ParticleSlots => field ??= ParticleTextures.Read(Rom);
    public IReadOnlyList<int> Gradients => field ??= Skies.ReadGradients(Rom);
    public SpellVisualTables SpellVisuals => field ??= SpellVisualTables.Read(Rom);
    public WeatherTables Weather => field ??= WeatherTables.Read(Rom);
    public CharacterTables Characters => field ??= CharacterTables.Read(Rom);
    public ItemTables Items => field ??= ItemTables.Read(Rom);
    public MenuTables Menus => field ??= MenuTables.Read(Rom);
    public EntityModels Models => field ??= EntityModels.Read(Rom);

    /// <summary>
    /// Does nothing when no progress sink was given.
    /// </summary>
    public void Report(string step) => progress?.Report(step);

    // Writes a value as JSON at a path under the staging directory.
    public void WriteJson<T>(string path, T value) =>
        Write(Path.Combine(Staging, path), JsonSerializer.SerializeToUtf8Bytes(value, PluginJson.Options));

    /// <summary>
    /// For example, file "items.json" ends up at Staging/records/items.json.
    /// </summary>
    public void WriteRecords<T>(string file, T value) => WriteJson(Path.Combine("records", file), value);

    // An asset lands under the record ID's namespace and type, one directory per key segment.
    public void WriteAsset(RecordId id, string extension, byte[] bytes) => Write(
        Path.Combine([Staging, "assets", id.Namespace, id.Type,
            .. id.Key.Split('/', StringSplitOptions.None)]) + "." + extension, bytes);

    /// <summary>
    /// For Namespace "ns", Type "tex", Key "a/b" and extension "png", WriteAsset passes
    /// Staging/assets/ns/tex/a/b.png.
    /// </summary>
    private static void Write(string path, byte[] bytes)
    {
        // File.WriteAllBytes does not create missing parent directories, so they are created
        // first; existing ones are left as they are.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }
}
