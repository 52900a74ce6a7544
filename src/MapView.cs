using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Hafvisir;

/// One route to draw on a MapView: its sailed part faint, and marks flowing along the rest while
/// the ship moves.
internal sealed class MapLine
{
    public Nav.Route Route;
    /// Metres of the route already sailed.
    public float Sailed;
    public Color Color;
    public bool Flowing;
}

/// A chart of the game's own map texture, panned by dragging and zoomed about the pointer with the
/// wheel, with an overlay for markers and routes. The same view rectangle as ChartWindow's: the
/// RawImage's uvRect shows `_zoom` of the texture's height, and WorldToLocal and LocalToWorld
/// describe that same rectangle so markers and clicks line up with the map.
internal sealed class MapView
{
    public Vector3 Center;
    /// The world point of a click on the chart.
    public Action<Vector3> Clicked;
    /// Routes to draw; the owner refills it and Redraw shows it.
    public readonly List<MapLine> Lines = new List<MapLine>();
    /// Clipped to the chart, origin at its centre.
    public readonly RectTransform Overlay;

    readonly float _width, _height;
    readonly RawImage _map;
    readonly Material _material;
    readonly LineGraphic _lines;
    /// The fraction of the map texture's height that is shown.
    float _zoom = 0.08f;

    public MapView(Transform parent, float x, float y, float width, float height)
    {
        _width = width;
        _height = height;

        RectTransform frame = UIKit.Rect("Frame", parent, x - 3f, y - 3f, width + 6f, height + 6f);
        UIKit.Fill(frame, new Color(0f, 0f, 0f, 0.75f), false);

        RectTransform mapRect = UIKit.Rect("Map", parent, x, y, width, height);
        _map = mapRect.gameObject.AddComponent<RawImage>();
        // A copy of the large map's material, so the uniforms set in Refresh leave the game's own
        // large map alone.
        _material = UnityEngine.Object.Instantiate(Minimap.instance.m_mapLargeShader);
        _map.material = _material;
        _map.texture = Minimap.instance.m_mapTexture;
        mapRect.gameObject.AddComponent<Pointer>().View = this;

        // Markers and routes sit in their own rect over the map, clipped to it, so a long route
        // cannot reach the column beside it.
        Overlay = UIKit.Rect("Overlay", parent, x, y, width, height);
        Overlay.gameObject.AddComponent<RectMask2D>();

        // The first child, so every marker draws over the routes.
        RectTransform lineRect = UIKit.Rect("Routes", Overlay, 0f, 0f, width, height);
        UIKit.Stretch(lineRect);
        _lines = lineRect.gameObject.AddComponent<LineGraphic>();
        _lines.View = this;
        _lines.raycastTarget = false;
    }

    /// A sprite marker in the overlay, centred on its anchored position.
    public RectTransform Marker(string name, Sprite sprite, float size, Color color)
    {
        RectTransform t = UIKit.Rect(name, Overlay, 0f, 0f, size, size);
        t.pivot = t.anchorMin = t.anchorMax = new Vector2(0.5f, 0.5f);
        Image image = t.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.color = color;
        image.raycastTarget = false;
        return t;
    }

    /// Centres the view on the points and zooms so each is at least margin metres inside the edge.
    public void Frame(List<Vector3> points, float margin)
    {
        if (points.Count == 0) return;
        float minX = points[0].x, maxX = minX, minZ = points[0].z, maxZ = minZ;
        foreach (Vector3 p in points)
        {
            minX = Mathf.Min(minX, p.x);
            maxX = Mathf.Max(maxX, p.x);
            minZ = Mathf.Min(minZ, p.z);
            maxZ = Mathf.Max(maxZ, p.z);
        }
        Center = new Vector3((minX + maxX) * 0.5f, 0f, (minZ + maxZ) * 0.5f);
        // The zoom measures the shown height; the width shows width/height times as much, so the
        // east-west spread is scaled down by that before the two are compared.
        float north = maxZ - minZ + 2f * margin;
        float east = (maxX - minX + 2f * margin) * _height / _width;
        SetZoom(Mathf.Max(north, east) / WorldSpan);
    }

    /// Points the map at the current view: the uv rect and the large map shader's uniforms.
    public void Refresh()
    {
        Minimap map = Minimap.instance;
        if (map == null) return;

        // Follows the game's map texture if it has been replaced.
        if (_map.texture != map.m_mapTexture) _map.texture = map.m_mapTexture;

        map.WorldToMapPoint(Center, out float cu, out float cv);
        // The shown height is the zoom and the width follows the chart's aspect, so a chart unit
        // covers the same world distance across and up.
        Rect uv = new Rect(0f, 0f, _zoom * _width / _height, _zoom);
        uv.center = new Vector2(cu, cv);
        _map.uvRect = uv;

        // `_pixelSize` grows as the view narrows, so the map's own icons keep their size.
        _material.SetFloat("_zoom", _zoom);
        _material.SetFloat("_pixelSize", 200f / _zoom);
        _material.SetVector("_mapCenter", Center);
    }

    /// The routes are a graphic plotted against the view, so they are rebuilt every frame rather
    /// than tracking each change of view or route.
    public void Redraw() => _lines.SetVerticesDirty();

    /// A world position in the chart's units: origin at the centre, north up.
    public Vector2 WorldToLocal(float x, float z)
    {
        float perPixel = PerPixel;
        return new Vector2((x - Center.x) / perPixel, (z - Center.z) / perPixel);
    }

    /// The exact inverse of WorldToLocal, so a click lands where a marker at that point draws.
    Vector3 LocalToWorld(Vector2 local)
    {
        float perPixel = PerPixel;
        return new Vector3(Center.x + local.x * perPixel, 0f, Center.z + local.y * perPixel);
    }

    /// Grab-and-drag: the centre moves against the drag, by the metres a chart unit reaches.
    void Pan(Vector2 delta)
    {
        // Chart y is world z.
        Center -= new Vector3(delta.x, 0f, delta.y) * PerPixel;
        // Kept on the map texture's world square.
        float half = WorldSpan * 0.5f;
        Center.x = Mathf.Clamp(Center.x, -half, half);
        Center.z = Mathf.Clamp(Center.z, -half, half);
        Refresh();
    }

    /// Zooms about the world point under the pointer, which stays under it.
    void Zoom(float scroll, Vector2 local)
    {
        Vector3 under = LocalToWorld(local);
        // 0.8 and 1.25 are reciprocals, so a step in and a step out return to the same zoom.
        SetZoom(_zoom * (scroll > 0f ? 0.8f : 1.25f));
        Center += under - LocalToWorld(local);
        Refresh();
    }

    void SetZoom(float zoom) => _zoom = Mathf.Clamp(zoom, Minimap.instance.m_minZoom, Minimap.instance.m_maxZoom);

    /// Metres per chart unit: the chart's height shows `_zoom` of the texture's world span.
    float PerPixel => _zoom * WorldSpan / _height;

    static float WorldSpan => Minimap.instance.m_textureSize * Minimap.instance.m_pixelSize;

    /// Valheim's sprite for a vanilla pin type, from the list its own minimap reads.
    public static Sprite PinSprite(Minimap.PinType type)
    {
        foreach (Minimap.SpriteData data in Minimap.instance.m_icons)
            if (data.m_name == type) return data.m_icon;
        return null;
    }

    /// Harbors wear the game's house pin.
    public static Sprite HarborSprite() => PinSprite(Minimap.PinType.Icon1);

    /// The chart's pointer input: ChartWindow's MapInput, answering to this view.
    sealed class Pointer : MonoBehaviour, IPointerClickHandler, IDragHandler, IScrollHandler
    {
        public MapView View;

        public void OnPointerClick(PointerEventData e)
        {
            // A released drag still raises a click; skipping it keeps panning from picking a point.
            if (e.dragging || e.button != PointerEventData.InputButton.Left) return;
            if (Local(e, out Vector2 local)) View.Clicked?.Invoke(View.LocalToWorld(local));
        }

        public void OnDrag(PointerEventData e)
        {
            float scale = transform.lossyScale.x;
            View.Pan(e.delta / (scale > 0f ? scale : 1f));
        }

        public void OnScroll(PointerEventData e)
        {
            if (Mathf.Abs(e.scrollDelta.y) > 0.01f && Local(e, out Vector2 local)) View.Zoom(e.scrollDelta.y, local);
        }

        bool Local(PointerEventData e, out Vector2 local)
        {
            RectTransform rt = (RectTransform)transform;
            bool hit = RectTransformUtility.ScreenPointToLocalPointInRectangle(
                rt, e.position, e.pressEventCamera ?? e.enterEventCamera, out local);
            // Pivot-relative made centre-relative, whatever the pivot.
            local -= rt.rect.center;
            return hit;
        }
    }

    /// Draws every line as RouteLine draws the helm's course: a shadow, the line over it faint
    /// where sailed, and marks marching along the part ahead of a flowing line.
    sealed class LineGraphic : MaskableGraphic
    {
        static readonly Color32 Shadow = new Color32(0, 0, 0, 150);

        public MapView View;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (View == null) return;

            // Every shadow first, then every line, so no shadow falls across another line.
            foreach (MapLine line in View.Lines)
            {
                if (line.Route != null) RouteLine.Segments(vh, line.Route, 3.5f, View.WorldToLocal, Shadow, Shadow, line.Sailed);
            }
            foreach (MapLine line in View.Lines)
            {
                if (line.Route == null) continue;
                Color32 ahead = line.Color;
                // RouteLine's astern alpha, 80 of 255.
                Color32 astern = new Color32(ahead.r, ahead.g, ahead.b, (byte)(ahead.a * 80 / 255));
                RouteLine.Segments(vh, line.Route, 1.75f, View.WorldToLocal, ahead, astern, line.Sailed);
            }
            foreach (MapLine line in View.Lines)
            {
                if (line.Route != null && line.Flowing) RouteLine.Chevrons(vh, line.Route, line.Sailed, rectTransform.rect, View.WorldToLocal);
            }
        }
    }
}
