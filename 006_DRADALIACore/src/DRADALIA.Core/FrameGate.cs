namespace DRADALIA.Core;

/// <summary>Lets one tick in every <see cref="TicksPerFrame"/> through: the original's frame, on the game's ticks.</summary>
public sealed class FrameGate(int ticksPerFrame)
{
    public int TicksPerFrame { get; } = ticksPerFrame;

    /// <summary>The ticks counted since the gate last opened.</summary>
    public int Ticks { get; private set; }

    /// <summary>One tick; true when it completes a frame.</summary>
    public bool Tick() => Tick(1) > 0;

    /// <summary><paramref name="ticks"/> ticks; the frames they complete.</summary>
    public int Tick(int ticks)
    {
        Ticks += ticks;
        int frames = Ticks / Math.Max(TicksPerFrame, 1);
        Ticks -= frames * Math.Max(TicksPerFrame, 1);
        return frames;
    }

    /// <summary>Counts from nothing again.</summary>
    public void Reset() => Ticks = 0;
}
