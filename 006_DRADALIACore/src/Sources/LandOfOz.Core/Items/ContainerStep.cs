/*
 * Lists the five steps a container can be in, held as plain integer-backed enum values.
 */
namespace DRADALIA.Core.Items;

public enum ContainerStep
{
    /// <summary>
    /// Value 0, so an unset ContainerStep reads as Gone.
    /// </summary>
    Gone,
    Harvest,
    Trapped,
    Locked,
    Open,
}
