/*
 * Draws the autopilot route as a UI mesh: a wide dark band, then a narrower band coloured by
 * progress, then animated chevrons on the unsailed part, all mapped through a world-to-local
 * function.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Hafvisir;

/// <summary>
/// Route with a shadow underneath; the part astern is drawn faint.
/// </summary>
internal sealed class RouteLine : MaskableGraphic
{
	private static readonly Color32 Ahead = new(232, 160, 60, 255);
	private static readonly Color32 Astern = new(232, 160, 60, 80);
	private static readonly Color32 Shadow = new(0, 0, 0, 150);
	private static readonly Color32 Chevron = new(255, 240, 190, 255);

	private const float ChevronSpacing = 34f;
	private const float ChevronSpeed = 30f;

	protected override void OnPopulateMesh(VertexHelper vh)
	{
		vh.Clear();
		var r = Autopilot.Route;
		if (r == null || r.Count < 2) return;
		var bounds = rectTransform.rect;
		// Progress counts only while sailing or paused; otherwise the whole route is drawn as
		// ahead.
		float progress = Autopilot.State is PilotState.Sailing or PilotState.Paused ? Autopilot.Progress : 0f;

		Segments(vh, r, 3.5f, ChartWindow.WorldToLocal, Shadow, Shadow, progress);
		Segments(vh, r, 1.75f, ChartWindow.WorldToLocal, Ahead, Astern, progress);
		Chevrons(vh, r, progress, bounds, ChartWindow.WorldToLocal);
	}

	/// One band along the route, h either side of it, in the astern colour up to progress. The
	/// fleet window's chart draws its lines with it too.
	internal static void Segments(VertexHelper vh, Nav.Route r, float h, System.Func<float, float, Vector2> local,
		Color32 ahead, Color32 astern, float progress)
	{
		for (int i = 1; i < r.Count; i++)
		{
			var a = local(r.X[i - 1], r.Z[i - 1]);
			var b = local(r.X[i], r.Z[i]);
			var d = b - a;
			// Near-zero segments are skipped, since normalizing them gives no usable direction.
			if (d.sqrMagnitude < 0.01f) continue;
			d.Normalize();
			// A segment takes the astern colour once its end distance is reached, e.g. Dist[i]=120
			// with progress 130.
			var c = r.Dist[i] <= progress ? astern : ahead;
			// Extending both ends by h makes neighbouring bands overlap, so corners show no gaps.
			Quad(vh, a - d * h, b + d * h, new Vector2(-d.y, d.x) * h, c);
		}
	}

	/// World-anchored dashes that march toward the end, sparse and drawn on top of the solid line.
	internal static void Chevrons(VertexHelper vh, Nav.Route r, float progress, Rect bounds, System.Func<float, float, Vector2> local)
	{
		// Phase cycles from 0 up to 34 at 30 units per second of unscaled time, so the dashes keep
		// moving while the game is paused.
		float phase = Time.unscaledTime * ChevronSpeed % ChevronSpacing;
		float cum = 0f, next = phase;
		for (int i = 1; i < r.Count; i++)
		{
			// Sailed segments do not advance cum, so dash spacing is measured along the unsailed
			// part only.
			if (r.Dist[i] <= progress) continue;
			var a = local(r.X[i - 1], r.Z[i - 1]);
			var b = local(r.X[i], r.Z[i]);
			float len = (b - a).magnitude;
			if (len < 0.01f) continue;
			var d = (b - a) / len;
			var side = new Vector2(-d.y, d.x);
			for (; next <= cum + len; next += ChevronSpacing)
			{
				var p = a + d * (next - cum);
				// Dashes more than 10 units outside the rect are culled.
				if (p.x < bounds.xMin - 10f || p.x > bounds.xMax + 10f ||
					p.y < bounds.yMin - 10f || p.y > bounds.yMax + 10f) continue;
				if (vh.currentVertCount > 60000) return;
				var tip = p + d * 5f;
				Quad(vh, tip, p - d * 3f + side * 6f, d * 1.6f, Chevron);
				Quad(vh, tip, p - d * 3f - side * 6f, d * 1.6f, Chevron);
			}
			cum += len;
		}
	}

	private static void Quad(VertexHelper vh, Vector2 a, Vector2 b, Vector2 side, Color32 color)
	{
		// Four corners run from a-side to b-side, joined as two triangles that share the first
		// vertex.
		int i = vh.currentVertCount;
		vh.AddVert(a - side, color, Vector2.zero);
		vh.AddVert(a + side, color, Vector2.zero);
		vh.AddVert(b + side, color, Vector2.zero);
		vh.AddVert(b - side, color, Vector2.zero);
		vh.AddTriangle(i, i + 1, i + 2);
		vh.AddTriangle(i, i + 2, i + 3);
	}
}
