/*
 * Forwards map-panel pointer input to ChartWindow: plain left clicks report a point, drags pan,
 * and wheel scrolls zoom about the pointer.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Hafvisir;

/// <summary>Attach to the map panel.</summary>
internal sealed class MapInput : MonoBehaviour, IPointerClickHandler, IDragHandler, IScrollHandler
{
	public void OnPointerClick(PointerEventData e)
	{
		if (e.dragging || e.button != PointerEventData.InputButton.Left) return;
		if (Local(e, out var p)) ChartWindow.MapClicked(p);
	}

	public void OnDrag(PointerEventData e)
	{
		// Dividing by the x scale turns the screen-pixel delta into panel units; a zero or
		// negative scale falls back to 1.
		float scale = transform.lossyScale.x;
		ChartWindow.Pan(e.delta / (scale > 0f ? scale : 1f));
	}

	public void OnScroll(PointerEventData e)
	{
		if (Mathf.Abs(e.scrollDelta.y) > 0.01f && Local(e, out var p))
			ChartWindow.Zoom(e.scrollDelta.y, p);
	}

	private bool Local(PointerEventData e, out Vector2 local)
	{
		var rt = (RectTransform) transform;
		bool hit = RectTransformUtility.ScreenPointToLocalPointInRectangle(
			rt, e.position, e.pressEventCamera ?? e.enterEventCamera, out local);
		// Moves the origin to the rect's center; the returned flag comes from the conversion
		// alone.
		local -= rt.rect.center;
		return hit;
	}
}
