/*
 * Five option links, from Audio at zero through RenameCharacter.
 */
namespace DRADALIA.Core.Ui;

public enum OptionLink
{
    Audio,
    Video,
    Enhancements,
    Controls,
    RenameCharacter,
}
