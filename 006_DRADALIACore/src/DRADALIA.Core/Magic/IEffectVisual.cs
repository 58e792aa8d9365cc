/*
 * An effect visual with a single Ended method for its callers.
 */
namespace DRADALIA.Core.Magic;

public interface IEffectVisual
{
    void Ended();
}
