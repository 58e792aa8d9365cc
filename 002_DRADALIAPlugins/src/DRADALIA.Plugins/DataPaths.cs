namespace DRADALIA.Plugins;

/// <summary>
/// Where the game's writable data lives. One root holds everything that changes over
/// a game's life: the plugins, the saves, the settings. <see cref="Base"/> is the
/// imported game itself, <c>plugins/aidyn.base</c>.
/// </summary>
/// <remarks>
/// One environment variable, <see cref="Variable"/>, overrides the root outright, and
/// every consumer funnels through <see cref="Root"/>.
///
/// Without the variable, <see cref="Root"/> is the portable copy if one has been set
/// up, else <see cref="InstalledFolder"/> under <c>%LOCALAPPDATA%</c>:
/// <c>AppData\Local\DRADALIA</c> on Windows, <c>~/.local/share/DRADALIA</c> on Linux. The
/// installed root is <c>%LOCALAPPDATA%</c> rather than the roaming profile on purpose:
/// there may be a lot of plugins and saves here, and roaming copies the whole thing to
/// every machine the user signs in to.
/// </remarks>
public static class DataPaths
{
	/// <summary>The environment variable that overrides the data root, and the portable copy's settings.</summary>
	public const string Variable = "DRADALIA_DATA";

	/// <summary>The marker that makes the application folder's data portable.</summary>
	public const string PortableMarker = "portable.txt";

	/// <summary>The data root's name in a portable copy, next to the program.</summary>
	public const string PortableFolder = "data";

	/// <summary>The data root's name in an install, under the local application data folder.</summary>
	public const string InstalledFolder = "DRADALIA";

	/// <summary>
	/// Null until UseAppFolder is called. While it is null, Resolve skips the portable check
	/// entirely, so the root falls back to the installed folder.
	/// </summary>
	private static string? _appFolder;

	/// <summary>
	/// Where <see cref="PortableMarker"/> and portable data look: the folder holding the
	/// executable.
	/// </summary>
	public static void UseAppFolder(string folder) => _appFolder = folder;

	/// <summary>The data root, from the environment, the application folder and the local application data folder.</summary>
	public static string Root => Resolve(Environment.GetEnvironmentVariable(Variable), _appFolder,
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

	/// <summary>
	/// The root: <paramref name="variable"/> when it is set, else the application folder's
	/// portable data when that folder is portable, else <see cref="InstalledFolder"/> under
	/// the given local application data folder (<c>%LOCALAPPDATA%</c>).
	/// </summary>
	/// <remarks>
	/// An application folder is portable when it holds the marker, or already has a
	/// game in its portable data folder, so a copy brought across with its data works
	/// without anything extra. Precedence is the variable, then portable, then installed,
	/// so a portable copy on a machine that also has an install stays self-contained,
	/// and an explicit variable wins over both.
	/// </remarks>
	public static string Resolve(string? variable, string? appFolder,
								 string localApplicationData)
	{
		// An empty variable counts as unset. Exporting it as nothing therefore falls through to
		// portable or installed, rather than making the root an empty, relative path.
		if (!string.IsNullOrEmpty(variable)) return variable;

		if (!string.IsNullOrEmpty(appFolder))
		{
			string portable = Path.Combine(appFolder, PortableFolder);
			// Either sign is enough. With the marker, the portable data folder need not exist yet,
			// so the returned root may not exist. Without the marker, only an already imported
			// base game counts; a bare data folder does not.
			if (File.Exists(Path.Combine(appFolder, PortableMarker))
				|| Directory.Exists(Path.Combine(portable, "plugins", BasePlugin.Folder)))
				return portable;
		}

		// This only builds a path and creates nothing. Callers writing under the root must create
		// the folders themselves.
		return Path.Combine(localApplicationData, InstalledFolder);
	}

	/// <summary>
	/// The plugin list's companion file: the game folder it was saved against. It sits in
	/// the plugins' parent folder rather than inside <c>plugins</c> so that listing
	/// plugins never finds it.
	/// </summary>
	public static string LastRomFor(string pluginsDirectory) => Path.Combine(
		Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(
			Path.GetFullPath(pluginsDirectory))) ?? pluginsDirectory,
		"rom.txt");

	/// <summary>The plugins, <c>plugins</c>: one folder per plugin, plus the imported game.</summary>
	public static string Plugins => Path.Combine(Root, "plugins");

	/// <summary>The imported game, <c>plugins/aidyn.base</c>.</summary>
	public static string Base => Path.Combine(Plugins, BasePlugin.Folder);

	/// <summary>The saves, <c>saves</c>.</summary>
	public static string Saves => Path.Combine(Root, "saves");

	/// <summary>The settings, <c>settings.json</c>.</summary>
	public static string Settings => Path.Combine(Root, "settings.json");
}
