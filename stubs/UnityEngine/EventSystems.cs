// Stand-in for the Unity engine's UI event system (UnityEngine.EventSystems): handler interfaces, PointerEventData, and the one mouse the host points with.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class PointerEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public Vector2 position { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public bool dragging { get; set; }
        public bool eligibleForClick { get; set; }
        public int clickCount { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        // Overlay canvases raycast without a camera, so the engine reports none.
        public Camera pressEventCamera => null;
        public Camera enterEventCamera => null;
    }

    /// The mouse over the overlay canvases, as the engine's input module drives it, for the host's
    /// click, drag, scroll and hover commands. Every action first moves the pointer to its point.
    public static class PointerInput
    {
        /// Movement under this many pixels stays a click (the engine's pixelDragThreshold).
        public const float DragThreshold = 10f;
        private static readonly List<GameObject> Hovered = new();

        /// The top-most active, enabled raycast-target graphic under the point, or null.
        public static GameObject Raycast(Vector2 screenPoint)
        {
            Graphic top = null;
            foreach (Graphic g in CanvasUpdateRegistry.InDrawOrder())
            {
                if (g.raycastTarget && Hits(g.transform, screenPoint)) top = g;
            }
            return top != null ? top.gameObject : null;
        }

        /// The centre of the rect, in screen pixels.
        public static Vector2 ScreenCenter(RectTransform rect) => rect.TransformPoint(rect.rect.center);

        /// Moves the pointer: exits the objects it left and enters the ones it is now over; returns the hit.
        public static GameObject Hover(Vector2 screenPoint)
        {
            GameObject over = Raycast(screenPoint);
            var e = new PointerEventData { position = screenPoint, pointerEnter = over };
            var chain = new List<GameObject>();
            for (Transform t = over != null ? over.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            foreach (GameObject old in Hovered.ToArray())
            {
                if (chain.Contains(old)) continue;
                Hovered.Remove(old);
                Execute<IPointerExitHandler>(old, h => h.OnPointerExit(e));
            }
            foreach (GameObject now in chain)
            {
                if (Hovered.Contains(now)) continue;
                Hovered.Add(now);
                Execute<IPointerEnterHandler>(now, h => h.OnPointerEnter(e));
            }
            return over;
        }

        /// Left press and release at the point; returns the object whose click handlers ran, or null.
        public static GameObject Click(Vector2 screenPoint) => Release(Press(screenPoint));

        /// Presses at `from`, moves by `delta` and releases. Past the threshold the drag handler gets
        /// begin, drag and end with dragging set, and a click still follows when it is also the click
        /// handler under the release point, as in the engine. Returns the drag handler's object, or null.
        public static GameObject Drag(Vector2 from, Vector2 delta)
        {
            PointerEventData e = Press(from);
            e.position = from + delta;
            e.delta = delta;
            Hover(e.position);
            if (e.pointerDrag != null && delta.sqrMagnitude >= DragThreshold * DragThreshold)
            {
                Execute<IBeginDragHandler>(e.pointerDrag, h => h.OnBeginDrag(e));
                e.dragging = true;
                if (e.pointerPress != e.pointerDrag)
                {
                    Execute<IPointerUpHandler>(e.pointerPress, h => h.OnPointerUp(e));
                    e.eligibleForClick = false;
                    e.pointerPress = null;
                }
                Execute<IDragHandler>(e.pointerDrag, h => h.OnDrag(e));
            }
            bool dragged = e.dragging;
            Release(e);
            return dragged ? e.pointerDrag : null;
        }

        /// One wheel movement of `delta` (positive is away from the user); returns the scroll handler's object, or null.
        public static GameObject Scroll(Vector2 screenPoint, float delta)
        {
            GameObject over = Hover(screenPoint);
            var e = new PointerEventData { position = screenPoint, scrollDelta = new Vector2(0f, delta), pointerEnter = over };
            return ExecuteHierarchy<IScrollHandler>(over, h => h.OnScroll(e));
        }

        private static PointerEventData Press(Vector2 point)
        {
            GameObject over = Hover(point);
            var e = new PointerEventData
            {
                position = point, pressPosition = point, button = PointerEventData.InputButton.Left,
                clickCount = 1, eligibleForClick = true, pointerEnter = over,
            };
            e.pointerPress = ExecuteHierarchy<IPointerDownHandler>(over, h => h.OnPointerDown(e)) ?? Handler<IPointerClickHandler>(over);
            e.pointerDrag = Handler<IDragHandler>(over);
            return e;
        }

        private static GameObject Release(PointerEventData e)
        {
            GameObject over = Raycast(e.position);
            Execute<IPointerUpHandler>(e.pointerPress, h => h.OnPointerUp(e));
            GameObject clicked = null;
            if (e.eligibleForClick && e.pointerPress != null && e.pointerPress == Handler<IPointerClickHandler>(over))
            {
                clicked = e.pointerPress;
                Execute<IPointerClickHandler>(clicked, h => h.OnPointerClick(e));
            }
            if (e.dragging) Execute<IEndDragHandler>(e.pointerDrag, h => h.OnEndDrag(e));
            e.dragging = false;
            return clicked;
        }

        /// Inside the graphic's rect and inside every enabled RectMask2D above it.
        private static bool Hits(Transform t, Vector2 p)
        {
            if (!RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, p, null)) return false;
            for (; t != null; t = t.parent)
            {
                RectMask2D mask = t.GetComponent<RectMask2D>();
                if (mask != null && mask.enabled && !RectTransformUtility.RectangleContainsScreenPoint(mask.rectTransform, p, null)) return false;
            }
            return true;
        }

        private static bool Receives(object handler) => !(handler is Behaviour b) || b.isActiveAndEnabled;

        /// The first object from go upwards with an active handler of T.
        private static GameObject Handler<T>(GameObject go)
        {
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
            {
                foreach (T h in t.gameObject.GetComponents<T>()) { if (Receives(h)) return t.gameObject; }
            }
            return null;
        }

        private static void Execute<T>(GameObject go, Action<T> call)
        {
            if (go == null) return;
            foreach (T h in go.GetComponents<T>()) { if (Receives(h)) call(h); }
        }

        private static GameObject ExecuteHierarchy<T>(GameObject go, Action<T> call)
        {
            GameObject target = Handler<T>(go);
            Execute(target, call);
            return target;
        }
    }
}
