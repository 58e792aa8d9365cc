namespace DRADALIA.Core.Ui;

/// <summary>What a frontend does about what the pause menu asks of it through
/// its cues, and answers with where a save has gone.
///
/// Split from <see cref="PauseMenu"/>, which knows none of how a sound
/// plays or a save is written to disk, so its behaviour can be tested on its
/// own.
public interface IPauseMenuHost
{
	/// <summary>
	/// Nothing comes back, so the menu learns nothing here about whether a cue was carried out;
	/// only Save reports an outcome.
	/// </summary>
	void Cue(PauseMenuCue cue);

	/// <param name="path">Where the save is to go.</param>
	/// <returns>What went wrong, or null once the file is on disk.</returns>
	string Save(string path);

	/// <summary>The screen the menu measures things against.</summary>
	ScreenInfo Screen => ScreenInfo.Default;
}

/// <summary>One thing the pause menu wants done with the other lives in,
/// which the model itself can have nothing to do with.
public abstract record PauseMenuCue;
