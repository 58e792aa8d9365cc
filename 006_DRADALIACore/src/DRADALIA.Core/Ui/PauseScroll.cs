namespace DRADALIA.Core.Ui;

/// <summary>
///     The pause menu's scrolling, as its own timeline: a tint descent, a panel that slides open for
///     the chosen tab, then a roll back out and a tint ascent. Pure state, no <c>System.Random</c>.
/// </summary>
public sealed class PauseScroll
{
    /// <summary>The tint the darkening stops at.</summary>
    public const byte Dark = 128;

    /// <summary>Tint step per frame while darkening or brightening.</summary>
    public const int TintStep = 10;

    /// <summary>Camera height at the first tab.</summary>
    public const float CameraHeight = 27f;

    private const int System = 0;
    private const int Party = 1;
    private const int PartyRunsOnAt = 10;
    private const int HoldsAt = 11;
    private const int PartyClosingFrom = 30;
    private const int Reversed = 40;
    private const int RiseFrames = 12;
    private const int FrameWidth = 320;

    /// <summary>The board's extra width past the clip's coordinates.</summary>
    public const int Overscan = FrameWidth / 20;

    private const int ClipOverscan = FrameWidth / 20 + 1;

    private readonly bool _brightens;
    private readonly bool _holds;
    private bool _runningOn;
    private bool _rollingIn;
    private bool _held;
    private int _shown;

    /// <summary>The current tint, 128..255.</summary>
    public byte Tint { get; private set; } = 255;

    /// <summary>The panel's fade.</summary>
    public float Alpha { get; private set; } = 1f;

    /// <summary>
    ///     The width clip for the panel's blit. Null draws it unclipped.
    /// </summary>
    public (int Left, int Right)? Clip { get; private set; } = (0, 0);

    /// <param name="tab">Which tab's panel the sequence shows.</param>
    public PauseScroll(int tab, bool brightens = true, bool holds = false)
    {
        Tab = tab;
        _brightens = brightens;
        _holds = holds;
    }

    public PauseScrollPhase Phase { get; private set; }

    /// <summary>Which tab the sequence shows (0 = System, 1 = Party, 2 = Fairy).</summary>
    public int Tab { get; set; }

    private static readonly Opening[] Openings = new[]
    {
        new Opening(Request: 22, Start: 8, End: 36, Left: 320, Right: 320, RightEnd: 320),
        new Opening(Request: 10, Start: 36, End: 55, Left: 160, Right: 160, RightEnd: 320),
        new Opening(Request: 22, Start: 6, End: 35, Left: 0, Right: -5, RightEnd: 320),
    };

    private static readonly Closing[] Closings = new[]
    {
        new Closing(Request: 11, Start: 1, End: 31, LeftEnd: 320, RightEnd: 320, FadeFrom: 29),
        new Closing(Request: 19, Start: 1, End: 14, LeftEnd: 160, RightEnd: 160, FadeFrom: 41),
        new Closing(Request: 11, Start: 2, End: 32, LeftEnd: 0, RightEnd: 0, FadeFrom: 29),
    };

    /// <summary>Horizontal offsets per tab.</summary>
    public static readonly float[] TabX = { 27f, 0f, -26f };

    /// <summary>The menu shows while the panel is unrolling, open or rolling.</summary>
    public bool ShowsMenu => Phase is PauseScrollPhase.Unrolling
        or PauseScrollPhase.Open or PauseScrollPhase.Rolling;

    /// <summary>
    ///     Whether the scroll keeps stepping: while unrolling or rolling, and while open unless held.
    /// </summary>
    public bool StepsScroll => Phase is PauseScrollPhase.Unrolling or PauseScrollPhase.Rolling
        || Phase == PauseScrollPhase.Open && !_held;

    /// <summary>
    ///     One frame of the sequence. Yields the scroll to start (<see cref="ScrollCue"/>, or
    ///     <c>default</c>); the panel opens once <paramref name="frame"/> reaches
    ///     <paramref name="length"/>.
    /// </summary>
    public ScrollCue Step(int frame, int length)
    {
        var request = default(ScrollCue);
        switch (Phase)
        {
            case PauseScrollPhase.Darkening:
                if (Tint > Dark)
                {
                    // Step down by TintStep, floored at Dark.
                    Tint = Tint <= Dark + TintStep ? Dark : (byte)(Tint - TintStep);
                }
                else
                {
                    Phase = PauseScrollPhase.Unrolling;
                    request = new ScrollCue(Openings[Tab].Request);
                    // The first clip lands in the same tick as the scroll that starts it.
                    Clip = OpenClip(Openings[Tab], 1);
                    Alpha = Rise(1);
                }

                break;

            case PauseScrollPhase.Unrolling:
                Clip = OpenClip(Openings[Tab], frame);
                Alpha = Rise(frame);
                // Both conditions must hold, so the panel cannot open before its clip has started
                // moving.
                if (frame > Openings[Tab].Start && frame >= length)
                {
                    Phase = PauseScrollPhase.Open;
                    if (Tab == Party)
                    {
                        // Party runs on into System's opening scroll, joined at frame 10. _shown
                        // starts there so that Close can mirror it.
                        request = new ScrollCue(Openings[System].Request, PartyRunsOnAt);
                        _runningOn = true;
                        _shown = PartyRunsOnAt;
                    }
                }

                break;

            case PauseScrollPhase.Open:
                Clip = null;
                Alpha = 1f;
                if (_runningOn)
                {
                    // With holds set, the run-on freezes at frame 11 or later. StepsScroll then
                    // turns false, so the frame stays put.
                    if (_holds && frame >= HoldsAt)
                    {
                        int held = frame;
                        _runningOn = false;
                        _held = true;
                        _shown = held;
                        break;
                    }

                    // _shown is the next frame to show. Close uses it to pick the join frame.
                    _runningOn = frame < length;
                    _shown = frame + 1;
                }

                break;

            case PauseScrollPhase.Rolling:
                if (_rollingIn)
                {
                    // The panel waits unclipped until the incoming scroll reaches its closing frame.
                    Clip = null;
                    // Party's own closing scroll starts only once the incoming System scroll
                    // reaches frame 30. It joins at frame 1, where its clip starts moving.
                    if (frame >= PartyClosingFrom)
                    {
                        _rollingIn = false;
                        request = new ScrollCue(Closings[Party].Request, Join: 1);
                    }
                }
                else
                {
                    var from = Closings[Tab];
                    Clip = CloseClip(from, frame);
                    // Opaque until the fade frame; fully gone by the end.
                    Alpha = frame <= from.FadeFrom
                        ? 1f
                        : Math.Max(0f, (length - frame) / (float)(length - from.FadeFrom));
                    if (frame > from.Start && frame >= length)
                    {
                        Phase = PauseScrollPhase.Brightening;
                        Alpha = 0f;
                        if (!_brightens)
                            Tint = 255;
                    }
                }

                break;
        }

        // Step back up to 255; a sequence already at full tint closes at once.
        if (Phase == PauseScrollPhase.Brightening)
        {
            if (Tint == 255)
                Phase = PauseScrollPhase.Closed;
            else
                Tint = (byte)Math.Min(Tint + TintStep, 255);
        }

        return request;
    }

    /// <summary>
    ///     Roll the panel away toward <paramref name="tab"/> (0 System, 1 Party, 2 Fairy). Does nothing
    ///     once the sequence is already rolling, brightening or closed.
    /// </summary>
    public ScrollCue Close(int tab)
    {
        // An ignored Close returns default, the same value Step gives when no scroll starts.
        if (Phase is PauseScrollPhase.Rolling or PauseScrollPhase.Brightening or PauseScrollPhase.Closed)
            return default;
        Tab = tab;
        // Close snaps the tint to Dark, even mid-darkening, so that brightening always starts from
        // 128.
        Tint = Dark;
        Phase = PauseScrollPhase.Rolling;
        Clip = null;
        Alpha = 1f;
        if (tab == Party)
        {
            _rollingIn = true;
            // The System closing scroll is joined at the mirror of the frame last shown. With
            // _shown at 11 it joins at 29, so it plays back from where the running-on scroll
            // stopped.
            var cue = _runningOn || _held
                ? new ScrollCue(Closings[System].Request, Reversed - _shown)
                : new ScrollCue(Closings[System].Request);
            _runningOn = false;
            _held = false;
            return cue;
        }

        return new ScrollCue(Closings[tab].Request);
    }

    /// <summary>
    /// Only Party fades in, over 12 frames; frame 6 gives 0.5.
    /// </summary>
    private float Rise(int frame) => Tab == Party ? MathF.Min(1f, frame / (float)RiseFrames) : 1f;

    /// <summary>
    /// Before Start the clip holds at (Left, Right). After it, the left edge slides to 0 and the
    /// right edge to RightEnd over End - Start frames. For Party (36..55, from 160) at frame 46
    /// that gives (76, 244), opening from the centre.
    /// </summary>
    private static (int, int)? OpenClip(Opening o, int frame)
    {
        int left = o.Start < frame
            ? o.Left + (int)(-o.Left / (float)(o.End - o.Start) * (frame - o.Start))
            : o.Left;
        int right = o.Start < frame
            ? o.Right + (int)((o.RightEnd - o.Right) / (float)(o.End - o.Start) * (frame - o.Start))
            : o.Right;
        return Overscanned(left, right);
    }

    /// <summary>
    /// Before Start the panel draws unclipped. After it, the left edge runs 0 to LeftEnd and the
    /// right edge runs FrameWidth to RightEnd. For Party (Start 1, End 14) at frame 8 that gives
    /// (86, 234).
    /// </summary>
    private static (int, int)? CloseClip(Closing c, int frame) => c.Start < frame
        ? Overscanned(
            (int)(c.LeftEnd / (float)(c.End - c.Start) * (frame - c.Start)),
            FrameWidth + (int)((c.RightEnd - FrameWidth) / (float)(c.End - c.Start) * (frame - c.Start)))
        : null;

    /// <summary>
    ///     Clip edges within the overscan snap to the board's own edges; a clip spanning the whole
    ///     board returns null so the blit draws unclipped.
    /// </summary>
    private static (int, int)? Overscanned(int left, int right)
    {
        if (left <= ClipOverscan && left <= right)
            left = 0;
        if (right >= FrameWidth - ClipOverscan && right >= left)
            right = FrameWidth;
        return left == 0 && right == FrameWidth ? null : (left, right);
    }

    private readonly record struct Opening(int Request, int Start, int End, int Left, int Right, int RightEnd);
    private readonly record struct Closing(int Request, int Start, int End, int LeftEnd, int RightEnd, int FadeFrom);
}

public enum PauseScrollPhase
{
    /// <summary>Tinting down toward 128 in steps of <see cref="PauseScroll.TintStep"/>.</summary>
    Darkening,

    /// <summary>The panel's clip sliding in.</summary>
    Unrolling,

    /// <summary>The panel fully shown.</summary>
    Open,

    /// <summary>The panel's clip sliding off.</summary>
    Rolling,

    /// <summary>Rolled away; tinting back up to 255.</summary>
    Brightening,

    Closed,
}
