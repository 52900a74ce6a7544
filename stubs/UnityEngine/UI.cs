// Stand-in for the Unity engine's uGUI: Canvas, RectTransform layout, Graphic mesh rebuilds, Image, RawImage, Button, RectMask2D and UnityEvent.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        /// Root canvases draw in this order, lowest first.
        public int sortingOrder { get; set; }
        public bool isRootCanvas => Above(transform.parent) == null;
        public Canvas rootCanvas => isRootCanvas ? this : Above(transform.parent).rootCanvas;

        /// The nearest canvas on t or above it.
        internal static Canvas Above(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c != null) return c;
            }
            return null;
        }
    }

    /// Laid out in its parent's rect; a root canvas covers the 1920 x 1080 screen, and its world
    /// units are screen pixels (an overlay canvas at scale 1, origin bottom-left).
    public sealed class RectTransform : Transform
    {
        internal const float ScreenWidth = 1920f, ScreenHeight = 1080f;
        private float _z;

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Mul(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Mul(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Mul(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Mul(d, pivot);
            }
        }

        private bool IsRootCanvas => !(_parent is RectTransform) && GetComponent<Canvas>() != null;
        private static Vector2 Screen => new Vector2(ScreenWidth, ScreenHeight);
        private Rect ParentRect => _parent is RectTransform p ? p.rect : default;

        /// In this transform's own space, relative to the pivot.
        public Rect rect
        {
            get
            {
                Vector2 size = IsRootCanvas ? Screen : Mul(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// Where the pivot sits in the parent's space when anchoredPosition is zero.
        private Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                Vector2 lo = p.min + Mul(p.size, anchorMin), hi = p.min + Mul(p.size, anchorMax);
                return lo + Mul(hi - lo, pivot);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (IsRootCanvas)
                {
                    Vector3 at = Mul(pivot, Screen);
                    return _parent == null ? at : _parent.InverseTransformPoint(at);
                }
                Vector2 local = AnchorReference + anchoredPosition;
                return new Vector3(local.x, local.y, _z);
            }
            set
            {
                // The canvas drives a root canvas's placement.
                if (IsRootCanvas) return;
                anchoredPosition = (Vector2)value - AnchorReference;
                _z = value.z;
            }
        }

        internal static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    }

    public static class RectTransformUtility
    {
        /// Overlay canvases only: world units are screen pixels, so the point maps straight into the rect's plane.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new();
        internal object _owner;

        public void AddListener(UnityAction call) => _calls.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in _calls.ToArray()) call();
        }

        internal void CopyTo(UnityEvent other) => other._calls.AddRange(_calls);
    }
}

namespace UnityEngine.UI
{
    /// Counts what a graphic's mesh is made of; no geometry is kept.
    public class VertexHelper
    {
        public int currentVertCount { get; private set; }
        public int currentIndexCount { get; private set; }

        public void Clear()
        {
            currentVertCount = 0;
            currentIndexCount = 0;
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => currentVertCount++;
        public void AddTriangle(int idx0, int idx1, int idx2) => currentIndexCount += 3;
    }

    public abstract class Graphic : UIBehaviour
    {
        private static Material _defaultMaterial;
        private Color _color = Color.white;
        private Material _material;
        internal bool _dirty = true;
        internal Rect _builtRect;

        public static Material defaultGraphicMaterial => _defaultMaterial ??= new Material((Shader)null);

        public bool raycastTarget { get; set; } = true;
        /// Vertices the last OnPopulateMesh made (the host's `screen` prints it).
        public int vertexCount { get; private set; }
        public RectTransform rectTransform => transform as RectTransform;

        public virtual Color color
        {
            get => _color;
            set
            {
                if (_color == value) return;
                _color = value;
                SetVerticesDirty();
            }
        }

        public virtual Material material
        {
            get => _material != null ? _material : defaultGraphicMaterial;
            set => _material = value;
        }

        public virtual void SetVerticesDirty() => _dirty = true;
        public virtual void SetAllDirty() => _dirty = true;

        /// A quad over the rect, as the engine's default.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = rectTransform.rect;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        internal void Rebuild()
        {
            var vh = new VertexHelper();
            Rect r = rectTransform.rect;
            // The engine skips meshing a rect turned inside out.
            if (r.width >= 0f && r.height >= 0f) OnPopulateMesh(vh);
            vertexCount = vh.currentVertCount;
            _builtRect = r;
            _dirty = false;
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        private Sprite _sprite;
        private Type _type;
        private bool _preserveAspect;

        public Sprite sprite
        {
            get => _sprite;
            set
            {
                if (_sprite == value) return;
                _sprite = value;
                SetAllDirty();
            }
        }

        public Type type { get => _type; set { if (_type != value) { _type = value; SetVerticesDirty(); } } }
        public bool preserveAspect { get => _preserveAspect; set { if (_preserveAspect != value) { _preserveAspect = value; SetVerticesDirty(); } } }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        private Texture _texture;
        private Rect _uvRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture { get => _texture; set { if (_texture != value) { _texture = value; SetAllDirty(); } } }
        public Rect uvRect { get => _uvRect; set { if (_uvRect != value) { _uvRect = value; SetVerticesDirty(); } } }
    }

    /// Clips the raycasts (and in the engine the drawing) of everything under it to its rect.
    public class RectMask2D : UIBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Selectable : UIBehaviour
    {
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }

        public virtual bool IsInteractable() => interactable;

        protected virtual void Awake()
        {
            if (targetGraphic == null) targetGraphic = GetComponent<Graphic>();
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        private ButtonClickedEvent _onClick;

        public ButtonClickedEvent onClick
        {
            get
            {
                // A copy made by Instantiate gets its own event holding the same listeners, so adding
                // to the copy leaves the original alone.
                if (_onClick == null || !ReferenceEquals(_onClick._owner, this))
                {
                    var own = new ButtonClickedEvent { _owner = this };
                    _onClick?.CopyTo(own);
                    _onClick = own;
                }
                return _onClick;
            }
            set
            {
                _onClick = value;
                value._owner = this;
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }
    }

    /// The canvases' per-frame mesh rebuild.
    public static class CanvasUpdateRegistry
    {
        private static List<Graphic> _drawn = new();
        private static HashSet<Graphic> _shown = new();

        /// Graphics drawn at the last PerformUpdate, back to front.
        public static IReadOnlyList<Graphic> drawn => _drawn;

        /// Called by the host once a frame: remeshes every drawn graphic that is dirty, newly shown or resized.
        public static void PerformUpdate()
        {
            List<Graphic> now = InDrawOrder();
            foreach (Graphic g in now)
            {
                if (g._dirty || !_shown.Contains(g) || g.rectTransform.rect != g._builtRect) g.Rebuild();
            }
            _drawn = now;
            _shown = new HashSet<Graphic>(now);
        }

        /// Active, enabled graphics under enabled root canvases: canvases by sortingOrder, then hierarchy order
        /// (later siblings on top).
        internal static List<Graphic> InDrawOrder()
        {
            var list = new List<Graphic>();
            IEnumerable<Canvas> roots = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
                .Where(c => c.enabled && c.isRootCanvas).OrderBy(c => c.sortingOrder);
            foreach (Canvas c in roots) list.AddRange(c.GetComponentsInChildren<Graphic>(false).Where(g => g.enabled));
            return list;
        }
    }
}
