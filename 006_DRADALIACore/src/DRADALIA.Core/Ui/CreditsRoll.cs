/*
 * Drives a credits sequence one tick at a time: Step advances the state, and Lines reports the
 * text, positions and alphas to draw after that tick. After a short opening delay, the first Shown
 * cards each appear centred on screen, fade in, hold and fade out. Any remaining cards then scroll
 * up from the bottom of the screen, moving one pixel every second step. When Ending is set, a
 * final centred line fades in and out before the roll ends; otherwise Skip can end the roll at
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

public sealed class CreditsRoll
{
    /// <summary>
    /// Timings are counted in Step calls, and fades change alpha by the fade amount once per step,
    /// so a card takes about 64 steps to fade in from 0.
    /// </summary>
    public const int CardHold = 120;
    public const int EndHold = 240;
    public const int CardFade = 4;
    public const int EndFade = 2;
    public const int ScrollGap = 32;
    /// <summary>
    /// Seeds _timer, so this many Step calls pass before the first card or the scroll starts.
    /// </summary>
    public const int Opening = 3;
    public static readonly Rgba Heading = new(0xE1, 0xE1, 0x00, 0xFF);
    public static readonly Rgba Name = new(0xE1, 0xE1, 0xE1, 0xFF);
    public static readonly Rgba EndColor = new(0xFF, 0xFF, 0xFF, 0xFF);
    private sealed class Card
    {
        public Card(IReadOnlyList<string> lines, int height, int y)
        {
            Lines = lines;
            Height = height;
            Y = y;
            Alpha = 255;
        }

        public IReadOnlyList<string> Lines { get; }
        public int Height { get; }
        public int Y;
        public int Alpha;
    }

    private enum State
    {
        Opening,
        Cards,
        Scroll,
        End,
        Ended
    }

    private readonly List<Card> _cards;
    /// <summary>
    /// The number of leading cards shown as centred fade cards, clamped to the card total; any
    /// cards after them scroll.
    /// </summary>
    private readonly int _shown;
    private readonly int _lineHeight;
    private readonly int _screenHeight;
    private readonly string _end;
    private State _state;
    /// <summary>
    /// Index of the card currently fading, or of the topmost card still scrolling; every card
    /// before it is finished.
    /// </summary>
    private int _current;
    private int _timer = Opening;
    private int _hold;
    private bool _fadingIn;
    /// <summary>
    /// Flips on every scroll step so cards move only on alternate steps; it is set true when the
    /// fade cards finish, which makes the first scroll step idle.
    /// </summary>
    private bool _moved;
    private int _endAlpha;
    private bool _endShown;

    public CreditsRoll(CreditsRecord credits, int lineHeight,
        int screenHeight, bool ending = false)
    {
        _lineHeight = lineHeight;
        _screenHeight = screenHeight;
        _shown = Math.Min(credits.Shown, credits.Cards.Count);
        _end = credits.End;
        Ending = ending;
        _cards = credits.Cards
            .Select(c =>
            {
                var lines = new[] { c.Heading }
                    .Concat(c.Names)
                    .ToArray();
                // Every card starts with its top at the screen bottom, just out of view, and
                // StepCard uses that position to detect a card that has not been placed yet.
                return new Card(lines, lines.Sum(Height), screenHeight);
            })
            .ToList();
    }

    public bool Ending { get; }
    public bool Ended => _state == State.Ended;

    public IEnumerable<CreditsLine> Lines
    {
        get
        {
            if (Ended)
            {
                yield break;
            }

            foreach (var card in _cards)
            {
                // Cards that are transparent, or lie entirely above or below the screen, yield
                // nothing; partly visible cards are clipped line by line below.
                if (card.Alpha == 0 || card.Y >= _screenHeight ||
                    card.Y + card.Height <= 0)
                {
                    continue;
                }

                var y = card.Y;
                for (var i = 0; i < card.Lines.Count; i++)
                {
                    var height = Height(card.Lines[i]);
                    if (y < _screenHeight && y + height > 0)
                    {
                        var color = i == 0 ? Heading : Name;
                        color.A = (byte)card.Alpha;
                        yield return new CreditsLine(card.Lines[i], y, color);
                    }

                    y += height;
                }
            }

            if (_endShown && _endAlpha > 0)
            {
                var color = EndColor;
                color.A = (byte)_endAlpha;
                // The end text is centred as a single row, so with a screen height of 240 and a
                // line height of 16 it sits at y 112.
                yield return new CreditsLine(
                    _end,
                    (_screenHeight - _lineHeight) / 2,
                    color);
            }
        }
    }

    public void Skip()
    {
        // A roll created as an ending cannot be skipped.
        if (!Ending)
        {
            _state = State.Ended;
        }
    }

    public void Step()
    {
        switch (_state)
        {
            case State.Opening:
                if (--_timer <= 0)
                {
                    // With no fade cards, the roll goes straight to scrolling.
                    _state = _shown > 0 ? State.Cards : State.Scroll;
                }
                break;
            case State.Cards:
                StepCard();
                break;
            case State.Scroll:
                StepScroll();
                break;
            case State.End:
                StepEnd();
                break;
        }
    }

    /// <summary>
    /// Embedded newlines count as extra rows, so a line containing one newline is 32 tall when the
    /// line height is 16.
    /// </summary>
    private int Height(string line) =>
        _lineHeight * (1 + line.Count(c => c == '\n'));

    private void StepCard()
    {
        var card = _cards[_current];
        // On its first step a card is still at its start position. Moving it up by half of its
        // height plus the screen height centres it: a screen of 240 and a card height of 48 give Y
        // 96, so the card spans 96 to 144.
        if (card.Y >= _screenHeight)
        {
            card.Y -= (card.Height + _screenHeight) >> 1;
            card.Alpha = 0;
            _fadingIn = true;
            _hold = CardHold;
            return;
        }

        if (_fadingIn)
        {
            if (card.Alpha < 255 - CardFade)
            {
                card.Alpha += CardFade;
                return;
            }

            card.Alpha = 255;
            if (--_hold <= 0)
            {
                _fadingIn = false;
            }
            return;
        }

        // After the hold, the card fades out by the same amount; once it is transparent the next
        // card starts, and after the last fade card scrolling begins at index _shown.
        if (card.Alpha > CardFade)
        {
            card.Alpha -= CardFade;
            return;
        }

        card.Alpha = 0;
        if (++_current >= _shown)
        {
            _state = State.Scroll;
            _moved = true;
        }
    }

    private void StepScroll()
    {
        // The roll finishes once every card has left the top; if all cards were fade cards, this
        // happens on the first scroll step.
        if (_current >= _cards.Count)
        {
            _state = Ending ? State.End : State.Ended;
            return;
        }

        _moved = !_moved;
        if (!_moved)
        {
            return;
        }

        _cards[_current].Y--;
        // A following card moves only once the card above it has its bottom more than ScrollGap
        // above the screen bottom, so cards enter one after another roughly 32 pixels apart. The
        // first card held back stops the loop, which keeps every later card below the screen.
        for (var i = _current + 1; i < _cards.Count; i++)
        {
            var previous = _cards[i - 1];
            if (previous.Y + previous.Height + ScrollGap >= _screenHeight)
            {
                break;
            }

            _cards[i].Y--;
        }

        // Once the lead card is fully above the screen, the next card becomes the lead.
        if (_cards[_current].Y + _cards[_current].Height < 0)
        {
            _current++;
        }
    }

    private void StepEnd()
    {
        // The first End step only arms the fade; alpha then rises by EndFade per step, holds at
        // 255 for EndHold steps and falls back to 0 before the roll ends.
        if (!_endShown)
        {
            _endShown = true;
            _fadingIn = true;
            _hold = EndHold;
            return;
        }

        if (_fadingIn)
        {
            if (_endAlpha < 255 - EndFade)
            {
                _endAlpha += EndFade;
                return;
            }

            _endAlpha = 255;
            if (--_hold <= 0)
            {
                _fadingIn = false;
            }
            return;
        }

        if (_endAlpha > EndFade)
        {
            _endAlpha -= EndFade;
            return;
        }

        _endAlpha = 0;
        _state = State.Ended;
    }
}
