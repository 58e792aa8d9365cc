namespace DRADALIA.Game;

/// <summary>The locators a body's model holds its parts at.</summary>
public static class LocatorLimb
{
    /// <summary>Where a head sits: the locator the importer hangs a separate head at.</summary>
    public const int Head = 3;
}
