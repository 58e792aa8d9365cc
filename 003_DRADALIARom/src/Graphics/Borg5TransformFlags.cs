namespace DRADALIA.Rom.Graphics;

/// <summary>A bit in a Borg5's <see cref="Borg5Transform"/> flags.</summary>
[Flags]
public enum Borg5TransformFlags : ushort
{
    /// <summary>The transform's geometry is visible from inside.</summary>
    VisibleFromInside = 0x100,
    /// <summary>Starts its tree, instead of following another transform.</summary>
    Root = 0x200,
}
