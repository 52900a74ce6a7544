using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Hafvisir.Nav;
using Xunit;

namespace Hafvisir.Tests;

/// The host's world charted once by the plug-in, then its depth cache loaded as WorldNav loads it.
public sealed class ChartFixture
{
    // WorldNav's chart: 2625 cells of 8 m a side; Plugin's default minimum depth.
    public const int Size = 2625;
    public const float Cell = 8f;
    public const float MinDepth = 2.5f;

    internal HostRun Host { get; } = new();
    public string FirstStart { get; }
    internal NavGrid Grid { get; }
    internal PathFinder Finder { get; }

    public ChartFixture()
    {
        FirstStart = Host.Run("until Sea chart 600");
        Grid = Load();
        Finder = new PathFinder(Grid);
    }

    /// A fresh grid from the cache, for tests that mark obstacles.
    internal NavGrid Load()
    {
        var grid = new NavGrid(Size, Cell);
        Assert.True(grid.LoadDepth(Path.Combine(Host.WorldDir, "depth.bin"), 1234));
        grid.Finish(MinDepth);
        return grid;
    }
}

public class ChartTests : IClassFixture<ChartFixture>
{
    // Fleet.HullClearance of a longship (20 m float collider) and the preferred clearance RequestRoute
    // passes with the default setting.
    private const float Hull = 13f;
    private const float Preferred = 48f;

    private readonly ChartFixture _chart;

    public ChartTests(ChartFixture chart) => _chart = chart;

    private static Route Find(PathFinder finder, float fx, float fz, float tx, float tz, out RouteFailure failure,
        bool fromShore = false, float hull = Hull)
        => finder.Find(fx, fz, tx, tz, hull, Math.Max(hull + 8f, Preferred), fromShore, CancellationToken.None, out failure);

    /// The least clear water met along the course, sampled every metre.
    private static float LeastClear(NavGrid grid, Route route)
    {
        var least = float.MaxValue;
        for (float d = 0; d <= route.Length; d += 1f)
        {
            route.PointAt(d, out var x, out var z);
            least = Math.Min(least, grid.ClearAt(x, z));
        }
        return least;
    }

    /// How near the course comes to a point.
    private static float Nearest(Route route, float cx, float cz)
    {
        route.Project(cx, cz, 0f, route.Length, out var offset);
        return offset;
    }

    [Fact]
    public void TheWorldIsChartedOnceAndThenLoadedFromItsCache()
    {
        Assert.Contains("(charted from world seed, 0 learned obstacles)", _chart.FirstStart);

        // Learned obstacles saved where WorldNav keeps them are charted on the next start, from the cache.
        var grid = _chart.Load();
        Assert.True(grid.MarkBlocked(grid.Index(100f, 100f), true));
        Assert.True(grid.MarkBlocked(grid.Index(120f, 100f), true));
        grid.SaveBlocked(Path.Combine(_chart.Host.WorldDir, "learned.bin"));
        var second = _chart.Host.Run("until Sea chart 600");
        Assert.Contains("(loaded from cache, 2 learned obstacles)", second);
        Assert.DoesNotContain("charted from world seed", second);

        // The cache is only good for its own seed.
        Assert.False(new NavGrid(ChartFixture.Size, ChartFixture.Cell).LoadDepth(Path.Combine(_chart.Host.WorldDir, "depth.bin"), 4321));
    }

    [Fact]
    public void CoursesGoRoundTheIslandAndTheShoalKeepingClear()
    {
        var grid = _chart.Grid;
        // The island's coast, for a 2.5 m draught, lies 312.5 m from its centre; the shoal's 60 m from its own.
        var round = Find(_chart.Finder, 0f, 0f, 1300f, 0f, out var failure);
        Assert.Equal(RouteFailure.None, failure);
        Assert.True(Nearest(round, 800f, 0f) >= 312.5f + Hull);
        Assert.True(round.Count <= 8, "straight runs, not one point a cell");
        Assert.Equal((0f, 0f, 1300f, 0f), (round.X[0], round.Z[0], round.X[^1], round.Z[^1]));
        // Where there is room it keeps well over the hull's clearance, toward the preferred one.
        Assert.True(LeastClear(grid, round) >= 30f);

        var bend = Find(_chart.Finder, 0f, 0f, 0f, 800f, out failure);
        Assert.Equal(RouteFailure.None, failure);
        Assert.True(bend.Count >= 3);
        Assert.True(Nearest(bend, 0f, 400f) >= 60f + Hull);
        Assert.True(LeastClear(grid, bend) >= 30f);
        Assert.Equal((0f, 800f), (bend.X[^1], bend.Z[^1]));
    }

    [Fact]
    public void FailuresSayWhyAndShoresReachTheWaterBeforeThem()
    {
        var finder = _chart.Finder;
        Assert.Null(Find(finder, 0f, 0f, 800f, 0f, out var failure));
        Assert.Equal(RouteFailure.NoWaterNearGoal, failure);
        Assert.Null(Find(finder, 0f, 0f, -1200f, 0f, out failure));
        Assert.Equal(RouteFailure.NotConnected, failure);
        Assert.Null(Find(finder, 800f, 0f, 0f, 0f, out failure));
        Assert.Equal(RouteFailure.NoWaterNearStart, failure);
        using (var cancel = new CancellationTokenSource())
        {
            cancel.Cancel();
            Assert.Null(finder.Find(0f, 0f, 1300f, 0f, Hull, Preferred, false, cancel.Token, out failure));
            Assert.Equal(RouteFailure.Cancelled, failure);
        }

        // On the island's beach, 280 m from its centre: from shore the course starts at the water, a
        // ship aground starts where it lies; a goal on the beach ends at the water in front of it.
        var grid = _chart.Grid;
        Assert.Equal(0f, grid.ClearAt(520f, 0f));
        var walk = Find(finder, 520f, 0f, 0f, 0f, out failure, fromShore: true);
        Assert.Equal(RouteFailure.None, failure);
        Assert.NotEqual((520f, 0f), (walk.X[0], walk.Z[0]));
        Assert.True(grid.ClearAt(walk.X[0], walk.Z[0]) >= Hull);
        var aground = Find(finder, 520f, 0f, 0f, 0f, out failure);
        Assert.Equal(RouteFailure.None, failure);
        Assert.Equal((520f, 0f), (aground.X[0], aground.Z[0]));
        var landing = Find(finder, 0f, 0f, 520f, 0f, out failure);
        Assert.Equal(RouteFailure.None, failure);
        Assert.True(grid.ClearAt(landing.X[^1], landing.Z[^1]) >= Hull);
        Assert.InRange(landing.X[^1], 430f, 500f);
    }

    [Fact]
    public void LearnedObstaclesCloseAPassageToBigHullsAndTransientOnesGoAgain()
    {
        // A pen of learned obstacles, 40 cells a side round (0, -1500), open by two cells to the north.
        var grid = _chart.Load();
        var n = grid.Size;
        var centre = grid.Index(0f, -1500f);
        int cx = centre % n, cz = centre / n, marked = 0;
        for (var k = -20; k <= 20; k++)
        {
            foreach (var (x, z) in new[] { (cx + k, cz - 20), (cx + k, cz + 20), (cx - 20, cz + k), (cx + 20, cz + k) })
            {
                if (z == cz + 20 && (x == cx || x == cx + 1)) continue;
                if (grid.MarkBlocked(z * n + x, true)) marked++;
            }
        }
        Assert.Equal(160 - 2, marked);
        Assert.Equal(marked, grid.Blocked.Count);

        // Marks keep Clear as a full Finish charts it: 0 on the mark, 8 m beside it, 11 m across a
        // corner, 255 far out at sea, and the distance, to within a cell, to the coast on the island's west side.
        var wall = (cz - 20) * n + cx - 20;     // the pen's south-west corner
        Assert.Equal(new byte[] { 0, 8, 11, 16 }, new[] { grid.Clear[wall], grid.Clear[wall - 1], grid.Clear[wall - n - 1], grid.Clear[wall - 2] });
        var marks = (byte[])grid.Clear.Clone();
        grid.Finish(ChartFixture.MinDepth);
        Assert.True(marks.AsSpan().SequenceEqual(grid.Clear));
        Assert.Equal(255f, grid.ClearAt(0f, 0f));
        Assert.Equal(0f, grid.ClearAt(800f, 0f));
        Assert.InRange(grid.ClearAt(400f, 0f), 87.5f - ChartFixture.Cell, 87.5f + ChartFixture.Cell);

        // A mark on a mark or on land changes nothing.
        Assert.False(grid.MarkBlocked(wall, true));
        Assert.False(grid.MarkBlocked(wall, false));
        Assert.False(grid.MarkBlocked(grid.Index(800f, 0f), true));

        // The gap leaves 8 m of room: a longship is blocked, a hull of 8 m goes through it.
        var finder = new PathFinder(grid);
        Assert.Null(Find(finder, 0f, 0f, 0f, -1500f, out var failure));
        Assert.Equal(RouteFailure.Blocked, failure);
        var small = Find(finder, 0f, 0f, 0f, -1500f, out failure, hull: 8f);
        Assert.Equal(RouteFailure.None, failure);
        var gapX = grid.CellX(cx) + grid.Cell / 2f;
        var gapZ = grid.CellZ(cz + 20);
        Assert.True(Nearest(small, gapX, gapZ) < grid.Cell);

        // Transient marks close the gap, are not kept, and go when cleared.
        Assert.True(grid.MarkBlocked((cz + 20) * n + cx, false));
        Assert.True(grid.MarkBlocked((cz + 20) * n + cx + 1, false));
        Assert.Equal(0f, grid.ClearAt(gapX, gapZ));
        Assert.Equal(marked, grid.Blocked.Count);
        Assert.True(grid.ClearTransient());
        Assert.False(grid.ClearTransient());
        Assert.True(marks.AsSpan().SequenceEqual(grid.Clear));
    }

    [Fact]
    public void RoutesMeasureAlongThemselvesAndPlaceAShipOnTheRightLeg()
    {
        // Out 100 m east and back along the same line, then 50 m north.
        var route = new Route(new List<float> { 0f, 100f, 0f, 0f }, new List<float> { 0f, 0f, 0f, 50f });
        route.PointAt(-10f, out var x, out var z);
        Assert.Equal((0f, 0f), (x, z));
        route.PointAt(130f, out x, out z);
        Assert.Equal((70f, 0f), (x, z));
        route.PointAt(225f, out x, out z);
        Assert.Equal((0f, 25f), (x, z));
        route.PointAt(400f, out x, out z);
        Assert.Equal((0f, 50f), (x, z));

        // A ship 5 m off the line at x 30 is on the way out early on, on the way back later.
        Assert.Equal(30f, route.Project(30f, 5f, 0f, 60f, out var offset), 3);
        Assert.Equal(5f, offset, 3);
        Assert.Equal(170f, route.Project(30f, 5f, 150f, 60f, out offset), 3);
        Assert.Equal(5f, offset, 3);
        // It looks no further than the window ahead: the nearest point within it, and how far off that is.
        Assert.Equal(40f, route.Project(100f, 50f, 0f, 40f, out offset), 3);
        Assert.Equal((float)Math.Sqrt(60 * 60 + 50 * 50), offset, 3);
        // Nor more than a little behind progress.
        Assert.Equal(230f, route.Project(0f, 0f, 250f, 60f, out offset), 3);
        Assert.Equal(30f, offset, 3);
    }
}
