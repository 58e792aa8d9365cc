/*
 * Script ending codes 1 to 3, with no named zero value.
 */
namespace DRADALIA.Rom.Quests;

public enum ScriptEnding : int
{
    EndingCinematic = 1,
    GameOver        = 2,
    RoogCinematic   = 3,
}
