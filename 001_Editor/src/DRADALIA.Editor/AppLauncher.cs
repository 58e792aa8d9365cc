using System.IO;
using DRADALIA.Plugins;
using DRADALIA.Views;
using Godot;

namespace DRADALIA.Editor;

/// <summary>The editor beside the game: the folder they share, whether the game started it, and starting the game.</summary>
public static class AppLauncher
{
    /// <summary>The game's program, beside the editor's; the Game's GameRoot.EditorProgram names this editor the same way.</summary>
    public const string GameProgram = "DRADALIA";

    /// <summary>The option and value the game starts the editor with: the Game's GameRoot.FromGame, "--from game".</summary>
    public const string FromOption = "from";
    public const string FromGame = "game";

    /// <summary>The folder holding the editor's executable, and the game's.</summary>
    private static string AppFolder => Path.GetDirectoryName(OS.GetExecutablePath())!;

    /// <summary>Points the data paths at the executable's folder, for a portable copy's data.</summary>
    public static void UseAppFolder() => DataPaths.UseAppFolder(AppFolder);

    /// <summary>Whether the user arguments say the game started the editor.</summary>
    public static bool StartedFromGame(string[] args) => CommandLine.Parse(args).GetValueOrDefault(FromOption) == FromGame;

    /// <summary>Starts the game beside the editor; false when it couldn't be started.</summary>
    public static bool LaunchGame()
    {
        var game = Path.Combine(AppFolder, OS.GetName() == "Windows" ? GameProgram + ".exe" : GameProgram);
        return OS.CreateProcess(game, []) >= 0;
    }
}
