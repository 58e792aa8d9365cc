/*
 * Gives spell effects an actor motion for a SpellFxVisual, and says whether that visual is
 * emitting.
 */
using DRADALIA.Core.Actors;

namespace DRADALIA.Core.Combat;

public interface ISpellFxHost
{
    IActorMotion Motion(SpellFxVisual visual);

    bool Emitting(SpellFxVisual visual);
}
