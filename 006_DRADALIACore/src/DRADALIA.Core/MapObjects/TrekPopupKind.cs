/*
 * Three trek popup kinds: Message at zero, then Damage and Choice.
 */
namespace DRADALIA.Core.MapObjects;

public enum TrekPopupKind
{
    Message,
    Damage,
    Choice,
}
