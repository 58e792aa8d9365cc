/*
 * Two control kinds, with Button at zero and Sources as the other.
 */
namespace DRADALIA.Core.Controls;

public enum ControlKind
{
    Button,
    Sources,
}
