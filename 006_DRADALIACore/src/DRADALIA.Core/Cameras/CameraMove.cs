using System;
using System.Numerics;
using DRADALIA.Core.Physics;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Cameras;

public sealed class CameraMove
{
    private const CameraFlags Moves = CameraFlags.Cut | CameraFlags.Pan | CameraFlags.Sine
        | CameraFlags.EaseIn | CameraFlags.EaseOut;

    private const float TrackRate = 24f; //the scale distance-to-speed divides
    private const float TrackMost = 0.25f; //the most the aim moves in one step
    private Vector3 _from, _to;
    private float _progress;
    private long _due;

    /// <summary>What the move changes, <paramref name="point"/> where it names one, and <paramref name="values"/> its x = pitch, y = distance and z = duration.</summary>
    public CameraMove(CameraFlags flags, Vector3? point, Vector3 values)
    {
        Flags = flags;
        Point = point;
        Values = values;
        _due = long.MinValue;
    }

    public CameraFlags Flags { get; }
    public Vector3? Point { get; }
    public Vector3 Values { get; }

    public float Duration => Values.Z;

    /// <summary>Whether the move drives the camera's aim or its position.</summary>
    public bool Moving => (Flags & (CameraFlags.Aim | CameraFlags.Position)) != 0;

    /// <summary>One play tick of the move: <paramref name="focus"/> is the unit's aim point, <paramref name="focusRadius"/> its bounds radius, <paramref name="tick"/> the session tick, and <paramref name="conversation"/> whether a conversation is framed.</summary>
    public void Step(FollowCamera camera, Vector3 focus, float focusRadius, long tick, bool conversation = false)
    {
        Vector3 above = focus + new Vector3(0, camera.Height, 0);

        if (Moving && (Flags & Moves) != 0)
        {
            camera.Hold();

            if (_due < tick) //a move not stepped on the previous tick starts over
                Start(camera, focus, focusRadius, conversation, above);

            if (Has(CameraFlags.Pan) && _progress > 0)
            {
                _progress--;
                Put(camera, Taken(camera) + _from);
            }
            if (Has(CameraFlags.Sine) && _progress < MathF.PI)
            {
                //eased at both ends: (1 - cos) / 2 over half a circle
                _progress = MathF.Min(_progress + (MathF.PI / Duration), MathF.PI);
                Put(camera, _from + ((_to - _from) * ((1 - MathF.Cos(_progress)) / 2)));
            }
            if (Has(CameraFlags.EaseIn) && _progress < MathF.PI / 2)
            {
                //eased in: 1 - cos over a quarter circle
                _progress = MathF.Min(_progress + (MathF.PI / 2 / Duration), MathF.PI / 2);
                Put(camera, _from + ((_to - _from) * (1 - MathF.Cos(_progress))));
            }
            if (Has(CameraFlags.EaseOut))
            {
                //eased out: sin over a quarter circle
                if (_progress < MathF.PI / 2)
                {
                    _progress = MathF.Min(_progress + (MathF.PI / 2 / Duration), MathF.PI / 2);
                    Put(camera, _from + ((_to - _from) * MathF.Sin(_progress)));
                }
            }
        }

        if (Has(CameraFlags.Track))
        {
            camera.AimGoal = above; //the spring carries the aim to it, faster the further it is, never past the pace cap
            FollowCamera.Approach(ref camera.Aim, above, TrackRate, TrackMost);
        }
        if (Has(CameraFlags.Distance)) camera.HoldDistance(Values.Y);
        if (Has(CameraFlags.Pitch))
        {
            camera.Pitch = Values.X;
            camera.Anchor(focus);
        }
        if (Moving) camera.Orient();

        _due = tick + 1;
    }

    private void Start(FollowCamera camera, Vector3 focus, float focusRadius, bool conversation, Vector3 above)
    {
        _from = Taken(camera);
        _to = Point ?? focus with
        {
            Y = (focus.Y - focusRadius) + (conversation ? 0.5f : camera.Height),
        };
        _progress = 0;

        if (Has(CameraFlags.Cut))
        {
            if (Has(CameraFlags.Track)) camera.AimAt(above);
            _from = _to;
            Put(camera, _to);
            camera.Cut();
        }
        if (Has(CameraFlags.Pan)) //a fixed step per tick, counted down over the duration
        {
            _from = (_to - _from) / Duration;
            _progress = Duration;
        }
    }

    private bool Has(CameraFlags flag) => (Flags & flag) != 0;

    /// <summary>What the move starts from: the camera's position under a move of the whole camera, else its aim point.</summary>
    private Vector3 Taken(FollowCamera camera) => Has(CameraFlags.Position) ? camera.Position : camera.Aim;

    private void Put(FollowCamera camera, Vector3 to)
    {
        if (Has(CameraFlags.Aim)) camera.Aim = to;
        if (Has(CameraFlags.Position)) camera.Position = to;
    }
}
