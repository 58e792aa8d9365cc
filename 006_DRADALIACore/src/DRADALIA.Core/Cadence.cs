namespace DRADALIA.Core;

/// <summary>
/// The original's rates are per frame; the game steps twice a frame. These turn one into the other.
/// </summary>
public static class Cadence
{
    /// <summary>Ticks in one frame of the original.</summary>
    public const int TicksPerFrame = 2;

    /// <summary>The ticks in <paramref name="frames"/> frames.</summary>
    public static int Frames(int frames) => frames * TicksPerFrame;

    /// <summary>A per-frame amount spread over its ticks.</summary>
    public static float PerTick(float perFrame) => perFrame / TicksPerFrame;

    /// <summary>The share of a gap to close each tick so that a frame's ticks close <paramref name="perFrame"/> of it.</summary>
    public static float CompoundPerTick(float perFrame) => 1 - MathF.Pow(1 - perFrame, 1f / TicksPerFrame);

    /// <summary>The share of a gap one of <paramref name="ticks"/> steps closes when the gap divided by
    /// <paramref name="rate"/> is closed over all of them.</summary>
    public static float FrameShare(float rate, int ticks) => 1 - MathF.Pow(1 - 1 / rate, 1f / ticks);
}
