/*
 * Eleven pause exit codes, with Close at zero.
 */
namespace DRADALIA.Core.Ui;

public enum PauseExitCode
{
    Close,
    Camp,
    Theatre,
    Help,
    Load,
    Credits,
    Flee,
    NewGame,
    Quit,
    ToTitle,
    PlayerPreview,
}
