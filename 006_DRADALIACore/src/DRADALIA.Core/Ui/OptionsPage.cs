/*
 * Five options pages, with Main at zero.
 */
namespace DRADALIA.Core.Ui;

public enum OptionsPage
{
    Main,
    Audio,
    Video,
    Enhancements,
    Controls,
}
