/*
 * Five system pages, with List at zero.
 */
namespace DRADALIA.Core.Ui;

public enum SystemPage
{
    List,
    Options,
    Saves,
    Rename,
    Theatre,
}
