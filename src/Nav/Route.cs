using System;
using System.Collections.Generic;

namespace Hafvisir.Nav;

/// <summary>
/// A course as a polyline on the water, with the distance sailed at each point.
/// </summary>
internal sealed class Route
{
    /// Project looks this far behind the given progress, so a ship pushed back a little is still
    /// placed right.
    private const float ProjectBehind = 20f;

    private readonly List<float> _x;
    private readonly List<float> _z;
    private readonly float[] _dist;

    public Route(List<float> xs, List<float> zs)
    {
        _x = xs;
        _z = zs;
        _dist = new float[xs.Count];
        for (var i = 1; i < xs.Count; i++)
        {
            float dx = xs[i] - xs[i - 1], dz = zs[i] - zs[i - 1];
            _dist[i] = _dist[i - 1] + (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }

    public IReadOnlyList<float> X => _x;
    public IReadOnlyList<float> Z => _z;

    /// Distance along the route at each point; the first is 0.
    public IReadOnlyList<float> Dist => _dist;

    public int Count => _x.Count;
    public float Length => _dist.Length == 0 ? 0f : _dist[_dist.Length - 1];

    /// The point d metres along the route, held to its ends.
    public void PointAt(float d, out float x, out float z)
    {
        var i = Segment(d);
        if (i + 1 >= Count)
        {
            x = _x[i];
            z = _z[i];
            return;
        }
        var len = _dist[i + 1] - _dist[i];
        var t = len > 0f ? Math.Clamp((d - _dist[i]) / len, 0f, 1f) : 0f;
        x = _x[i] + (_x[i + 1] - _x[i]) * t;
        z = _z[i] + (_z[i + 1] - _z[i]) * t;
    }

    /// How far along the route lies the point nearest (x, z), searched from a little behind
    /// progress to window metres ahead of it, so a course that doubles back is not skipped along;
    /// offset is how far (x, z) lies from that point.
    public float Project(float x, float z, float progress, float window, out float offset)
    {
        var from = Math.Clamp(progress - ProjectBehind, 0f, Length);
        var to = Math.Clamp(progress + window, from, Length);
        var best = from;
        var bestGap = float.MaxValue;
        for (var i = Segment(from); i < Count; i++)
        {
            float along;
            if (i + 1 >= Count)
            {
                along = _dist[i];
            }
            else
            {
                float sx = _x[i + 1] - _x[i], sz = _z[i + 1] - _z[i];
                var len = _dist[i + 1] - _dist[i];
                var t = len > 0f ? ((x - _x[i]) * sx + (z - _z[i]) * sz) / (len * len) : 0f;
                along = _dist[i] + Math.Clamp(t, 0f, 1f) * len;
            }
            along = Math.Clamp(along, from, to);
            PointAt(along, out var px, out var pz);
            var gap = (px - x) * (px - x) + (pz - z) * (pz - z);
            if (gap < bestGap)
            {
                bestGap = gap;
                best = along;
            }
            if (_dist[i] >= to) break;
        }
        offset = (float)Math.Sqrt(bestGap);
        return best;
    }

    /// The last point at or before d, or the first point for d before the start.
    private int Segment(float d)
    {
        int lo = 0, hi = Count - 1;
        while (lo < hi)
        {
            var mid = (lo + hi + 1) / 2;
            if (_dist[mid] <= d) lo = mid;
            else hi = mid - 1;
        }
        return lo;
    }
}
