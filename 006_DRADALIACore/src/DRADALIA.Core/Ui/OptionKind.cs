/*
 * Five option kinds, with Volume at zero.
 */
namespace DRADALIA.Core.Ui;

public enum OptionKind
{
    Volume,
    Choice,
    Link,
    Binding,
    Command,
}
