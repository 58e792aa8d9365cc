/*
 * A host that accepts the next Transition through its one method.
 */
namespace DRADALIA.Core;

public interface ITransitionHost
{
    void Transition(Transition next);
}
