/*
 * Lists the six results a lock attempt can report.
 */
namespace DRADALIA.Core.Items;

public enum LockResult
{
    /// <summary>
    /// Value 0, so an unset LockResult reads as Picked.
    /// </summary>
    Picked,
    NoOne,
    JustBeyond,
    Beyond,
    FarBeyond,
    TooTired,
}
