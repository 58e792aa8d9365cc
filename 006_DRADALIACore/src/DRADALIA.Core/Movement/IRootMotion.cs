/*
 * Root motion ticked once with a request, returning a float; ActorMotion returns its root's
 * forward change.
 */
namespace DRADALIA.Core.Movement;

public interface IRootMotion
{
    float Tick(int request);
}
