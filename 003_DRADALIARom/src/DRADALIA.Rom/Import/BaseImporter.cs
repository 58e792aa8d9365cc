/*
 * Runs a whole import into a sibling "<directory>.importing" folder and moves it into place only
 * at the end. The manifest is written first, then every importer runs in a fixed order against one
 * shared ImportContext.
 */
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Borg;
using DRADALIA.Rom.Engine;
using DRADALIA.Rom.Graphics;
using DRADALIA.Rom.Text;
namespace DRADALIA.Rom.Import;


public static class BaseImporter
{
    public static void Import(RomImage rom, string directory, IProgress<string>? progress = null, ImportOptions? options = null)
    {
        // Research-only versions are refused before anything on disk is touched.
        if (rom.Version.ResearchOnly) throw new UnsupportedRomException(rom.Sha1, rom.Header);
        options ??= ImportOptions.Default;
        // Making the path absolute and dropping a trailing separator turns "out/" into "/abs/out",
        // so staging becomes "/abs/out.importing" and not a folder inside the target.
        directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        var staging = directory + ".importing";
        // A staging folder left behind by an earlier failed run is wiped, so no stale files leak
        // into this import.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        var ctx = new ImportContext(rom, staging, progress, options);
        ctx.WriteJson("plugin.json", new PluginManifest("aidyn", "Aidyn Chronicles: The First Mage", "1.0.0",
            null, null, new ImportInfo(63, rom.Sha1, rom.Version.Name, options)));
        WorldImporter.Import(ctx);
        CombatImporter.Import(ctx);
        MagicImporter.Import(ctx);
        FlagImporter.Import(ctx);
        CharacterImporter.Import(ctx);
        ItemImporter.Import(ctx);
        TextImporter.Import(ctx);
        DialogueImporter.Import(ctx);
        CinematicImporter.Import(ctx);
        TriggerImporter.Import(ctx);
        MapImporter.Import(ctx);
        GraphicsImporter.Import(ctx);
        AudioImporter.Import(ctx);
        // The old target is removed only after every importer has returned. If one throws, the
        // target is left as it was and the staging folder is cleared on the next run.
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
        Directory.Move(staging, directory);
    }
}
