/*
 * Ten game modes, with Trek at zero and Title last at nine.
 */
namespace DRADALIA.Core;

public enum GameMode
{
    Trek,
    Combat,
    CutScene,
    Conversation,
    Popup,
    Backdrop,
    Menu,
    Credits,
    Cinematic,
    Title,
}
