using System;
using System.Collections.Generic;
using System.Numerics;
using DRADALIA.Core;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.Physics;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Combat;

// The arena floor: a Side-by-Side byte grid whose cell is the floor height. 128 marks a cell
// taken by a body, and a cell with no floor under it is also 128.
public sealed class ArenaGrid
{
    public const int Side = 100;

    /// <summary>
    /// Height lives in the low seven bits. Occupy and Vacate touch only this bit, so the height
    /// survives.
    /// </summary>
    public const byte Taken = 0x80;

    public int Width { get; private set; }
    public int Depth { get; private set; }

    // Cells the floor spans, and half its width and depth.
    public int Area => Width * Depth;
    public (int x, int z) Half => (Width / 2, Depth / 2);

    // The floor's diagonal in cells, the most steps FindPath takes.
    public int Diagonal => (byte)(int)MathF.Sqrt(Width * Width + Depth * Depth);
    /// <summary>
    /// Cells are stored x-major, so cell (x, z) sits at x × Side + z. For Diagonal, a 10 by 8 floor
    /// gives √164 ≈ 12.8, so 12 steps.
    /// </summary>
    private readonly byte[] _cells = new byte[Side * Side];

    // The floor as Fill read it, copied back by Refill.
    private readonly byte[] _filled = new byte[Side * Side];

    public byte this[int x, int z] => _cells[x * Side + z];

    public bool Inside(int x, int z) => x >= 0 && z >= 0 && x < Width && z < Depth;

    public void Init(MapRecord map)
    {
        Array.Clear(_cells);

        if (map.Grid is not { } grid)
        {
            Width = Depth = 0;
            return;
        }

        // Floor size in cells rounds half away from zero: cell size 2.5 over 5 columns gives 12.5,
        // so 13.
        Width = (byte)(int)MathF.Round(grid.CellSize.X * grid.Columns, MidpointRounding.AwayFromZero);
        Depth = (byte)(int)MathF.Round(grid.CellSize.Y * grid.Rows, MidpointRounding.AwayFromZero);
    }

    // Reads the floor: each cell is twice the height of the ground below its centre above origin, found by
    // sweeping a sphere down from a hundred units above to a hundred below, or Taken where nothing lies there.
    public void Fill(CollisionWorld world, Vector3 origin, ChunkKey? part)
    {
        for (int z = 0; z < Depth; z++)
        for (int x = 0; x < Width; x++)
        {
            Vector3 cell = origin + new Vector3(x + 0.5f, 0, z + 0.5f);
            // Twice the height, truncated, so a contact 3.25 above origin stores 6. A height of 64
            // or more, or one half a unit or more below origin, sets the Taken bit and the cell
            // reads as taken.
            _cells[x * Side + z] = SpherePhysics.Sweep(world, new Vector3(cell.X, origin.Y + 100f, cell.Z), new Vector3(cell.X, origin.Y - 100f, cell.Z), 0.5f, false, out Vector3 contact, out _, part)
                ? (byte)(int)(2 * (contact.Y - origin.Y))
                : Taken;
        }

        // The floor's own reading, which the body queue in FindPath writes over a copy of rather than over this.
        System.Array.Copy(_cells, _filled, _cells.Length);
    }

    internal void Set(int x, int z, byte value) => _cells[x * Side + z] = value;

    // Marks a body's footprint taken; a footprint reaching outside the floor is left alone.
    public void Occupy(int x, int z, int footprint)
    {
        // Only footprints wholly inside the floor change. One reaching outside leaves every cell
        // as it was.
        if (!Inside(x, z) || !Inside(x + footprint - 1, z + footprint - 1))
        {
            return;
        }

        for (int i = x; i < x + footprint; i++)
        for (int j = z; j < z + footprint; j++)
        {
            _cells[i * Side + j] |= Taken;
        }
    }

    // Clears a body's footprint, under the same rule.
    public void Vacate(int x, int z, int footprint)
    {
        if (!Inside(x, z) || !Inside(x + footprint - 1, z + footprint - 1))
        {
            return;
        }

        for (int i = x; i < x + footprint; i++)
        for (int j = z; j < z + footprint; j++)
        {
            _cells[i * Side + j] &= unchecked((byte)~Taken);
        }
    }

    // True when a body's footprint reaches past its grid, the body standing off the map's edge.
    // False when every one of its cells lies inside, even a cell that is taken.
    public bool IsOutside(int x, int z, int footprint = 1)
    {
        // Coordinates wrap to a signed byte first, so 200 becomes −56 and counts as outside.
        for (var j = (sbyte)z; j < (sbyte)z + footprint; j++)
        for (var i = (sbyte)x; i < (sbyte)x + footprint; i++)
        {
            if (i < 0 || j < 0 || i >= Width || j >= Depth)
            {
                return true;
            }
        }

        return false;
    }

    // True when any of a body's footprint cells inside the floor is taken.
    public bool IsOccupied(int x, int z, int footprint = 1)
    {
        for (var j = (byte)z; j < (byte)z + footprint; j++)
        for (var i = (byte)x; i < (byte)x + footprint; i++)
        {
            // Cells off the floor are skipped, so a footprint partly outside is occupied only if
            // one of its inside cells is taken.
            if (!IsOutside(i, j) && (_cells[i * Side + j] & Taken) != 0)
            {
                return true;
            }
        }

        return false;
    }

    // The height of the second cell less the first's, as a signed byte; 127 when either lies outside the floor.
    public int HeightDifference(int x0, int z0, int x1, int z1)
    {
        // Taken is masked off both heights. 127 fails both IsStep and IsGentle, so a cell off the
        // floor is never walkable. Heights 6 then 9 give 3, which is neither a step nor gentle,
        // while any drop counts as a step.
        return IsOutside(x0, z0) || IsOutside(x1, z1)
            ? 127
            : (sbyte)((_cells[(byte)x1 * Side + (byte)z1] & ~Taken) - (_cells[(byte)x0 * Side + (byte)z0] & ~Taken));
    }

    // True when the second cell rises less than two units above the first.
    public bool IsStep(int x0, int z0, int x1, int z1) => HeightDifference(x0, z0, x1, z1) < 2;

    // True when the cells on the straight line between two cells, both ends left out, stay on the floor, hold
    // no other body the target can be stepped to from, and climb nothing steeper than the target itself needs.
    public bool WalkClear(int x0, int z0, int x1, int z1, int ownFootprint = 0)
    {
        var own = (x: (byte)x0, z: (byte)z0);
        x0 = (byte)x0;
        z0 = (byte)z0;
        x1 = (byte)x1;
        z1 = (byte)z1;
        int dx = (sbyte)(x0 - x1);
        int dz = (sbyte)(z0 - z1);
        if (dx == 0 && dz == 0)
        {
            return true;
        }

        // The walk steps one cell at a time along the axis with the greater span and interpolates the other.
        bool along_x = Math.Abs(dz) < Math.Abs(dx);
        var (lo, across, hi, run, rise) = along_x
            ? (x0, z0, x1, dx, dz)
            : (z0, x0, z1, dz, dx);

        // dx and dz run from the end back to the start, so dir points from the start toward the
        // end. Both ends are skipped, so neighbouring cells pass at once.
        var dir = run < 0 ? 1 : -1;
        int i = (sbyte)(lo + dir);
        if (!(dir > 0 ? i < hi : i > hi))
        {
            return true;
        }

        var slope = rise / (float)run;
        int prevX = x0;
        int prevZ = z0;
        while (true)
        {
            // The other coordinate is truncated. From (0, 0) to (4, 2) the walk visits x = 1, 2, 3
            // at z = 0, 1, 1.
            var interpolated = slope * i + (across - slope * lo);
            if (interpolated >= int.MaxValue)
            {
                interpolated -= int.MaxValue;
            }

            var other = (int)interpolated;
            var ix = along_x ? i : other;
            var iz = along_x ? other : i;
            if (IsOutside(ix, iz))
            {
                return false;
            }

            ix &= 255;
            iz &= 255;
            // Cells under the walker's own footprint at the start don't block it.
            bool inOwn = ix - own.x >= 0 && ix - own.x < ownFootprint && iz - own.z >= 0 && iz - own.z < ownFootprint;
            if (!inOwn && IsOccupied(ix, iz) && IsStep(ix, iz, x1, z1))
            {
                return false;
            }

            if (!IsStep(prevX, prevZ, ix, iz) && IsStep(prevX, prevZ, x1, z1))
            {
                return false;
            }

            prevX = ix;
            prevZ = iz;
            i = (sbyte)(i + dir);
            if (!(dir > 0 ? i < hi : i > hi))
            {
                return true;
            }
        }
    }

    // True when every cell of a body's footprint is walkable and empty.
    public bool IsFree(int x, int z, int footprint) => !IsOutside(x, z, footprint) && !IsOccupied(x, z, footprint);

    // True when the second cell rises less than three units above the first.
    public bool IsGentle(int x0, int z0, int x1, int z1) => HeightDifference(x0, z0, x1, z1) < 3;

    // Straight-line distance between two cells, rounded down.
    public static int Distance(int x0, int z0, int x1, int z1) => (ushort)(uint)MathF.Sqrt(DistanceSquared(x0, z0, x1, z1));

    // Squared distance between two cells, their coordinates wrapped to a byte.
    private static short DistanceSquared(int x0, int z0, int x1, int z1)
    {
        // (0, 0) to (3, 4) gives 25, so Distance is 5.
        var dx = (short)((x0 & 255) - (x1 & 255));
        var dz = (short)((z0 & 255) - (z1 & 255));
        return (short)(dx * dx + dz * dz);
    }

    // The index in Steps of the step from one cell toward another, coordinates wrapped to a byte.
    public static int DirectionTo(int x, int z, int tx, int tz)
    {
        x &= 255;
        z &= 255;
        tx &= 255;
        tz &= 255;
        // Equal cells give 0. Toward higher x at the same z gives 2, the step (1, 0).
        if (x < tx)
        {
            return tz > z ? 3 : tz == z ? 2 : 1;
        }

        if (tx < x)
        {
            return tz > z ? 5 : tz == z ? 6 : 7;
        }

        return tz > z ? 4 : 0;
    }

    // Restores the floor Fill read and marks every body's footprint taken.
    public void Refill(IEnumerable<(int x, int z, int footprint)> bodies)
    {
        // Anything written into the cells since Fill is lost. Every body must be listed again, or
        // its footprint reads as free.
        System.Array.Copy(_filled, _cells, _cells.Length);
        foreach ((var x, var z, var footprint) in bodies)
        {
            Occupy(x, z, footprint);
        }
    }

    // The eight steps from a cell to its neighbours, clockwise from the one toward lower z.
    public static readonly (int Dx, int Dz)[] Steps =
        { (0, -1), (1, -1), (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1) };

    // True when a cell has been stepped through while building a path.
    private readonly bool[] _marks = new bool[Side * Side];
    private bool Marked(int x, int z) => _marks[(sbyte)x * Side + (sbyte)z];

    // Walks greedily from the start toward the goal, each step to the free, unvisited and gentle neighbour
    // nearest the goal, and writes the cells walked to path. Returns the number of steps, or Diagonal when
    // no way was found.
    public int FindPath(int sx, int sz, int gx, int gz, int footprint, (int x, int z)[] path, IEnumerable<(int x, int z, int footprint)> bodies)
    {
        var maxSteps = Diagonal;
        // Only the Width by Depth corner is cleared, one row of Side at a time.
        for (int x = 0; x < Width; x++)
        {
            Array.Clear(_marks, x * Side, Depth);
        }

        // Start and goal footprints are freed so the walker can leave and enter them. Refill puts
        // every listed body back afterwards.
        Vacate(sx, sz, footprint);
        Vacate(gx, gz, footprint);

        int cx = (sbyte)sx;
        int cz = (sbyte)sz;
        int tx = gx & 255;
        int tz = gz & 255;
        int length = 0;
        while ((cx & 255) != tx || (cz & 255) != tz)
        {
            // path must hold at least Diagonal entries, since a cell is only written while length
            // is below that.
            if (length >= maxSteps)
            {
                break;
            }

            var best = -1;
            int bestDistance = int.MaxValue;
            for (var i = 0; i < Steps.Length; i++)
            {
                int neighbourX = (sbyte)(cx + Steps[i].Dx);
                int neighbourZ = (sbyte)(cz + Steps[i].Dz);
                if (!IsFree(neighbourX, neighbourZ, footprint) || Marked(neighbourX, neighbourZ))
                {
                    continue;
                }

                if (!IsGentle(cx, cz, neighbourX, neighbourZ))
                {
                    continue;
                }

                var d = (ushort)DistanceSquared(neighbourX, neighbourZ, tx, tz);
                // The comparison is strict, so on a tie the neighbour earlier in Steps wins.
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = i;
                }
            }

            if (best < 0)
            {
                // Stuck at the start: length becomes Diagonal, which ends the loop as a failure.
                if (length == 0)
                {
                    length = maxSteps;
                    continue;
                }

                // Back up one cell. The dead end stays marked, so it is not tried again.
                length--;
                cx = length > 0 ? (sbyte)path[length - 1].x : (sbyte)sx;
                cz = length > 0 ? (sbyte)path[length - 1].z : (sbyte)sz;
                continue;
            }

            cx = (sbyte)(cx + Steps[best].Dx);
            cz = (sbyte)(cz + Steps[best].Dz);
            path[length++] = (cx & 255, cz & 255);
            _marks[(sbyte)cx * Side + (sbyte)cz] = true;
        }

        Refill(bodies);
        // Failures, and an empty path when the start is already the goal, are returned as they
        // are.
        if (length != maxSteps && length != 0)
        {
            length = StraightenPath(sx, sz, length, path);
        }

        return length;
    }

    // Trims the path, then drops the inner cells of each straight run, keeping the cell where the run ends.
    private static int StraightenPath(int sx, int sz, int length, (int x, int z)[] path)
    {
        int cx = sx & 255;
        int cz = sz & 255;
        var head = 0;
        // Trimming comes first, so runs are measured on the trimmed path.
        length = TrimPath(sx, sz, length, path);
        if (length <= 1)
        {
            return length;
        }

        do
        {
            var (tx, tz) = path[head];
            int direction = DirectionTo(cx, cz, tx, tz);
            int end = head;
            // A run continues while each next cell lies in the same direction. From (0, 0), the
            // path (1, 0), (2, 0), (3, 0) collapses to (3, 0).
            while (end < length - 1 && direction == DirectionTo(tx, tz, path[end + 1].x, path[end + 1].z))
            {
                end = (short)(end + 1);
                direction = DirectionTo(tx, tz, path[end].x, path[end].z);
                (tx, tz) = path[end];
            }

            length += head - end; // the run is replaced by its last step
            for (var i = head; i < length; i++)
            {
                path[i] = path[end + (i - head)];
            }

            head++;
            (cx, cz) = path[head - 1];
        } while (head < length - 1);

        return length;
    }

    // Cuts out detours: where a later cell of the path neighbours the cell a step starts from, the steps
    // in between are dropped.
    private static int TrimPath(int sx, int sz, int length, (int x, int z)[] path)
    {
        var visited = 0;
        int cx = (sbyte)sx;
        int cz = (sbyte)sz;
        if (length - 1 <= 0)
        {
            return length;
        }

        int keep;
        do
        {
            var repeated = false;
            keep = length - 1;
            for (var i = 0; i < Steps.Length && !repeated; i++)
            {
                var npx = (sbyte)(cx + Steps[i].Dx);
                var npz = (sbyte)(cz + Steps[i].Dz);
                // Only cells after path[visited] are searched, latest first. From (0, 0), the path
                // (1, 0), (2, 0), (2, 1), (1, 1), (1, 2) becomes (1, 1), (1, 2), since (1, 1)
                // neighbours the start.
                for (int earlier = keep; earlier > visited; earlier--)
                {
                    if ((sbyte)path[earlier].x != npx || (sbyte)path[earlier].z != npz)
                    {
                        continue;
                    }

                    var gap = earlier - visited;
                    length -= gap;
                    for (var k = visited; k < length; k++)
                    {
                        path[k] = path[k + gap];
                    }

                    repeated = true;
                    keep = length - 1;
                    break;
                }
            }

            cx = (sbyte)path[visited].x;
            cz = (sbyte)path[visited].z;
            visited++;
        } while (visited < keep);

        return length;
    }

    /// <summary>
    /// The result wraps to a signed byte, like the coordinates elsewhere here.
    /// </summary>
    public static int CellOf(float coordinate) => (sbyte)Rounding.HalfAwayToByte(coordinate);
}
