/*
 * Keeps one navigation grid for the loaded world and serves route searches against it. Tick runs
 * on the main thread: it loads or unloads the grid to follow the game's state, runs callbacks
 * queued by worker threads, and saves learned obstacles after a delay. Begin charts the grid on a
 * background thread, from a disk cache or by sampling terrain in FillDepth, then hands it back
 * through the MainThread queue. RequestRoute searches on the thread pool under a lock and delivers
 * results through the same queue. The _generation counter ties each piece of background work to
 * one load, so results from a superseded world are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using Hafvisir.Nav;
using UnityEngine;
using static Hafvisir.UIKit;

namespace Hafvisir;

/// <summary>
/// One <see cref="NavGrid"/> per world seed, built off-thread once a world is loaded.
/// Depths are sampled from the world generator's biome heights and cached on disk.
/// </summary>
internal static class WorldNav
{
    /// <summary>
    /// With a radius of 10500 and 8-unit cells, the grid is ceil(21000 / 8) = 2625 cells per side.
    /// </summary>
    private const float CellSize = 8f;
    private const float WorldRadius = 10500f;

    /// Radius inside which terrain depth is sampled; cells beyond it are left unsampled.
    private const float EdgeRadius = 10400f;
    private const float ZoneSize = 64f;

    /// <summary>
    /// Serialises route searches, since every request shares the single PathFinder and grid.
    /// </summary>
    private static readonly object FinderLock = new();
    /// <summary>
    /// Work posted by background threads, run in order at the start of the next Tick.
    /// </summary>
    private static readonly ConcurrentQueue<Action> MainThread = new();

    private static PathFinder _finder;
    private static CancellationTokenSource _routeCancel;

    private static string _dir;
    private static bool _loading;
    /// <summary>
    /// Incremented by each Begin and each Unload; background work that finds a different value
    /// discards its result.
    /// </summary>
    private static int _generation;
    private static bool _blockedDirty;

    /// Consumed by the search thread before its next route.
    private static volatile bool _forgetGuesses;
    private static float _nextSave;

    public static NavGrid Grid { get; private set; }
    public static bool Ready { get; private set; }
    public static float BuildProgress { get; private set; }

    /// Water line of the loaded world.
    public static float WaterLevel { get; private set; } = 30f;

    public static void Tick()
    {
        while (MainThread.TryDequeue(out var action)) action();

        // Whenever the world, zone system, network or local player is gone, any grid or load in
        // progress is dropped.
        if (ZNet.instance == null || WorldGenerator.instance == null || ZoneSystem.instance == null || Player.m_localPlayer == null)
        {
            if (Grid != null || _loading) Unload();
            return;
        }

        // A new chart starts only when there is no grid and no load running, so after a failed
        // load it is tried again on the next Tick.
        if (Grid == null && !_loading) Begin();
        if (_blockedDirty && Time.time > _nextSave) SaveBlocked();
    }

    private static void Begin()
    {
        _loading = true;
        Ready = false;
        BuildProgress = 0f;
        var generation = ++_generation;

        var seed = WorldGenerator.instance.GetSeed();
        WaterLevel = ZoneSystem.instance.m_waterLevel;
        // Settings and world objects are read here on the main thread and captured for the worker.
        var minDepth = Plugin.MinDepth.Value;
        var water = WaterLevel;
        var worldGen = WorldGenerator.instance;

        var worldName = ZNet.instance.GetWorldName();
        // Characters not allowed in file names become '_', so the chart folder is "<world>_<seed>"
        // under the config path.
        foreach (var invalid in Path.GetInvalidFileNameChars()) worldName = worldName.Replace(invalid, '_');
        _dir = Path.Combine(Paths.ConfigPath, "Hafvisir", worldName + "_" + seed);
        Directory.CreateDirectory(_dir);
        var dir = _dir;

        new Thread(() =>
        {
            try
            {
                var sw = Stopwatch.StartNew();
                var size = Mathf.CeilToInt(2 * WorldRadius / CellSize);
                var grid = new NavGrid(size, CellSize);

                var cache = Path.Combine(dir, "depth.bin");
                // The depth cache is tied to the seed. Depth is sampled afresh only when the cache
                // does not load for it.
                var cached = grid.LoadDepth(cache, seed);
                if (!cached)
                {
                    FillDepth(grid, worldGen, water, generation);
                    if (generation != _generation) return;     // world changed mid-chart; the cache would be wasted
                    grid.SaveDepth(cache, seed);
                }
                grid.LoadBlocked(Path.Combine(dir, "learned.bin"));
                // Learned obstacles are applied before Finish, which receives the minimum depth
                // setting.
                grid.Finish(minDepth);

                var finder = new PathFinder(grid);
                var ms = sw.ElapsedMilliseconds;
                // The grid and finder are published on the main thread, so Grid, _finder and Ready
                // change together inside Tick.
                MainThread.Enqueue(() =>
                {
                    if (generation != _generation) return;     // a new world load superseded this chart
                    Grid = grid;
                    _finder = finder;
                    _loading = false;
                    Ready = true;
                    BuildProgress = 1f;
                    Plugin.Log.LogInfo($"Sea chart ready in {ms} ms ({(cached ? "loaded from cache" : "charted from world seed")}, {grid.Blocked.Count} learned obstacles)");
                });
            }
            catch (Exception e)
            {
                MainThread.Enqueue(() =>
                {
                    Plugin.Log.LogError("Failed to chart the seas: " + e);
                    // A failure clears _loading only for the current load, which lets Tick call
                    // Begin again.
                    if (generation == _generation) _loading = false;
                });
            }
        }) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "Hafvisir chart" }.Start();
    }

    /// Samples the biome at every zone corner, then blends the corner biomes' heights per cell across biome borders.
    private static void FillDepth(NavGrid grid, WorldGenerator worldGen, float water, int generation)
    {
        var size = grid.Size;

        // One biome per zone corner, with margin: ceil(21000 / 64) + 3 = 332 per side, and the
        // offset of 166 maps world zero to corner 166.
        var corners = Mathf.CeilToInt(2 * WorldRadius / ZoneSize) + 3;
        var cornerOffset = corners / 2;
        var cornerBiome = new Heightmap.Biome[corners * corners];

        // Uses half the processor count, at least one, for both passes.
        var workers = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2) };
        Parallel.For(0, corners, workers, cz =>
        {
            // Corners sit 32 units off the multiples of 64, so zone centres fall on multiples of
            // 64.
            var z = (cz - cornerOffset) * ZoneSize - 32f;
            for (var cx = 0; cx < corners; cx++)
            {
                var x = (cx - cornerOffset) * ZoneSize - 32f;
                cornerBiome[cz * corners + cx] = worldGen.GetBiome(x, z, 0.02f, false);
            }
        });

        var done = 0;
        Parallel.For(0, size, workers, iz =>
        {
            if (generation != _generation) return;     // world changed mid-build

            var z = grid.CellZ(iz);
            // The cell picks its lower-left corner. At x = 0, floor(32 / 64) + 166 = 166, whose
            // corner is at -32, giving a blend factor of SmoothStep(0.5) = 0.5.
            var cz = Mathf.FloorToInt((z + 32f) / ZoneSize) + cornerOffset;
            var fz = DUtils.SmoothStep(0f, 1f, (z - ((cz - cornerOffset) * ZoneSize - 32f)) / ZoneSize);

            for (var ix = 0; ix < size; ix++)
            {
                var x = grid.CellX(ix);
                if (x * x + z * z > EdgeRadius * EdgeRadius) continue;     // beyond terrain: left at zero

                var cx = Mathf.FloorToInt((x + 32f) / ZoneSize) + cornerOffset;
                var a = cornerBiome[cz * corners + cx];
                var b = cornerBiome[cz * corners + cx + 1];
                var c = cornerBiome[(cz + 1) * corners + cx];
                var d = cornerBiome[(cz + 1) * corners + cx + 1];

                float h;
                // When all four corners match, one height sample is enough. Otherwise the four
                // biome heights are smooth-stepped bilinearly.
                if (a == b && a == c && a == d)                     // all four corners share one biome
                {
                    h = worldGen.GetBiomeHeight(a, x, z, out _, false, true);
                }
                else
                {
                    var fx = DUtils.SmoothStep(0f, 1f, (x - ((cx - cornerOffset) * ZoneSize - 32f)) / ZoneSize);
                    var h00 = worldGen.GetBiomeHeight(a, x, z, out _, false, true);
                    var h10 = worldGen.GetBiomeHeight(b, x, z, out _, false, true);
                    var h01 = worldGen.GetBiomeHeight(c, x, z, out _, false, true);
                    var h11 = worldGen.GetBiomeHeight(d, x, z, out _, false, true);
                    h = DUtils.Lerp(DUtils.Lerp(h00, h10, fx), DUtils.Lerp(h01, h11, fx), fz);
                }

                // Depth is stored in tenths of a unit below the water line, clamped to one byte.
                // With water at 30 and a height of 25 it is 50; land is 0 and anything deeper than
                // 25.5 stays at 255.
                grid.Depth[iz * size + ix] = (byte)Mathf.Clamp((water - h) * 10f, 0f, 255f);
            }

            // Counts finished rows, so progress rises from 0 to 1 across the rows.
            BuildProgress = (float)Interlocked.Increment(ref done) / size;
        });
    }

    public static void Unload()
    {
        // Bumping the generation makes any chart still building and its queued handover discard
        // themselves.
        _generation++;
        // Pending learned obstacles are written before the grid is released.
        if (Grid != null && _blockedDirty) SaveBlocked();
        _routeCancel?.Cancel();
        _routeCancel = null;
        Grid = null;
        _finder = null;
        _loading = false;
        Ready = false;
        Autopilot.Reset();
    }

    /// Clears the transient blocks before the next route search.
    public static void ForgetGuesses() => _forgetGuesses = true;

    /// Records a point the planner must route around. Persistent blocks are saved to disk after a short delay.
    public static bool MarkBlocked(Vector3 point, bool persist = true)
    {
        if (Grid == null) return false;
        if (!Grid.MarkBlocked(Grid.Index(point.x, point.z), persist)) return false;
        if (!persist) return true;
        _blockedDirty = true;
        // Each new persistent mark pushes the save 20 seconds later, so a burst of marks is
        // written once. Transient marks return true without scheduling a save.
        _nextSave = Time.time + 20f;
        return true;
    }

    private static void SaveBlocked()
    {
        // The flag is cleared before writing, so a failed save is logged and not retried until
        // another mark sets it.
        _blockedDirty = false;
        try
        {
            Grid.SaveBlocked(Path.Combine(_dir, "learned.bin"));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not save learned obstacles: {e.Message}");
        }
    }

    public static void RequestRoute(Vector3 from, Vector3 to, float hullClearance, bool fromShore,
        Action<Route, RouteFailure> callback)
    {
        // With no grid ready, the callback runs at once, on the caller's thread, with Cancelled.
        if (!Ready)
        {
            callback(null, RouteFailure.Cancelled);
            return;
        }

        // A new request cancels the previous one, so only the latest search can report back.
        _routeCancel?.Cancel();
        var cancel = _routeCancel = new CancellationTokenSource();
        var finder = _finder;
        // The preferred clearance is at least the hull clearance plus 8: with a hull of 4 and a
        // setting of 10, it is 12.
        var pref = Mathf.Max(hullClearance + 8f, Plugin.PreferredClearance.Value);

        Task.Run(() =>
        {
            Route route = null;
            var failure = RouteFailure.NotConnected;
            try
            {
                // The request flagged by ForgetGuesses clears transient blocks inside the lock,
                // before its own search.
                lock (FinderLock)
                {
                    var grid = Grid;
                    if (_forgetGuesses && grid != null)
                    {
                        _forgetGuesses = false;
                        grid.ClearTransient();
                    }
                    if (!cancel.IsCancellationRequested)
                        route = finder.Find(from.x, from.z, to.x, to.z, hullClearance, pref, fromShore, cancel.Token, out failure);

                    // A blocked result may stem from transient blocks: clear them and search once more.
                    if (route == null && failure == RouteFailure.Blocked && grid != null
                        && grid.ClearTransient() && !cancel.IsCancellationRequested)
                        route = finder.Find(from.x, from.z, to.x, to.z, hullClearance, pref, fromShore,
                            cancel.Token, out failure);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Route planning failed: {e}");
            }

            // A cancelled request is dropped both here and again on the main thread, so a request
            // superseded while its result is queued also stays silent.
            if (cancel.IsCancellationRequested) return;
            MainThread.Enqueue(() =>
            {
                // The callback runs during Tick on the main thread. An exception during the search
                // still reaches it as a null route.
                if (!cancel.IsCancellationRequested) callback(route, failure);
            });
        });
    }
}
