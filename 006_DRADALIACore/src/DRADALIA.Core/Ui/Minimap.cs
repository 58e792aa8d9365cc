namespace DRADALIA.Core.Ui;

using System.Numerics;
using DRADALIA.Core.Flags;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Plugins.Saves;

/// <summary>
/// The minimap: the world map's pieces the party has seen, the one the
/// character is standing over brightening while the others settle, in a box
/// that moves between a small and a large size.
/// </summary>
public sealed class Minimap
{
    public const float Frames = 14f;

    /// <summary>The black margin around the map, on every side.</summary>
    public const int Border = 8;

    /// <summary>One map piece on screen, with its grey, its alpha and its place.</summary>
    private sealed class Piece(int section)
    {
        public int Section { get; } = section;
        public byte Grey { get; private set; } = 96;
        public byte Alpha { get; set; } = 0;
        public int X { get; set; } = -4096;
        public int Y { get; set; } = -4096;

        public void Recolour()
        {
            Grey = 155;
            Alpha = 0;
        }

        /// <summary>The piece being stood on fades in towards full alpha.</summary>
        public void Brighten()
        {
            Alpha = Alpha < 240 ? (byte)(Alpha + 10) : Alpha < 245 ? (byte)250 : (byte)255;
            Grey = Grey < 166 ? Alpha < 145 ? (byte)(Grey + 10) : (byte)155 : (byte)(Grey - 10);
        }

        /// <summary>A piece not stood on settles towards a dim grey, half see-through.</summary>
        public void Settle()
        {
            Grey = Toward(Grey, 96);
            Alpha = Toward(Alpha, 128);
        }

        private static byte Toward(byte value, int target) =>
            value < target - 10 ? (byte)(value + 10) : value <= target + 10 ? (byte)target : (byte)(value - 10);
    }

    private sealed class Animated
    {
        private float _target;
        private float _step;
        public float Now { get; private set; }

        public void Snap(float at)
        {
            float now = at;
            float target = at;
            Now = now;
            _target = target;
            _step = 0f;
        }

        public void To(float target)
        {
            float step = (target - Now) / Minimap.Frames;
            _target = target;
            _step = step;
        }

        /// <summary>
        /// One frame's step towards the target, landing on it once the rest
        /// of the way is no more than a step.
        /// </summary>
        public void Step()
        {
            if (_step == 0f) return;
            if (MathF.Abs(_target - Now) <= MathF.Abs(_step))
            {
                float now = _target;
                Now = now;
                _step = 0f;
            }
            else Now += _step;
        }
    }
    private readonly Animated _left = new(), _top = new(), _right = new(), _bottom = new(), _scale = new(), _offsetX = new(), _offsetY = new();
    private MinimapSeen _seen;
    private Func<RecordId, (int Width, int Height)> _size;
    private List<Piece> _pieces = [];
    private List<Piece> _fading = [];
    private Piece? _current;
    private int? _group;

    public Minimap(MinimapSeen seen, Func<RecordId, (int Width, int Height)> size)
    {
        _seen = seen;
        _size = size;
        _left = new();
        _top = new();
        _right = new();
        _bottom = new();
        _scale = new();
        _offsetX = new();
        _offsetY = new();
        Large = true;
    }

    /// <summary>Which map the world has, or none to draw.</summary>
    public MinimapRecord? Record { get; private set; }

    public bool Large { get; private set; }
    public bool Showing => Record is not null && _current is not null;

    /// <summary>The piece the character is standing over right now.</summary>
    public int? Section => _current?.Section;

    /// <summary>
    /// A new world's map: no pieces on screen yet, and the box placed at its
    /// current size at once.
    /// </summary>
    public void Load(MinimapRecord? record)
    {
        if (record == Record) return;
        Record = record;
        _pieces = [];
        _fading = [];
        _current = null;
        _group = null;

        // The box jumps straight to its current size, without moving there.
        (int x1, int y1, int size) box = Large ? LargeBox : SmallBox;
        (Animated animated, int at)[] corners =
        [
            (_left, box.x1), (_top, box.y1),
            (_right, box.x1 + box.size), (_bottom, box.y1 + box.size),
            (_offsetX, box.x1), (_offsetY, box.y1),
        ];
        foreach ((Animated animated, int at) in corners) animated.Snap(at);
        _scale.Snap(Large ? 2 : 1);
    }

    /// <summary>The minimap clicked, between its two sizes.</summary>
    public void Toggle(bool large)
    {
        if (large == Large) return;
        Large = large;
        (int x1, int y1, int size) box = large ? LargeBox : SmallBox;
        _left.To(box.x1);
        _top.To(box.y1);
        _right.To(box.x1 + box.size);
        _bottom.To(box.y1 + box.size);
        _scale.To(large ? 2 : 1);
        var (x, y) = Offset();
        _offsetX.To(x);
        _offsetY.To(y);
    }

    /// <summary>
    /// The map's corner: the box's own when large, else so the piece in use
    /// sits in the box's middle.
    /// </summary>
    private (float X, float Y) Offset()
    {
        (int x1, int y1, int size) box = Large ? LargeBox : SmallBox;
        if (Large || _current is null || Record is null)
            return (box.x1, box.y1);
        MinimapSection above = Record.Sections[_current.Section];
        var (width, height) = _size(above.Image);
        return (box.x1 + box.size / 2 - above.X - (width >> 1),
            box.y1 + box.size / 2 - above.Y - (height >> 1));
    }

    /// <summary>
    /// The piece the character's place moved into: the first of the world's
    /// rules covering its row and column that it is inside, else the plain
    /// section at that row and column.
    /// </summary>
    public void Choose(int row, int column, Vector3 at, FlagNetwork flags)
    {
        if (Record is not { } record) return;
        if (Select(record, row, column, at, flags) is not { } index)
        {
            _current = null;
            return;
        }
        if (_current?.Section == index) return;

        MinimapSection section = record.Sections[index];
        if (_group == section.Group)
        {
            // Walked within the same map: only this one brightens, and every
            // other piece settles where it is.
            Piece? piece = _pieces.Find(p => p.Section == index);
            if (piece is not null)
            {
                _current = piece;
            }
            else
            {
                _current = new Piece(index);
                _pieces.Insert(0, _current);
            }
            _seen.See(record, index);
            _current.Recolour();
            var (x, y) = Offset();
            _offsetX.To(x);
            _offsetY.To(y);
            return;
        }

        // A different map: the old pieces fade out while the seen pieces of
        // the new one appear, from the last section to the first.
        _group = section.Group;
        _fading = _pieces;
        _seen.See(record, index);
        _pieces = [.. Enumerable.Range(0, record.Sections.Count).Reverse()
            .Where(i => record.Sections[i].Group == section.Group && _seen.IsSeen(record, i))
            .Select(i => new Piece(i))];
        _current = _pieces.Find(p => p.Section == index)!;
        _current.Recolour();
        var (x1, y1) = Offset();
        _offsetX.Snap(x1);
        _offsetY.Snap(y1);
    }

    /// <summary>The piece an object's place falls into, by its rules then its position.</summary>
    public static int? Select(MinimapRecord record, int row, int column, Vector3 at, FlagNetwork flags)
    {
        foreach (MinimapRule rule in record.Rules)
        {
            if (rule.Row != row || rule.Column != column) continue;
            if (rule.Flag is { } flag && !flags.IsSet(flag)) continue;
            if (rule.Bounds is { } bounds && !bounds.All(b => Within(b, at))) continue;
            return rule.Section;
        }
        for (int i = 0; i < record.Sections.Count; i++)
            if (record.Sections[i].Row == row && record.Sections[i].Column == column) return i;
        return null;
    }

    private static bool Within(MinimapBound bound, Vector3 at)
    {
        float v = bound.Axis switch
        {
            MinimapAxis.X => at.X,
            MinimapAxis.Y => at.Y,
            _ => at.Z,
        };
        return (bound.Below is not float below || v < below)
            && (bound.Above is not float above || v > above);
    }

    /// <summary>One frame: pieces fading, brightening or settling, the box moving, and each piece placed.</summary>
    public void StepFrame()
    {
        if (Record is null) return;

        // The pieces of the map being left fade off...
        foreach (Piece fading in _fading)
            fading.Alpha = fading.Alpha <= 10 ? (byte)0 : (byte)(fading.Alpha - 10);
        // ...the one being stood on brightens, the rest settle down.
        foreach (Piece piece in _pieces)
            if (piece == _current) piece.Brighten(); else piece.Settle();

        foreach (Animated corner in new[] { _left, _top, _right, _bottom, _scale, _offsetX, _offsetY })
            corner.Step();

        // Each piece draws at its place on the map, offset by the map's corner.
        foreach (Piece piece in _pieces)
        {
            MinimapSection section = Record.Sections[piece.Section];
            piece.X = (int)(_offsetX.Now + section.X);
            piece.Y = (int)(_offsetY.Now + section.Y);
        }
    }

    /// <summary>The black behind the minimap, the pieces in it, and the vignette over it.</summary>
    public IEnumerable<HudSprite> Draw(float brightness)
    {
        if (!Showing) yield break;
        int left = (int)_left.Now, top = (int)_top.Now, right = (int)_right.Now, bottom = (int)_bottom.Now;
        int border = (int)(_scale.Now * Border);

        // The black behind the map, then its pieces clipped to its edges, then
        // the vignette over them.
        var black = HudSprite.Times(new Rgba(0, 0, 0, 255), brightness);
        yield return new HudSprite(Box, left - border, top - border, 1f,
            black, (right - left + 2 * border, bottom - top + 2 * border));
        var clip = new ScreenRect(left, top, right, bottom);
        foreach (Piece piece in _fading.Concat(_pieces))
        {
            if (piece.Alpha == 0) continue;
            var color = HudSprite.Times(new Rgba(piece.Grey, piece.Grey, piece.Grey, piece.Alpha), brightness);
            yield return new HudSprite(Record!.Sections[piece.Section].Image,
                piece.X, piece.Y, 1f, color, Clip: clip);
        }
        yield return new HudSprite(Vignette, left, top, 1f, black,
            (right - left + 1, bottom - top + 1));
    }

    public static readonly RecordId Box = HudSprite.Id(245);
    public static readonly RecordId Vignette = HudSprite.Id(243);
    public static readonly (int x1, int y1, int size) SmallBox = (237, 163, 60);
    public static readonly (int x1, int y1, int size) LargeBox = (177, 52, 120);
}
