using System;
using DRADALIA.Core.Calendar;

namespace DRADALIA.Core;

/// <summary>
/// Whether a fade is in progress, and which way it is going.
/// </summary>
public enum FadeMode
{
    None,
    Out,
    In,
    Dip,
}

/// <summary>
/// The loader's full-screen brightness controller: to black, back in, and
/// the dip through black for a weather change. Stepped on the game clock.
/// </summary>
public sealed class ScreenFade
{
    private const int BlackFrames = 3;

    private float _speed;
    private float _dip;
    private int _black;

    public FadeMode Mode { get; private set; }

    public bool Fading => Mode != FadeMode.None;

    public float Brightness { get; private set; } = 1;

    public void Out(float perTick) => Start(FadeMode.Out, perTick);

    public void In(float perTick, bool fromBlack = true)
    {
        if (fromBlack)
            Brightness = 0;
        Start(FadeMode.In, perTick);
    }

    public void Dip(float perTick)
    {
        _dip = -1;
        Start(FadeMode.Dip, perTick);
    }

    /// <summary>Advance one transition, per tick's step.</summary>
    public void Step()
    {
        switch (Mode)
        {
            case FadeMode.Out:
                if (Brightness > 0)
                    Brightness = MathF.Max(0, Brightness - _speed);
                else if (++_black >= Cadence.Frames(BlackFrames))
                    Mode = FadeMode.None;
                break;
            case FadeMode.In:
                Brightness = MathF.Min(1, Brightness + _speed);
                if (Brightness >= 1)
                    Mode = FadeMode.None;
                break;
            case FadeMode.Dip:
                _dip += _speed;
                if (_dip >= 1)
                {
                    _dip = 1;
                    Mode = FadeMode.None;
                }
                Brightness = MathF.Abs(_dip);
                break;
        }
    }

    private void Start(FadeMode mode, float perTick)
    {
        Mode = mode;
        _speed = perTick;
        _black = 0;
    }
}
