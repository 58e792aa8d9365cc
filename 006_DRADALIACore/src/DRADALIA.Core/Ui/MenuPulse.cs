namespace DRADALIA.Core.Ui;

using DRADALIA.Plugins.Records;

/// <summary>
/// A highlight's pulse: a step count, spaced by a frame gate, climbing from
/// its start towards its top, falling back to zero, and turning again.
/// </summary>
public sealed class MenuPulse(int ticksPerStep = 1, int frames = 20,
    int? top = null, int start = 0)
{
    public const int Frames = 20;
    private readonly int _top = top ?? frames - 1;

    /// <summary>The colour the scroll highlight pulses from.</summary>
    public static readonly Rgba ScrollFrom = new(100, 100, 100, 100);

    /// <summary>The colour the scroll highlight pulses to.</summary>
    public static readonly Rgba ScrollTo = new(255, 255, 255, 255);

    private readonly int _start = start;
    private readonly FrameGate _gate = new(ticksPerStep);
    private int _step = start;
    private int _sign = 1;

    /// <summary>Back to the start of its pulse with the next spacing.</summary>
    public void Reset()
    {
        _gate.Reset();
        Restart();
    }

    /// <summary>Back to the start of its pulse, keeping the spacing.</summary>
    public void Restart()
    {
        _step = _start;
        _sign = 1;
    }

    /// <summary>One screen frame's step, held back by its spacing.</summary>
    public void Step()
    {
        if (!_gate.Tick()) return;
        _step += _sign;
        if (_step == 0 || _step >= _top) _sign = -_sign;
    }

    /// <summary>The colour the pulse is at now, between the two it runs between.</summary>
    public Rgba Now(Rgba from, Rgba to) => new(Blend(from.R, to.R), Blend(from.G, to.G), Blend(from.B, to.B), Blend(from.A, to.A));

    private byte Blend(byte from, byte to) => (byte)(from + (to - from) / frames * _step);
}
