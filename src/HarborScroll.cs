using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Hafvisir;

/// <summary>The harbor list is paged to keep UI instancing managable, so scrolling is implemented by hand.</summary>
internal sealed class HarborScroll : MonoBehaviour, IScrollHandler
{
	public void OnScroll(PointerEventData e)
	{
		// Deltas of 0.01 or less are ignored so near-zero scroll events don't page the list.
		if (Mathf.Abs(e.scrollDelta.y) > 0.01f) ChartWindow.ScrollHarbors(e.scrollDelta.y);
	}
}
