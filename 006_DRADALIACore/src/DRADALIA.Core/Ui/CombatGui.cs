using DRADALIA.Core.Combat;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// <summary>
/// The battle's 2D screen: the party's large gauges along the top left and the enemies' small
/// ones along the top right, each with its portrait sliding onto it; the log box; the radar.
/// </summary>
public sealed class CombatGui
{
    /// <summary>The gauge frames, 28x26 and 14x13.</summary>
    public static readonly RecordId LargeFrame = HudSprite.Id(28);
    public static readonly RecordId SmallFrame = HudSprite.Id(29);
    public static readonly Rgba FrameColor = new(255, 255, 255, 200);

    /// <summary>The lost part of a gauge, darkened from the top.</summary>
    public static readonly Rgba LostColor = new(0, 0, 0, 160);

    public const int Top = 8;
    public const int Left = 8;
    public const int Right = 312;
    public const int LargeGap = 30;
    public const int SmallGap = 16;

    /// <summary>Where a portrait starts its slide onto its gauge, and at what size.</summary>
    public const int EntryX = 144, EntryY = 88, EntrySize = 32;

    private readonly CombatBar?[] _bars;
    private readonly List<CombatPortrait> _portraits = [];
    private readonly FrameGate _frame = new(Cadence.TicksPerFrame);

    private CombatGui(int slots) => _bars = new CombatBar?[slots];

    public CombatRadar Radar { get; } = new();
    public IReadOnlyList<CombatPortrait> Portraits => _portraits;

    /// <summary>The gauges of <paramref name="battle"/>'s party and enemies on the field, each
    /// slot's portrait on its way onto its gauge, and the enemies still to come waiting.</summary>
    public static CombatGui For(Battle battle)
    {
        var gui = new CombatGui(battle.Slots.Count);
        for (int slot = 0; slot < battle.Slots.Count; slot++)
        {
            bool party = slot < battle.PartySize;
            if (!party && slot >= battle.PartySize + Battle.MaxEnemies) break;
            int index = party ? slot : slot - battle.PartySize;
            var bar = party
                ? new CombatBar(true, true, Left + (index * LargeGap), Top, false)
                : new CombatBar(false, false, Right - ((index + 1) * SmallGap), Top, battle.Slots[slot] is null);
            gui._bars[slot] = bar;
            if (battle.Slots[slot] is { } combatant) gui.Place(combatant.Entity, slot, !party);
        }
        for (int i = battle.NextReserve; i < battle.Enemies.Count; i++)
            gui._portraits.Add(new CombatPortrait(battle.Enemies[i], false, PortraitState.Waiting, EntryX, EntryY, EntrySize));
        return gui;
    }

    /// <summary>The combatant <paramref name="entity"/> takes <paramref name="slot"/>: a reserve's waiting
    /// portrait, or a fresh one, slides onto its gauge.</summary>
    public void Assign(RecordId entity, int slot, bool enemy)
    {
        var waiting = _portraits.FirstOrDefault(p => p.State == PortraitState.Waiting && p.Entity == entity);
        if (waiting is not null) _portraits.Remove(waiting);
        foreach (var old in _portraits.Where(p => p.Slot == slot)) old.Slot = null;
        Place(entity, slot, enemy);
    }

    private void Place(RecordId entity, int slot, bool enemy)
    {
        if (slot >= _bars.Length || _bars[slot] is not { } bar) return;
        bar.Free = false;
        bar.Blocked = bar.Hidden = false;
        var portrait = new CombatPortrait(entity, !enemy, enemy ? PortraitState.Enemy : PortraitState.Party,
            EntryX, EntryY, EntrySize) { Slot = slot };
        portrait.SlideTo(bar);
        _portraits.Add(portrait);
    }

    /// <summary>The slot's combatant left the field: fallen, with a skull over it, or fled.</summary>
    public void MarkGone(int slot, bool fled)
    {
        foreach (var portrait in _portraits.Where(p => p.Slot == slot))
        {
            if (fled) { portrait.Fled = true; portrait.State = PortraitState.Gone; }
            else { portrait.State = PortraitState.Fallen; portrait.AddSkull(); }
        }
        if (slot < _bars.Length && _bars[slot] is { } bar) bar.Free = true;
    }

    /// <summary>A reserve enemy that ran before it arrived.</summary>
    public void MarkReserveFled(RecordId entity)
    {
        if (_portraits.FirstOrDefault(p => p.State == PortraitState.Waiting && p.Entity == entity) is { } portrait)
        {
            portrait.Fled = true;
            portrait.State = PortraitState.Gone;
        }
    }

    /// <summary>One tick of the slides and the skulls; the radar throbs once a frame.</summary>
    public void Tick(Battle battle)
    {
        foreach (var portrait in _portraits) portrait.Tick();
        if (_frame.Tick()) Radar.StepFrame();
        for (int slot = 0; slot < _bars.Length; slot++)
            if (_bars[slot] is { } bar)
                bar.Tint = battle.Slots[slot] is { Freed: false } ? FrameColor : FrameColor with { A = (byte)(FrameColor.A / 2) };
    }

    /// <summary>The screen for a <paramref name="width"/> by <paramref name="height"/> view: the log box
    /// centred at the bottom, the radar beside it or in the corner, the gauges along the top.</summary>
    public CombatScreen Draw(Battle battle, Func<RecordId, RecordId?> portraitOf, RadarAnchor anchor, int width, int height)
    {
        int left = (width - 320) / 2, top = height - 240;
        var log = CombatLogBox.Layout(battle.Lines.Text,
            battle.Lines.LockedPortrait is { } speaker ? portraitOf(speaker) : null, width, height);

        (int rx, int ry) = anchor == RadarAnchor.Corner ? (width - 320, top) : (left, top);

        var frames = new List<HudSprite>();
        var fills = new List<HudFill>();
        for (int slot = 0; slot < _bars.Length; slot++)
        {
            if (_bars[slot] is not { Hidden: false } bar) continue;
            frames.Add(new HudSprite(bar.Frame, left + bar.FrameX, bar.FrameY, 1f, bar.Tint,
                (bar.FrameWidth, bar.FrameHeight)));
            if (battle.Slots[slot] is { Freed: false, Sheet: { } sheet } && sheet.MaxHp > 0)
            {
                int lost = bar.Height - (bar.Height * Math.Clamp(sheet.Hp, 0, sheet.MaxHp) / sheet.MaxHp);
                if (lost > 0) fills.Add(new HudFill(left + bar.X, bar.Y, bar.Width, lost, LostColor));
            }
        }

        var portraits = new List<HudSprite>();
        foreach (var portrait in _portraits)
        {
            if (portrait.State is PortraitState.Waiting or PortraitState.Gone || portrait.Entity is not { } entity
                || portraitOf(entity) is not { } image)
                continue;
            portraits.Add(new HudSprite(image, left + portrait.X, portrait.Y, 1f, new Rgba(255, 255, 255, 255),
                (portrait.Width, portrait.Height)));
        }

        return new CombatScreen(log, Radar.Ring(rx, ry), Radar.Draw(battle, rx, ry), frames, portraits, fills);
    }
}
