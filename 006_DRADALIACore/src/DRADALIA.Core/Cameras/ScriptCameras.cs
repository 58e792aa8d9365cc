using System;
using System.Numerics;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Cameras;

/// <summary>
/// ScriptCameras — scripted camera moves in a table of eight slots, each holding a running move
/// and its remaining ticks. Step advances every live move once and frees a slot when its ticks
/// run out. Busy stays true while the previous step ran a move or one was started since.
/// </summary>
public sealed class ScriptCameras
{
    /// <summary>The most moves that may run at once.</summary>
    public const int Most = 7;

    /// <summary>Moves with any of these flags count twice toward Busy.</summary>
    private const CameraFlags Moves = CameraFlags.Cut | CameraFlags.Pan | CameraFlags.Sine
        | CameraFlags.EaseIn | CameraFlags.EaseOut;

    /// <summary>
    /// There are Most + 1 = 8 slots, but Start refuses at Most, so at least one slot is always
    /// empty.
    /// </summary>
    private readonly Running?[] _slots = new Running[Most + 1];
    /// <summary>
    /// A stack of slot indices. Entries from _count up are free; Start pops at _count and Free
    /// pushes back at _count - 1.
    /// </summary>
    private readonly int[] _free = [0, 1, 2, 3, 4, 5, 6, 7];
    private int _count;
    private int _weight;
    private int _lastWeight;

    /// <summary>Current moves, 0-7.</summary>
    public int Count => _count;

    /// <summary>True while the previous step ran a move or one was started since.</summary>
    public bool Busy => _lastWeight != 0;

    public ScriptCameras()
    {
    }

    /// <summary>Starts a move for the given ticks. Returns false when Most moves are already
    /// running.</summary>
    public bool Start(CameraFlags flags, Vector3? point, Vector3 focus, int ticks)
    {
        if (_count == Most) return false;
        int slot = _free[_count++];
        _slots[slot] = new Running(new(flags, point, new(0, 0, ticks)), focus, ticks);
        // Raising _lastWeight as well makes Busy true at once, before the next Step has run.
        _weight++;
        _lastWeight++;
        return true;
    }

    /// <summary>Steps every running move and frees the slots whose ticks have run out.</summary>
    public void Step(FollowCamera camera, long tick)
    {
        // Busy reports the weight the step before this one gathered.
        _lastWeight = _weight;
        _weight = 0;
        for (int i = 0; i < _slots.Length; i++)
        {
            Running? slot = _slots[i];
            if (slot is null) continue;
            _weight += ((int)slot.Move.Flags & (int)Moves) != 0 ? 2 : 1;
            slot.Move.Step(camera, slot.Focus, 0.5f, tick, true);
            // A move started with 0 ticks still runs once. One started with 3 runs three steps.
            if (--slot.Ticks < 1) Free(i);
        }
    }

    /// <summary>Stops all scripted camera moves.</summary>
    public void Clear()
    {
        for (int i = 0; i < _slots.Length; i++)
            if (_slots[i] is not null) Free(i);
        // Zeroing both makes Busy false straight away, not only after another step.
        _weight = _lastWeight = 0;
    }

    private void Free(int slot)
    {
        _slots[slot] = null;
        _free[--_count] = slot;
    }

    private sealed class Running(CameraMove move, Vector3 focus, int ticks)
    {
        public CameraMove Move { get; } = move;
        public Vector3 Focus { get; } = focus;
        public int Ticks { get; set; } = ticks;
    }
}
