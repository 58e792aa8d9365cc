/*
 * Three spell visual kinds: Cast at zero, then Resisted and Failed.
 */
namespace DRADALIA.Core.Combat;

public enum SpellVisualKind
{
    Cast,
    Resisted,
    Failed,
}
