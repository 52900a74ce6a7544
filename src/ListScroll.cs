using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Hafvisir;

/// Hands each wheel step over a list to its owner as one row: -1 up, +1 down.
internal sealed class ListScroll : MonoBehaviour, IScrollHandler
{
    public Action<int> Scrolled;

    public void OnScroll(PointerEventData e)
    {
        // As in HarborScroll, deltas of 0.01 or less are ignored; a positive delta is the wheel
        // turned up, which moves the list up a row.
        if (Mathf.Abs(e.scrollDelta.y) > 0.01f) Scrolled?.Invoke(e.scrollDelta.y > 0f ? -1 : 1);
    }
}
