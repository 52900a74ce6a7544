using System;
using System.Collections.Generic;
using System.Threading;

namespace Hafvisir.Nav;

/// Why Find gave no route.
internal enum RouteFailure
{
    /// A route was found.
    None,
    NoWaterNearStart,
    NoWaterNearGoal,
    /// No water joins the two, whatever the hull.
    NotConnected,
    /// Water joins them, but obstacles or narrows leave no room for this hull.
    Blocked,
    Cancelled,
}

/// <summary>
/// A* over the grid for a course that keeps a hull's clearance from land and learned obstacles,
/// straightened into a few long runs. One search at a time: the buffers are shared.
/// </summary>
internal sealed class PathFinder
{
    /// A ship moored in water too tight for its hull noses out to open water this far away.
    private const float ShipReach = 64f;
    /// From land the course starts at the nearest water within a short walk or swim.
    private const float ShoreReach = 96f;
    /// A click on the shore, or a berth tucked into a harbour, still gets the water in front of
    /// it. All three stay far below the width of any real island, so a spot inland fails.
    private const float GoalReach = 96f;
    /// Cost added at the hull's own clearance, tapering to none at the preferred clearance: the
    /// course takes a detour of up to four times a stretch's length to keep off the shore. Less
    /// lets straightened runs cut well inside the preferred clearance round a headland.
    private const float TightCost = 4f;
    /// A slight pull toward the goal breaks ties between equal courses over open water, where
    /// plain A* would open a wide band of cells.
    private const float Greed = 1.001f;
    /// Pops between looks at the cancel token.
    private const int CheckEvery = 8192;

    private const byte Unseen = 0x40;
    private const byte Closed = 0x80;
    private static readonly int[] StepX = { 1, -1, 0, 0, 1, 1, -1, -1 };
    private static readonly int[] StepZ = { 0, 0, 1, -1, 1, -1, 1, -1 };

    private readonly NavGrid _grid;
    /// Which body of water each cell belongs to when only land divides the sea; 0 on land.
    private readonly int[] _water;
    private readonly float[] _cost;
    /// The step into each cell (0-7), with Closed set once it is expanded.
    private readonly byte[] _from;
    private int[] _heapCell = new int[1 << 16];
    private float[] _heapKey = new float[1 << 16];
    private int _heapCount;

    /// The grid must be finished; land does not change afterwards, so the bodies of water are
    /// labelled once here.
    public PathFinder(NavGrid grid)
    {
        _grid = grid;
        var n = grid.Size * grid.Size;
        _water = new int[n];
        _cost = new float[n];
        _from = new byte[n];

        var queue = new int[n];
        var label = 0;
        for (var seed = 0; seed < n; seed++)
        {
            if (_water[seed] != 0 || grid.IsLand(seed)) continue;
            label++;
            _water[seed] = label;
            int head = 0, tail = 0;
            queue[tail++] = seed;
            while (head < tail)
            {
                var cell = queue[head++];
                int cx = cell % grid.Size, cz = cell / grid.Size;
                for (var k = 0; k < 4; k++)
                {
                    int nx = cx + StepX[k], nz = cz + StepZ[k];
                    if (nx < 0 || nz < 0 || nx >= grid.Size || nz >= grid.Size) continue;
                    var next = nz * grid.Size + nx;
                    if (_water[next] != 0 || grid.IsLand(next)) continue;
                    _water[next] = label;
                    queue[tail++] = next;
                }
            }
        }
    }

    /// A shortest course from one point to another that keeps hullClearance of water around the
    /// hull and preferredClearance where there is room; null, with the reason, when there is none.
    public Route Find(float fromX, float fromZ, float toX, float toZ, float hullClearance,
        float preferredClearance, bool fromShore, CancellationToken token, out RouteFailure failure)
    {
        if (token.IsCancellationRequested)
        {
            failure = RouteFailure.Cancelled;
            return null;
        }
        var hull = hullClearance;

        var start = Nearest(fromX, fromZ, fromShore ? ShoreReach : ShipReach, hull, 0);
        if (start < 0)
        {
            failure = RouteFailure.NoWaterNearStart;
            return null;
        }
        var goal = Nearest(toX, toZ, GoalReach, hull, _water[start]);
        if (goal < 0)
        {
            // Water near the goal that is cut off by land is another sea, not a mis-click.
            failure = Nearest(toX, toZ, GoalReach, hull, 0) < 0
                ? RouteFailure.NoWaterNearGoal : RouteFailure.NotConnected;
            return null;
        }

        var reached = Search(start, goal, hull, preferredClearance, token);
        if (token.IsCancellationRequested)
        {
            failure = RouteFailure.Cancelled;
            return null;
        }
        if (reached < 0)
        {
            // The search filled all the water this hull can reach from the start; the nearest
            // goal water among it will do.
            reached = NearestClosed(toX, toZ);
            if (reached < 0)
            {
                failure = RouteFailure.Blocked;
                return null;
            }
        }

        // Cells from the goal back to the start, then turned around.
        var cells = new List<int>();
        for (var cell = reached; ; )
        {
            cells.Add(cell);
            if (cell == start) break;
            var step = _from[cell] & 7;
            cell -= StepZ[step] * _grid.Size + StepX[step];
        }
        cells.Reverse();
        if (cells.Count == 1) cells.Add(reached);

        var xs = new List<float>();
        var zs = new List<float>();
        var cost = new List<float>();
        // A ship out of room for its hull starts where it lies and noses out to the first cell,
        // a leg left as it is; from shore the course starts at the water.
        var startsInside = _grid.Index(fromX, fromZ) == start;
        var head = !fromShore && !startsInside ? 1 : 0;
        if (head == 1)
        {
            xs.Add(fromX);
            zs.Add(fromZ);
            cost.Add(0f);
        }
        foreach (var cell in cells)
        {
            xs.Add(_grid.CellX(cell % _grid.Size));
            zs.Add(_grid.CellZ(cell / _grid.Size));
            cost.Add(_cost[cell]);
        }
        if (startsInside)
        {
            xs[0] = fromX;
            zs[0] = fromZ;
        }
        if (_grid.Index(toX, toZ) == reached)
        {
            xs[xs.Count - 1] = toX;
            zs[zs.Count - 1] = toZ;
        }

        failure = RouteFailure.None;
        return Straighten(xs, zs, cost, head, hull, preferredClearance);
    }

    /// A* from start toward goal over cells with at least hull clearance; the cell reached, or -1
    /// when the goal cannot be reached or the token fired.
    private int Search(int start, int goal, float hull, float preferred, CancellationToken token)
    {
        var size = _grid.Size;
        var cell = _grid.Cell;
        var clear = _grid.Clear;
        int gx = goal % size, gz = goal / size;
        var span = Math.Max(preferred - hull, 1f);

        Array.Fill(_cost, float.PositiveInfinity);
        Array.Fill(_from, Unseen);
        _heapCount = 0;
        _cost[start] = 0f;
        _from[start] = 0;
        Push(start, Estimate(start % size, start / size, gx, gz) * cell);

        var pops = 0;
        while (_heapCount > 0)
        {
            var at = Pop();
            if ((_from[at] & Closed) != 0) continue;
            if (++pops % CheckEvery == 0 && token.IsCancellationRequested) return -1;
            if (at == goal) return goal;
            _from[at] = (byte)((_from[at] & 7) | Closed);

            int ax = at % size, az = at / size;
            for (var k = 0; k < 8; k++)
            {
                int nx = ax + StepX[k], nz = az + StepZ[k];
                if (nx < 0 || nz < 0 || nx >= size || nz >= size) continue;
                var next = nz * size + nx;
                if (clear[next] < hull || (_from[next] & Closed) != 0) continue;
                // A diagonal step may not squeeze between two cells without room, so the search
                // agrees with the four-way labelling of the water.
                if (k >= 4 && (clear[az * size + nx] < hull || clear[nz * size + ax] < hull)) continue;
                var cost = _cost[at] + (k < 4 ? cell : cell * 1.41421356f) * Weight(clear[next], preferred, span);
                if (cost >= _cost[next]) continue;
                _cost[next] = cost;
                _from[next] = (byte)k;
                Push(next, cost + Estimate(nx, nz, gx, gz) * cell * Greed);
            }
        }
        return -1;
    }

    /// Octile distance in cells: exact over open water on an eight-way grid.
    private static float Estimate(int x, int z, int gx, int gz)
    {
        int dx = Math.Abs(x - gx), dz = Math.Abs(z - gz);
        return Math.Max(dx, dz) + 0.41421356f * Math.Min(dx, dz);
    }

    /// The cell nearest (x, z) within reach that has room for the hull and, unless water is 0, lies
    /// in that body of water; -1 when there is none.
    private int Nearest(float x, float z, float reach, float hull, int water) =>
        Nearest(x, z, reach, cell => _grid.Clear[cell] >= hull && (water == 0 || _water[cell] == water));

    /// After a search that found no way to the goal: the expanded cell nearest the goal within
    /// reach, or -1.
    private int NearestClosed(float x, float z) => Nearest(x, z, GoalReach, cell => (_from[cell] & Closed) != 0);

    /// The cell nearest (x, z) within reach that fits; the cell holding (x, z) first. -1 when none fits.
    private int Nearest(float x, float z, float reach, Func<int, bool> fits)
    {
        var size = _grid.Size;
        var centre = _grid.Index(x, z);
        int cx = centre % size, cz = centre / size;
        var r = (int)Math.Ceiling(reach / _grid.Cell);
        var best = -1;
        var bestGap = reach * reach;
        for (var iz = Math.Max(0, cz - r); iz <= Math.Min(size - 1, cz + r); iz++)
        {
            for (var ix = Math.Max(0, cx - r); ix <= Math.Min(size - 1, cx + r); ix++)
            {
                var cell = iz * size + ix;
                if (!fits(cell)) continue;
                float dx = _grid.CellX(ix) - x, dz = _grid.CellZ(iz) - z;
                var gap = cell == centre ? 0f : dx * dx + dz * dz;
                if (gap > bestGap) continue;
                bestGap = gap;
                best = cell;
            }
        }
        return best;
    }

    /// Keeps only the points a straight run cannot skip. A run may skip points when it keeps the
    /// hull's clearance and costs, by the search's own measure, no more than the cells it
    /// replaces, so it cuts into the preferred clearance only as far as the search would pay to.
    /// The farthest such point is taken, which also irons out the bends of the eight-way grid.
    private Route Straighten(List<float> xs, List<float> zs, List<float> cost, int head, float hull, float preferred)
    {
        var outX = new List<float>();
        var outZ = new List<float>();
        for (var i = 0; i <= head; i++)
        {
            outX.Add(xs[i]);
            outZ.Add(zs[i]);
        }
        var last = xs.Count - 1;
        for (var anchor = head; anchor < last; )
        {
            var next = last;
            // One cell's run of slack absorbs the rounding of exact end points within their cells.
            while (next > anchor + 1 && Run(xs[anchor], zs[anchor], xs[next], zs[next], hull, preferred,
                       cost[next] - cost[anchor] + _grid.Cell) == float.PositiveInfinity)
                next--;
            outX.Add(xs[next]);
            outZ.Add(zs[next]);
            anchor = next;
        }
        return new Route(outX, outZ);
    }

    /// The cost of a straight run, walking every cell it crosses in order so no clipped corner is
    /// missed; infinite where a cell lacks the hull's clearance or the cost passes budget.
    private float Run(float ax, float az, float bx, float bz, float hull, float preferred, float budget)
    {
        var size = _grid.Size;
        var cell = _grid.Cell;
        var half = size * cell * 0.5f;
        var span = Math.Max(preferred - hull, 1f);
        var length = Math.Sqrt((bx - ax) * (bx - ax) + (bz - az) * (bz - az));
        double gx = (ax + half) / cell, gz = (az + half) / cell;
        double dx = (bx + half) / cell - gx, dz = (bz + half) / cell - gz;
        int ix = (int)Math.Floor(gx), iz = (int)Math.Floor(gz);
        int sx = Math.Sign(dx), sz = Math.Sign(dz);
        // Fractions of the run at which it next crosses a column or row line.
        var nextX = sx == 0 ? double.MaxValue : ((sx > 0 ? ix + 1 : ix) - gx) / dx;
        var nextZ = sz == 0 ? double.MaxValue : ((sz > 0 ? iz + 1 : iz) - gz) / dz;
        var stepX = sx == 0 ? double.MaxValue : Math.Abs(1 / dx);
        var stepZ = sz == 0 ? double.MaxValue : Math.Abs(1 / dz);
        double at = 0, total = 0;
        while (true)
        {
            if (ix < 0 || iz < 0 || ix >= size || iz >= size) return float.PositiveInfinity;
            var clear = _grid.Clear[iz * size + ix];
            if (clear < hull) return float.PositiveInfinity;
            var leave = Math.Min(1, Math.Min(nextX, nextZ));
            total += (leave - at) * length * Weight(clear, preferred, span);
            if (total > budget) return float.PositiveInfinity;
            if (leave >= 1) return (float)total;
            at = leave;
            // Through a corner exactly, the run touches the side cells only at a point.
            if (nextX <= nextZ)
            {
                ix += sx;
                nextX += stepX;
            }
            if (nextZ <= leave)
            {
                iz += sz;
                nextZ += stepZ;
            }
        }
    }

    /// Cost per metre in a cell: 1 with the preferred room, rising to 1 + TightCost at the hull's.
    private static float Weight(byte clear, float preferred, float span)
        => clear < preferred ? 1f + TightCost * (preferred - clear) / span : 1f;

    private void Push(int cell, float key)
    {
        if (_heapCount == _heapCell.Length)
        {
            Array.Resize(ref _heapCell, _heapCount * 2);
            Array.Resize(ref _heapKey, _heapCount * 2);
        }
        var i = _heapCount++;
        while (i > 0)
        {
            var parent = (i - 1) / 2;
            if (_heapKey[parent] <= key) break;
            _heapCell[i] = _heapCell[parent];
            _heapKey[i] = _heapKey[parent];
            i = parent;
        }
        _heapCell[i] = cell;
        _heapKey[i] = key;
    }

    private int Pop()
    {
        var top = _heapCell[0];
        var cell = _heapCell[--_heapCount];
        var key = _heapKey[_heapCount];
        var i = 0;
        while (true)
        {
            var child = 2 * i + 1;
            if (child >= _heapCount) break;
            if (child + 1 < _heapCount && _heapKey[child + 1] < _heapKey[child]) child++;
            if (_heapKey[child] >= key) break;
            _heapCell[i] = _heapCell[child];
            _heapKey[i] = _heapKey[child];
            i = child;
        }
        _heapCell[i] = cell;
        _heapKey[i] = key;
        return top;
    }
}
