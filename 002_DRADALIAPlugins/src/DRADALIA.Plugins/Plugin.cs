using System.Text.Json;

namespace DRADALIA.Plugins;

/// <summary>
/// A plugin's <c>plugin.json</c>.
/// </summary>
public sealed record PluginManifest(
	string                       Id,
	string                       Name,
	string                       Version,
	IReadOnlyList<string>?       Dependencies = null,
	IReadOnlyList<string>?       LoadAfter    = null,
	ImportInfo?                  Import       = null)
{
	/// <summary>The manifest's file name inside a plugin's folder.</summary>
	public const string FileName = "plugin.json";
}

/// <summary>
/// Recorded in a plugin.json by an imported game: which importer wrote it, and from
/// which ROM. <see cref="Importer"/> is how the client notices a game needs importing again.
/// </summary>
public sealed record ImportInfo(int Importer, string Rom, string RomVersion, ImportOptions? Options = null);

/// <summary>
/// Switches an importer applies, recorded with the import.
/// </summary>
public sealed record ImportOptions(bool FixMushroom = true, bool WeldSeams = true)
{
	/// <summary>Everything on: what an unflagged import does.</summary>
	public static ImportOptions Default { get; } = new(true, true);
}

/// <summary>
/// A plugin: its folder and its manifest.
/// </summary>
public sealed record Plugin(string Directory, PluginManifest Manifest)
{
	/// <summary>Reads the plugin in <paramref name="directory"/>, checking that its ID is valid.</summary>
	public static Plugin Open(string directory)
	{
		string file = Path.Combine(directory, PluginManifest.FileName);
		// JSON null deserializes to null, hence the throw. A missing file or a zero-byte file
		// throws from ReadAllBytes or the serializer before reaching here.
		PluginManifest manifest = JsonSerializer.Deserialize<PluginManifest>(File.ReadAllBytes(file), PluginJson.Options)
			?? throw new InvalidDataException(file + " is empty.");
		// The ID is checked by parsing it as the plugin part of a full record ID with a fixed
		// suffix. An ID passes exactly when RecordId accepts it there, and the parsed value is
		// discarded.
		if (!RecordId.TryParse(manifest.Id + ":flag/0", out _))
			throw new InvalidDataException(file + ": \"" + manifest.Id + "\" isn't a valid plugin ID ([a-z0-9_]+).");
		// The directory is kept as passed, not made absolute, so it is only as reliable as the
		// caller's working directory.
		return new Plugin(directory, manifest);
	}
}

/// <summary>
/// A field that two or more plugins change to different values. Field-level rather
/// than record-level because two plugins quite often change different parts of the
/// same file without conflicting at all: a translation and a mod adding a quest to
/// the same script, say. It names exactly which field, which plugins, and which one
/// currently wins.
/// </summary>
public sealed record FieldConflict(RecordId Record, string Path, IReadOnlyList<string> Plugins)
{
	/// <summary>The plugin whose value is in effect.</summary>
	public string Winner => Plugins[^1];
}

/// <summary>
/// A problem found in one record, with the field and the plugin it came from.
/// </summary>
public sealed record RecordProblem(RecordId Record, string Path, string Plugin, string Message)
{
	/// <summary><c>ObR_0:flag/0 (/Deleted): not a boolean</c>.</summary>
	public override string ToString() =>
		$"{Record}{(Path.Length > 0 ? " " + Path : "")}: {Message}";
}
