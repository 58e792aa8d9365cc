using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Cinematics;

/// <summary>
/// Plays a cinematic one shot at a time, with its timed captions and colour fades.
/// </summary>
public sealed class CinematicPlayer
{
    private readonly CinematicRecord _cinematic;
    private readonly string _leader;

    private State _state;
    private int _next;

    private int _nextCaption;
    private int? _due;
    private int _captionClock;
    private int _captionLeft;
    private string _caption;

    private int _fadeClock;
    private int _fadeNext;
    private int _fadeLeft;
    private CinematicShot _fadeShot;
    private float _fadeProgress;
    private float _fadeRate;
    private byte _r;
    private byte _g;
    private byte _b;

    private bool _startPending = true;
    private IReadOnlyList<CinematicCaption> _captions = Array.Empty<CinematicCaption>();

    public CinematicPlayer(CinematicRecord cinematic, string leader)
    {
        _cinematic = cinematic;
        _leader = leader;
    }

    public CinematicRecord Cinematic => _cinematic;

    /// <summary>The shot on screen, or null on the frame before the next one comes up.</summary>
    public CinematicShot Shot { get; private set; }

    /// <summary>The index of the shot on screen.</summary>
    public int ShotIndex => _next - 1;

    /// <summary>True on the one frame a new shot comes up.</summary>
    public bool ShotStarted { get; private set; }

    /// <summary>True on a shot's interior frames, when there is a picture to draw.</summary>
    public bool Drew { get; private set; }

    /// <summary>Frames since the shot came up, starting at one.</summary>
    public int Time { get; private set; }

    /// <summary>The caption up now.</summary>
    public string Caption { get; private set; }

    /// <summary>The colour and strength of the current fade.</summary>
    public Rgba Fade { get; private set; }

    public bool Ended => _state == State.Ended;

    /// <summary>True when skipped, and false when it played out.</summary>
    public bool Skipped { get; private set; }

    public void Skip()
    {
        if (_state != State.Playing)
            return;

        _state = State.Stopping;

        Skipped = true;
    }

    /// <summary>One frame: one draw, its caption, and the next shot when the last one is done.</summary>
    public void Step()
    {
        ShotStarted = Drew = false;

        switch (_state)
        {
            case CinematicPlayer.State.Playing:

                if (_startPending)
                {
                    _startPending = false;

                    StartShot();
                }

                if (Shot is { } shot)
                {
                    if (Time + 1 < shot.Length - 1)
                        Draw(shot);
                    else
                    {
                        // A shot's last frame draws nothing.
                        Shot = null;
                        _startPending = true;
                    }
                }
                break;

            case CinematicPlayer.State.Stopping:
                Shot = null;
                _state = CinematicPlayer.State.Ending;
                break;

            case CinematicPlayer.State.Ending:
                _state = CinematicPlayer.State.Ended;
                break;
        }
    }

    private void StartShot()
    {
        if (_next >= _cinematic.Shots.Count)
        {
            _state = State.Stopping;
            return;
        }

        Shot = _cinematic.Shots[_next++];
        ShotStarted = true;

        Time = 1;

        if (Shot.Captions.Count > 0)
            SelectCaptions(Shot.Captions);

        _fadeClock = 0;
        _fadeShot = Shot;
        _fadeNext = 0;
    }

    /// <summary>The shot's per-frame work: its captions and its fades.</summary>
    private void Draw(CinematicShot shot)
    {
        Time++;
        Drew = true;

        StepCaptions();
        StepFades(shot);
    }

    private void SelectCaptions(IReadOnlyList<CinematicCaption> captions)
    {
        _captions = captions;
        _nextCaption = 0;

        ReadCaption();
        _captionClock = 0;
    }

    private void ReadCaption()
        => _due = _nextCaption < _captions.Count ? _captions[_nextCaption].Start : null;

    private void StepCaptions()
    {
        _captionClock++;

        if (_due is int due && due <= _captionClock)
        {
            CinematicCaption caption = _captions[_nextCaption++];

            int frames = caption.End - caption.Start;

            if (frames > 0)
            {
                _caption = Named(caption.Text);
                _captionLeft = frames;
            }

            ReadCaption();
        }

        Caption = _captionLeft >= 1 ? _caption : null;
        _captionLeft = int.Max(0, _captionLeft - 1);
    }

    private string Named(string text) => text
        .Replace("Alaron", _leader, StringComparison.Ordinal)
        .Replace("ALARON", _leader.ToUpperInvariant(), StringComparison.Ordinal);

    private void StepFades(CinematicShot shot)
    {
        int delta = 1;
        int clock = _fadeClock;
        _fadeClock += delta;

        if (_fadeShot == shot && _fadeNext < shot.Fades.Count)
        {
            CinematicFade fade = shot.Fades[_fadeNext];

            if (clock <= fade.Start && fade.Start <= _fadeClock)
            {
                // A fade of nine frames or fewer runs for its length alone, where
                // a longer one runs four frames shorter and holds sixty-four longer.
                int length = fade.Length;
                int hold = length < 10 ? fade.Length : fade.Length - 4;
                int rest = length < 10 ? fade.Hold : fade.Hold + 64;

                delta = (delta + _fadeClock - fade.Start) & 0xFFFF;

                _fadeLeft = rest + hold;

                _fadeRate = (float)(1.0 / hold);

                switch (fade.Color)
                {
                    case CinematicFadeColor.Clear:
                        _fadeRate = -_fadeRate;
                        _fadeProgress = 1;
                        break;

                    case CinematicFadeColor.Black:
                        _r = _g = _b = 0;
                        _fadeProgress = 0;
                        break;

                    case CinematicFadeColor.White:
                        _r = _g = _b = 255;
                        _fadeProgress = 0;
                        break;

                    case CinematicFadeColor.Red:
                        _r = 255;
                        _g = _b = 0;
                        _fadeProgress = 0;
                        break;
                }

                _fadeNext++;
            }
        }

        if (_fadeLeft == 0)
        {
            Fade = new Rgba(_r, _g, _b, 0);
            return;
        }

        _fadeLeft = int.Max(0, _fadeLeft - delta);
        _fadeProgress = Math.Clamp(
            _fadeProgress + _fadeRate * delta, 0, 1);

        Fade = new Rgba(_r, _g, _b, ColorBytes.Single(_fadeProgress * 255f));
    }

    private enum State
    {
        Playing,
        Stopping,
        Ending,
        Ended,
    }
}
