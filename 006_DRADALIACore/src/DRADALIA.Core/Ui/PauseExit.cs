/*
 * Records how the pause menu was left: a code plus, for some codes, a cinematic, a save path or a
 * name. The factories fill only the field their code uses, and the shared static instances serve
 * codes that carry nothing more.
 */
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// <summary>How the pause menu was left, and what goes with it.</summary>
public sealed record PauseExit(PauseExitCode Code, CinematicRecord Cinematic = null,
	string SavePath = null, string Name = null)
{
	public static PauseExit Theatre(CinematicRecord cinematic) =>
		new(PauseExitCode.Theatre, cinematic);

	/// <summary>
	/// Same code as Load below, but it carries the path of the save to read.
	/// </summary>
	public static PauseExit LoadFrom(string path) =>
		new(PauseExitCode.Load, SavePath: path);

	public static PauseExit NewGame(string name) =>
		new(PauseExitCode.NewGame, Name: name);

	public static readonly PauseExit Close = new(PauseExitCode.Close);
	public static readonly PauseExit Camp = new(PauseExitCode.Camp);
	public static readonly PauseExit Help = new(PauseExitCode.Help);
	/// <summary>
	/// A Load exit with SavePath left null.
	/// </summary>
	public static readonly PauseExit Load = new(PauseExitCode.Load);
	public static readonly PauseExit Credits = new(PauseExitCode.Credits);
	public static readonly PauseExit Flee = new(PauseExitCode.Flee);
	public static readonly PauseExit Quit = new(PauseExitCode.Quit);
	public static readonly PauseExit ToTitle = new(PauseExitCode.ToTitle);
}
