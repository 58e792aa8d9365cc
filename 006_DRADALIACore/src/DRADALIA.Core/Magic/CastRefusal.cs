/*
 * Sixteen cast refusal values: None is the zero default, followed by fifteen named reasons.
 */
namespace DRADALIA.Core.Magic;

public enum CastRefusal
{
    None,
    Unavailable,
    NeedsTrueName,
    TooLarge,
    NeedsSolar,
    NeedsLunar,
    WrongTime,
    NoReagent,
    NoStamina,
    NoCharges,
    Failed,
    Barred,
    TooFarAway,
    OutOfView,
    OutClassed,
    Clumsy,
}
