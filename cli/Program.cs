/*
 * Runs the command line. An optional --data DIR pair is taken out of the arguments first to pick
 * the plugins folder, and the remaining words are then matched against the two commands. Exit
 * codes are 0 on success, 1 for the listed file, data and ROM errors, and 2 for a usage error.
 */
using DRADALIA.Plugins;
using DRADALIA.Rom.Import;

namespace DRADALIA.Cli;

/// <summary>
/// <c>dradalia import &lt;rom&gt;</c> turns the player's ROM into the base plugin;
/// <c>dradalia conflicts</c> lists the fields more than one installed plugin patches.
/// <c>--data DIR</c> names the plugins folder to use instead of the installed one.
/// </summary>
public static class Program
{
    public const string Usage = "Usage: dradalia import <rom> [--data DIR]\n       dradalia conflicts [--data DIR]";

    public static int Main(string[] args) => Run(args, Console.Out, Console.Error);

    public static int Run(string[] args, TextWriter output, TextWriter error)
    {
        var words = args.ToList();
        string plugins = DataPaths.Plugins;
        // Only the first --data is taken, wherever it sits, and its value goes with it: ["--data",
        // "d", "conflicts"] leaves ["conflicts"].
        int data = words.IndexOf("--data");
        if (data >= 0)
        {
            if (data + 1 >= words.Count) { error.WriteLine(Usage); return 2; }
            plugins = words[data + 1];
            words.RemoveRange(data, 2);
        }
        try
        {
            // List patterns need an exact word count, so extra words fall through to the usage
            // message.
            switch (words)
            {
                case ["import", var rom]:
                    var directory = BasePlugin.ImportDirectory(plugins)!;
                    BaseImporter.Import(ImportableRom.Open(rom), directory, new Say(output), ImportOptions.Default);
                    BasePlugin.RememberRom(plugins, rom);
                    output.WriteLine($"Imported into {directory}.");
                    return 0;
                case ["conflicts"]:
                    // A non-null message from Diagnose stops the command before any plugins are
                    // loaded.
                    if (BasePlugin.Diagnose(plugins) is { } missing) { error.WriteLine(missing); return 1; }
                    var conflicts = PluginSet.LoadInstalled(plugins).Conflicts.ToList();
                    foreach (var c in conflicts)
                        output.WriteLine($"{c.Record} {c.Path}: {string.Join(", ", c.Plugins)} ({c.Winner} wins)");
                    if (conflicts.Count == 0) output.WriteLine("No field is patched by more than one plugin.");
                    return 0;
                default:
                    error.WriteLine(Usage);
                    return 2;
            }
        }
        catch (Exception e) when (e is IOException or InvalidDataException or NotSupportedException
            or UnauthorizedAccessException or System.Text.Json.JsonException or DRADALIA.Rom.UnsupportedRomException)
        {
            // Any other exception type is not caught here and propagates.
            error.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>Prints each step of the import as it starts.</summary>
    private sealed class Say(TextWriter output) : IProgress<string>
    {
        public void Report(string step) => output.WriteLine($"Importing: {step}…");
    }
}
