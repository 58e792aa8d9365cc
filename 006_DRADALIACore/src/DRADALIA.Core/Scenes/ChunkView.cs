using System.Numerics;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Scenes;

/// <summary>
/// Which chunks the camera wants, given where its cone can reach the land.
/// </summary>
public static class ChunkView
{
    /// <summary>How far the camera can see.</summary>
    public const float Reach = 200f;

    /// <summary>The field's full width, 85 degrees.</summary>
    public const float HalfAngle = 42.5f;

    /// <summary>Added round each square, so a mesh reaching over its edge is not clipped.</summary>
    public const float Margin = 20f;

    /// <param name="row">-1..1: a neighbour's offset from the square the camera is in.</param>
    /// <param name="forced">Neighbours drawn whatever the cone reaches.</param>
    public static bool Drawn(Vector2 camera, Vector2 look, int row, int column, Vector2 cellSize, Neighbours forced = 0)
    {
        if (row == 0 && column == 0 || (forced & Neighbour(row, column)) != 0)
        {
            return true;
        }

        var min = new Vector2(row * cellSize.X, column * cellSize.Y) - new Vector2(Margin);
        var max = new Vector2((row + 1) * cellSize.X, (column + 1) * cellSize.Y) + new Vector2(Margin);

        var forward = look * Reach;
        var left = camera + forward;
        var around = camera + Rotate(forward, -HalfAngle);
        var right = camera + Rotate(forward, HalfAngle);

        ReadOnlySpan<(Vector2 From, Vector2 To)> cone =
        [
            (camera, left), (camera, around), (left, around), (camera, right), (left, right),
        ];

        foreach (var (from, to) in cone)
        {
            if (Crosses(from, to, min.Y, min.X, max.X)
                || Crosses(from, to, max.Y, min.X, max.X)
                || Crosses(Swap(from), Swap(to), min.X, min.Y, max.Y)
                || Crosses(Swap(from), Swap(to), max.X, min.Y, max.Y))
            {
                return true;
            }
        }

        return false;
    }

    public static Neighbours Neighbour(int row, int column) => (row, column) switch
    {
        (-1, -1) => Neighbours.NorthWest, (-1, 0) => Neighbours.North, (-1, 1) => Neighbours.NorthEast,
        (1, -1) => Neighbours.SouthWest, (1, 0) => Neighbours.South, (1, 1) => Neighbours.SouthEast,
        (0, -1) => Neighbours.West, (0, 1) => Neighbours.East,
        _ => 0,
    };

    /// <summary>Whether a segment crosses a horizontal edge inside an interval.</summary>
    static bool Crosses(Vector2 from, Vector2 to, float edge, float low, float high)
    {
        var start = from.Y - edge;
        var end = to.Y - edge;
        if (start < 0 == end < 0)
        {
            return false;
        }

        var at = from.X - ((from.X - to.X) * (MathF.Abs(start) / (MathF.Abs(start) + MathF.Abs(end))));
        return low <= at && at <= high;
    }

    static Vector2 Swap(Vector2 v) => new(v.Y, v.X);

    static Vector2 Rotate(Vector2 v, float degrees)
    {
        var (sin, cos) = MathF.SinCos(Degrees.ToRadians(degrees));
        return new(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
    }
}
