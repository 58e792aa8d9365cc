namespace DRADALIA.Rom.Graphics;

/// <summary>
/// A 16-bit locator which tells the game what Borg5 to read into RAM and for what scene.
/// </summary>
/// <param name="Index">The index of the Borg5 to read in, which is stored in the lowest 3 bits of the locator</param>
/// <param name="Scene">
/// The assumed scene this Borg5 is for, which is stored in bits 7 and 8 of the locator.
/// </param>
public readonly record struct Borg5Locator(int Index, int Scene)
{
    /// <summary>
    /// Creates a new Borg5Locator object out of the given 16-bit unsigned short.
    /// </summary>
    /// <param name="raw">The original data from the ROM</param>
    /// <returns>A new <see cref="Borg5Locator"/></returns>
    public static Borg5Locator FromRaw(ushort raw) => new(raw & 0b111, (raw >> 7) & 0b11);
}
