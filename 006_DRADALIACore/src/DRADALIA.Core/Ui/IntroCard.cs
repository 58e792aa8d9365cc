/*
 * Five intro cards by value, with ExpansionPak at zero.
 */
namespace DRADALIA.Core.Ui;

public enum IntroCard
{
    ExpansionPak,
    Legal,
    Nintendo,
    Thq,
    H2o,
}
