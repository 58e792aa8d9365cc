namespace DRADALIA.Rom.Graphics;

/// <summary>
/// How a Borg5 transform's fields are composed into the matrix it contributes (see
/// <see cref="Borg5Transform.LocalMatrix"/>).
/// </summary>
public enum Borg5TransformOp : byte
{
    /// <summary>The rotation, scale, position and pivot all contribute.</summary>
    PivotRotate = 1,
    /// <summary>A pivot-rotate variant.</summary>
    PivotRotateShifted = 2,
    /// <summary>A direction from the heading and pitch, for the lights.</summary>
    Direction = 3,
    /// <summary>Looks along the direction from the position, for the camera.</summary>
    LookAt = 4,
    /// <summary>Another pivot-rotate variant.</summary>
    PivotRotateNoop = 5,
}
