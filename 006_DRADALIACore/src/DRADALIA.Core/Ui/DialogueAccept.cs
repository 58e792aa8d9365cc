/*
 * Three results of accepting in dialogue: ShowedChoices, Chose and Continued.
 */
namespace DRADALIA.Core.Ui;

public enum DialogueAccept
{
    ShowedChoices,
    Chose,
    Continued,
}
