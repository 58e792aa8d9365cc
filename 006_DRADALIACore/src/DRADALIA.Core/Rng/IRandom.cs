/*
 * A random source that yields one uint for each call to Next.
 */
namespace DRADALIA.Core.Rng;

public interface IRandom
{
    uint Next();
}
