using System.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using DRADALIA.Rom.Borg;
using DRADALIA.Rom.Graphics;

namespace DRADALIA.Rom.Import;

/// <summary>
/// The casting animation's share of a reference cast length.
/// </summary>
internal static class SpellStrike
{
    /// <summary>
    /// A 200-tick animation gets 153/200 = 0.765, and 154 ticks gives 0.99350… rounded up to 0.994.
    /// Decimal keeps an exact thousandth such as 153/170 = 0.9 from rounding up.
    /// </summary>
    public const int ReferenceCastTicks = 153;

    private const int CastRequest = 5;

    /// <returns>1 for a same-length (or shorter) animation; otherwise the fraction of the reference, thousandths up.</returns>
    public static float Share(int length)
        => length <= ReferenceCastTicks ? 1 : (float)(Math.Ceiling(ReferenceCastTicks / (decimal)length * 1000) / 1000);

    /// <summary>
    /// The length of the animation the actor plays while casting: whatever its initial state answers request 5 with.
    /// A branch that rolls a chance is refused.
    /// </summary>
    public static int CastLength(BorgArchive archive, int borg)
    {
        Borg7Actor actor = Borg7Actor.Parse(archive.Read(borg));
        // The idle scene comes from state 0, whichever state is the initial one.
        int idle = Borg6Animation.Parse(archive.Read(actor.States[0].Animation)).Scene;
        List<Borg7Branch> branches = actor.States[actor.InitialState].Branches.Where(b => b.Request == CastRequest).ToList();
        // Only the first branch for the request is used, and it must have Chance 100.
        if (branches.Count > 0 && branches[0].Chance != 100)
            throw new InvalidDataException($"The actor 0x{borg:X4}'s initial state answers request {CastRequest} with a branch that rolls.");
        // Without such a branch, the initial state's own animation is measured.
        int state = branches.Count > 0 ? branches[0].State : actor.InitialState;
        Borg6Animation animation = Borg6Animation.Parse(archive.Read(actor.States[state].Animation));
        // An animation outside the idle scene counts as 1, and the result is never below 1.
        return animation.Scene == idle ? Math.Max(1, animation.Length) : 1;
    }
}
