namespace DRADALIA.Plugins;

/// <summary>
/// The plugin the importer produces: the imported game. Every other plugin depends on it.
/// </summary>
public static class BasePlugin
{
	/// <summary>Everything the importer wrote lives here.</summary>
	public const string Folder = "aidyn.base";

	/// <summary>
	/// Which translation of the game's code the seeds were derived from. Bumping this
	/// is what tells a player their game is out of date: it makes <see cref="Diagnose"/>
	/// report the import stale.
	/// </summary>
	public const int ImporterVersion = 64;

	/// <summary>
	/// Is this game's import missing, unreadable, or out of date? The message to show the
	/// player when it is, and <c>null</c> when it's sound.
	/// </summary>
	public static string? Diagnose(string pluginsDirectory)
	{
		string directory = Path.Combine(pluginsDirectory, Folder);
		// No manifest means the game was never imported, and that is reported before anything is
		// opened.
		if (!File.Exists(Path.Combine(directory, PluginManifest.FileName)))
			return "The game hasn't been imported. Run: dradalia import <rom>\n"
				 + "(looked in " + directory + ")";

		ImportInfo? import;
		// Only these four failures become a message. Any other exception reaches the caller.
		try { import = Plugin.Open(directory).Manifest.Import; }
		catch (Exception e) when (e is IOException or InvalidDataException or
						System.Text.Json.JsonException or UnauthorizedAccessException)
		{
			return "The import can't be read (" + e.Message + "). Run: dradalia import <rom>";
		}

		// A manifest without an import stamp leaves import null. null != 64 is true, so it reads
		// as out of date, with importer "unknown".
		return import?.Importer != ImporterVersion
			? "The import is out of date (imported by importer " + (import?.Importer.ToString() ?? "unknown")
			+ ", now " + ImporterVersion + "). Run: dradalia import <rom>"
			: null;
	}

	/// <summary>Has a game been imported at all?</summary>
	public static bool IsImported(string pluginsDirectory)
		=> File.Exists(Path.Combine(pluginsDirectory, Folder, PluginManifest.FileName));

	/// <summary>The import stamp, or <c>null</c> if the game hasn't been imported.</summary>
	public static ImportInfo? ImportOf(string pluginsDirectory)
	{
		if (!IsImported(pluginsDirectory)) return null;
		try { return Plugin.Open(Path.Combine(pluginsDirectory, Folder)).Manifest.Import; }
		catch (Exception e) when (e is IOException or InvalidDataException or
						System.Text.Json.JsonException or UnauthorizedAccessException)
		{
			return null;    // Diagnose reports why; this just means "not usable"
		}
	}

	/// <summary>Where the importer writes the base plugin among these plugins; null when there is no plugins folder to import into.</summary>
	public static string? ImportDirectory(string pluginsDirectory)
		=> string.IsNullOrWhiteSpace(pluginsDirectory) ? null : Path.Combine(pluginsDirectory, Folder);

	/// <summary>Keeps the ROM's path beside the plugins, where the import page looks for it next time.</summary>
	public static void RememberRom(string pluginsDirectory, string romPath)
		=> File.WriteAllText(DataPaths.LastRomFor(pluginsDirectory), Path.GetFullPath(romPath) + "\n");

	/// <summary>Throws, with the player-facing message, if the game isn't ready to load.</summary>
	public static void Require(string pluginsDirectory)
	{
		string? problem = Diagnose(pluginsDirectory);
		// Any diagnosis throws, a stale import included. The exception carries Diagnose's text
		// unchanged for the player.
		if (problem != null) throw new IOException(problem);
	}
}
