/*
 * Two world choices, with Camp at zero and Journal as the other.
 */
namespace DRADALIA.Core.Ui;

public enum WorldChoice
{
    Camp,
    Journal,
}
