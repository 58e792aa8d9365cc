namespace DRADALIA.Rom;

/// <summary>
/// A contiguous half-open byte span [Offset, Offset + Length).
/// </summary>
public readonly record struct RomRange(int Offset, int Length)
{
    /// <summary>
    /// Exclusive bound, the first byte after the span: Offset 16, Length 4 gives 20.
    /// </summary>
    public int End => Offset + Length;
}
