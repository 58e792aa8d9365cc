using System;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// <summary>The combat display's HP gauges: a frame (28x26 when large, 14x13 when small) with the bar
/// inside it.</summary>
public sealed class CombatBar
{
    internal CombatBar(bool party, bool large, int frameX, int frameY, bool spare)
    {
        Party = party; Large = large; FrameX = frameX; FrameY = frameY; Blocked = Hidden = spare;
    }

    public bool Party { get; }
    public bool Large { get; }
    public int FrameX { get; }
    public int FrameY { get; }
    public RecordId Frame => Large ? CombatGui.LargeFrame : CombatGui.SmallFrame;
    public int FrameWidth => Large ? 28 : 14;
    public int FrameHeight => Large ? 26 : 13;
    public int X => FrameX + (Large ? (Party ? 4 : 2) : 1);
    public int Y => FrameY + (Large ? 2 : 1);
    public int Width => Large ? 23 : 11;
    public int Height => Large ? 23 : 10;
    public bool Free { get; internal set; } = true;

    public bool Blocked { get; internal set; }
    public Rgba Tint { get; internal set; } = CombatGui.FrameColor;
    public bool Hidden { get; internal set; }
}

/// <summary>A character or enemy on the combat screen. Sliding it to a bar moves and shrinks it onto
/// that bar over 60 ticks; on death a skull fades in over it.</summary>
public sealed class CombatPortrait
{
    private (int X, int Y, int Width, int Height, int Frame)? _from;  // where the slide started, and how far it's got
    private int? _skull;                                            // ticks since the skull was added

    internal CombatPortrait(RecordId? entity, bool party, PortraitState state, int x, int y, int size)
    {
        Entity = entity; Party = party; State = state;
        Width = Height = size; (X, Y) = (x, y);
    }

    public RecordId? Entity { get; internal set; }
    public bool Party { get; }
    public int? Slot { get; internal set; }
    public PortraitState State { get; internal set; }
    public CombatBar? Bar { get; internal set; }
    public bool Fled { get; internal set; }                          // has run
    public int X { get; private set; }
    public int Y { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public bool Skull { get; private set; }

    /// <summary>The skull's opacity: 0 without one, fading in to 255 over 60 ticks.</summary>
    public byte SkullAlpha => _skull is null ? (byte)0 : (byte)MenuTween.Value(0, 255, _skull.Value / 60f);

    /// <summary>Starts sliding onto <paramref name="bar"/> from where it stands now.</summary>
    internal void SlideTo(CombatBar bar)
    {
        Bar = bar;
        _from = (X, Y, Width, Height, 0);
    }

    internal void AddSkull() { Skull = true; _skull = 0; }

    /// <summary>One tick: advances the skull's fade and the slide onto the bar; nothing once it's
    /// come to rest.</summary>
    internal void Tick()
    {
        if (_skull is { } ticks && ticks < 60) _skull = ticks + 1;
        if (_from is not { } from || Bar is not { } bar) return;
        int done = Math.Min(from.Frame + 1, 60);
        X = MenuTween.Value(from.X, bar.X, done / 60f);
        Y = MenuTween.Value(from.Y, bar.Y, MenuTween.EaseOut(done, 60));
        Width = MenuTween.Value(from.Width, bar.Width, MenuTween.Ease(done, 60));
        Height = MenuTween.Value(from.Height, bar.Height, MenuTween.Ease(done, 60));
        _from = done < 60 ? @from with { Frame = done } : null;
    }
}
