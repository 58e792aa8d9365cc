namespace DRADALIA.Core;

public enum FadeMode
{
    None,
    Out,
    In,
    Dip,
}
