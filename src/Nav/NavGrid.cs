using System;
using System.Collections.Generic;
using System.IO;

namespace Hafvisir.Nav;

/// <summary>
/// A square chart of the sea centred on the world origin: depth per cell, and from it the
/// clear water around each cell.
/// </summary>
internal sealed class NavGrid
{
    private const int DepthMagic = 0x31445648;     // "HVD1"
    private const int BlockedMagic = 0x31425648;   // "HVB1"

    private readonly float _half;
    /// Cells within this many cells can be nearer than the 255 m at which Clear saturates.
    private readonly int _reach;
    /// Clear metres for each offset within _reach, so a mark updates its surroundings without a
    /// full recompute.
    private readonly byte[] _ring;
    /// Clear from land and persistent blocks only: what Clear returns to when transient blocks go.
    private readonly byte[] _base;
    private readonly HashSet<int> _blocked = new();
    /// Marks come from the main thread while ClearTransient runs on the search thread.
    private readonly object _gate = new();
    private bool _transient;
    private float _minTenths;

    public NavGrid(int size, float cell)
    {
        Size = size;
        Cell = cell;
        _half = size * cell * 0.5f;
        Depth = new byte[size * size];
        Clear = new byte[size * size];
        _base = new byte[size * size];

        _reach = (int)Math.Ceiling(255f / cell);
        var span = 2 * _reach + 1;
        _ring = new byte[span * span];
        for (var dz = -_reach; dz <= _reach; dz++)
            for (var dx = -_reach; dx <= _reach; dx++)
                _ring[(dz + _reach) * span + dx + _reach] = Metres(dx * dx + dz * dz);
    }

    public int Size { get; }
    public float Cell { get; }

    /// Tenths of a metre of water over each cell; 0 is land or unsampled.
    public byte[] Depth { get; }

    /// Metres from each cell to the nearest land or blocked cell, saturating at 255.
    public byte[] Clear { get; }

    /// Learned obstacles that are kept on disk.
    public IReadOnlyCollection<int> Blocked => _blocked;

    public int Index(float x, float z)
    {
        var ix = Math.Clamp((int)Math.Floor((x + _half) / Cell), 0, Size - 1);
        var iz = Math.Clamp((int)Math.Floor((z + _half) / Cell), 0, Size - 1);
        return iz * Size + ix;
    }

    public float CellX(int ix) => (ix + 0.5f) * Cell - _half;
    public float CellZ(int iz) => (iz + 0.5f) * Cell - _half;

    public float ClearAt(float x, float z) => Clear[Index(x, z)];

    /// Shallower than the minimum depth given to Finish; learned obstacles are not land.
    internal bool IsLand(int index) => Depth[index] < _minTenths;

    /// Turns depth and the loaded obstacles into Clear with an exact distance transform: a
    /// distance down each column, then the lower envelope of parabolas along each row.
    public void Finish(float minDepth)
    {
        _minTenths = minDepth * 10f;
        var n = Size;
        // Anything this many cells away is past saturation, so the column distances stay small.
        var cap = _reach + 1;
        // 0 marks a solid cell until the sweeps below overwrite water with its distance.
        var column = new ushort[n * n];
        for (var i = 0; i < column.Length; i++) column[i] = (ushort)(IsLand(i) ? 0 : 1);
        foreach (var i in _blocked) column[i] = 0;
        for (var ix = 0; ix < n; ix++)
        {
            var run = cap;
            for (var iz = 0; iz < n; iz++)
            {
                var i = iz * n + ix;
                run = column[i] == 0 ? 0 : Math.Min(run + 1, cap);
                column[i] = (ushort)run;
            }
            run = cap;
            for (var iz = n - 1; iz >= 0; iz--)
            {
                var i = iz * n + ix;
                run = column[i] == 0 ? 0 : Math.Min(run + 1, cap);
                if (run < column[i]) column[i] = (ushort)run;
            }
        }

        var f = new int[n];
        var v = new int[n];
        var edge = new double[n + 1];
        for (var iz = 0; iz < n; iz++)
        {
            var row = iz * n;
            for (var ix = 0; ix < n; ix++) f[ix] = column[row + ix] * column[row + ix];

            var k = 0;
            v[0] = 0;
            edge[0] = double.NegativeInfinity;
            edge[1] = double.PositiveInfinity;
            for (var q = 1; q < n; q++)
            {
                var s = Meet(f, v[k], q);
                while (s <= edge[k])
                {
                    k--;
                    s = Meet(f, v[k], q);
                }
                k++;
                v[k] = q;
                edge[k] = s;
                edge[k + 1] = double.PositiveInfinity;
            }

            k = 0;
            for (var ix = 0; ix < n; ix++)
            {
                while (edge[k + 1] < ix) k++;
                var dx = ix - v[k];
                _base[row + ix] = Metres(dx * dx + f[v[k]]);
            }
        }

        lock (_gate)
        {
            Buffer.BlockCopy(_base, 0, Clear, 0, _base.Length);
            _transient = false;
        }
    }

    /// Records an obstacle at a cell; a transient one lasts until ClearTransient. False when the
    /// cell was already land or blocked that way.
    public bool MarkBlocked(int index, bool persist)
    {
        lock (_gate)
        {
            if (persist)
            {
                if (_base[index] == 0 || !_blocked.Add(index)) return false;
                Lower(_base, index);
            }
            else
            {
                if (Clear[index] == 0) return false;
                _transient = true;
            }
            Lower(Clear, index);
            return true;
        }
    }

    /// Drops the transient obstacles; false when there were none.
    public bool ClearTransient()
    {
        lock (_gate)
        {
            if (!_transient) return false;
            _transient = false;
            Buffer.BlockCopy(_base, 0, Clear, 0, _base.Length);
            return true;
        }
    }

    /// Loads Depth from a cache written by SaveDepth for the same seed and grid; false on a miss.
    public bool LoadDepth(string path, int seed)
    {
        try
        {
            if (!File.Exists(path)) return false;
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length != 16 + Depth.Length || BitConverter.ToInt32(bytes, 0) != DepthMagic
                || BitConverter.ToInt32(bytes, 4) != seed || BitConverter.ToInt32(bytes, 8) != Size
                || BitConverter.ToSingle(bytes, 12) != Cell) return false;
            Buffer.BlockCopy(bytes, 16, Depth, 0, Depth.Length);
            return true;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// A cache that cannot be written costs only a rechart next time, so failures are ignored.
    public void SaveDepth(string path, int seed)
    {
        try
        {
            using var writer = new BinaryWriter(File.Create(path));
            writer.Write(DepthMagic);
            writer.Write(seed);
            writer.Write(Size);
            writer.Write(Cell);
            writer.Write(Depth);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
        }
    }

    /// Reads persistent obstacles saved by SaveBlocked; call before Finish, which charts them.
    public void LoadBlocked(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            var bytes = File.ReadAllBytes(path);
            // A file from a grid of another size would put every obstacle in the wrong place.
            if (bytes.Length < 8 || BitConverter.ToInt32(bytes, 0) != BlockedMagic
                || BitConverter.ToInt32(bytes, 4) != Size) return;
            lock (_gate)
            {
                for (var at = 8; at + 4 <= bytes.Length; at += 4)
                {
                    var index = BitConverter.ToInt32(bytes, at);
                    if (index >= 0 && index < Depth.Length) _blocked.Add(index);
                }
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
        }
    }

    /// Errors are left to the caller, which logs them.
    public void SaveBlocked(string path)
    {
        byte[] bytes;
        lock (_gate)
        {
            bytes = new byte[8 + 4 * _blocked.Count];
            BitConverter.GetBytes(BlockedMagic).CopyTo(bytes, 0);
            BitConverter.GetBytes(Size).CopyTo(bytes, 4);
            var at = 8;
            foreach (var index in _blocked)
            {
                BitConverter.GetBytes(index).CopyTo(bytes, at);
                at += 4;
            }
        }
        File.WriteAllBytes(path, bytes);
    }

    /// Pulls Clear down around a newly blocked cell.
    private void Lower(byte[] clear, int index)
    {
        var span = 2 * _reach + 1;
        int cx = index % Size, cz = index / Size;
        for (var dz = Math.Max(-_reach, -cz); dz <= Math.Min(_reach, Size - 1 - cz); dz++)
        {
            var row = (cz + dz) * Size + cx;
            var ring = (dz + _reach) * span + _reach;
            for (var dx = Math.Max(-_reach, -cx); dx <= Math.Min(_reach, Size - 1 - cx); dx++)
                if (_ring[ring + dx] < clear[row + dx]) clear[row + dx] = _ring[ring + dx];
        }
    }

    /// Where the parabolas rooted at columns p and q cross.
    private static double Meet(int[] f, int p, int q)
        => ((f[q] + (double)q * q) - (f[p] + (double)p * p)) / (2.0 * (q - p));

    /// Whole metres for a squared distance in cells, floored so the chart never overstates room.
    private byte Metres(int cells2) => (byte)Math.Min(255.0, Math.Floor(Math.Sqrt(cells2) * Cell));
}
