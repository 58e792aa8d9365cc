/*
 * Four cast results: NotCast at zero, then Resisted, Effect and Damage.
 */
namespace DRADALIA.Core.Magic;

public enum CastResult
{
    NotCast,
    Resisted,
    Effect,
    Damage,
}
