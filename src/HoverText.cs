using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Hafvisir;

/// Tells its owner when the pointer comes over its object (true) and leaves it (false).
internal sealed class HoverText : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Action<bool> Changed;

    public void OnPointerEnter(PointerEventData e) => Changed?.Invoke(true);

    public void OnPointerExit(PointerEventData e) => Changed?.Invoke(false);
}
