// Stand-in for the Unity engine's object model: Object, GameObject, Component, Transform, Behaviour, MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model. An object counts as null once it is destroyed. Instantiate
    /// clones a hierarchy by copying fields through a map from originals to copies. Destroy only
    /// marks objects until Scene.EndFrame runs, and Scene.Send calls Start and the other messages
    /// by reflection.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int _nextId;
        internal readonly int _id = ++_nextId;
        internal bool _destroyed;
        public virtual string name { get; set; }

        private static bool Dead(Object o) => o is null || o._destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null, false);
            GameObject go = copy is Component c ? c.gameObject : copy as GameObject;
            go.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original is Material material) return (T)(Object)new Material(material);
            GameObject source = original is Component c ? c.gameObject : original as GameObject;
            var map = new Dictionary<object, object>();
            Cloning.Busy = true;
            GameObject copy = source.CloneTree(map);
            foreach (var pair in map) { if (pair.Value is Component comp && !(comp is Transform)) Cloning.CopyFields(pair.Key, comp, map); }
            Cloning.Busy = false;
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            copy.Wake();
            return (T)map[original];
        }

        /// <summary>
        /// Unity destroys marked objects by itself after the current frame's update. Here they stay
        /// live until Scene.EndFrame is called.
        /// </summary>
        public static void Destroy(Object obj) { if (obj != null) Scene.Doomed.Add(obj); }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject go) go.Kill();
            else if (obj is Component c && !(c is Transform)) c.Remove();
            else if (obj != null) obj._destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            if (go != null) Scene.Kept.Add(go.transform.root.gameObject);
        }

        /// <summary>
        /// The sort mode is ignored, so InstanceID gives no ordering, unlike in Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            return Scene.Roots.ToArray().SelectMany(r => r.GetComponentsInChildren<T>(false)).Cast<T>().ToArray();
        }
    }

    /// Copies components field by field, pointing references inside the copy at the copy.
    internal static class Cloning
    {
        private static readonly Dictionary<Type, FieldInfo[]> Fields = new();
        internal static bool Busy;

        internal static FieldInfo[] Of(Type type)
        {
            if (Fields.TryGetValue(type, out var found)) return found;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            }
            // The engine's own bookkeeping is not copied: the copy gets its own object, parent and children.
            // Of a script's fields only the serialized ones are copied (public or [SerializeField], not readonly);
            // the engine's own components keep all their state.
            return Fields[type] = list.Where(f => f.DeclaringType != typeof(Component) && f.DeclaringType != typeof(MonoBehaviour)
                && !(f.DeclaringType == typeof(Transform) && (f.Name == "_parent" || f.Name == "_children"))
                && (f.DeclaringType.Assembly == typeof(Object).Assembly
                    || ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsNotSerialized))).ToArray();
        }

        internal static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo field in Of(from.GetType())) field.SetValue(to, Remap(field.GetValue(from), map));
        }

        private static object Remap(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (value is Object && map.TryGetValue(value, out var mapped)) return mapped;
            if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
            {
                var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
                return copy;
            }
            Type type = value.GetType();
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)
                && typeof(Object).IsAssignableFrom(type.GetGenericArguments()[0]))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            // Any other reference is shared by the original and the copy. Unity instead gives the
            // copy its own instances of serializable classes and leaves out types it cannot
            // serialize, such as Dictionary.
            return value;
        }
    }

    /// The loaded scene: every root object, the behaviours awaiting Start and the objects to destroy at the end of the frame.
    public static class Scene
    {
        internal static readonly List<GameObject> Roots = new();
        internal static readonly List<Object> Doomed = new();
        internal static readonly HashSet<GameObject> Kept = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        internal static MethodInfo Message(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out var found)) return found;
            MethodInfo method = null;
            for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            return Messages[(type, name)] = method;
        }

        /// Calls a message on every active, enabled behaviour of the scene.
        public static void Send(string message)
        {
            foreach (GameObject root in Roots.ToArray())
            {
                foreach (MonoBehaviour b in root.GetComponentsInChildren<MonoBehaviour>(false))
                {
                    if (b._destroyed || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                    if (!b._started)
                    {
                        b._started = true;
                        b.Call("Start");
                    }
                    if (!b._destroyed) b.Call(message);
                }
            }
        }

        /// Destroys what Destroy marked during the frame.
        public static void EndFrame()
        {
            while (Doomed.Count > 0)
            {
                Object[] doomed = Doomed.ToArray();
                Doomed.Clear();
                foreach (Object obj in doomed) Object.DestroyImmediate(obj);
            }
        }

        /// Destroys every object of the scene but those kept across loads, as loading another scene does.
        public static void Clear()
        {
            foreach (GameObject root in Roots.ToArray()) { if (!Kept.Contains(root)) Object.DestroyImmediate(root); }
            EndFrame();
        }
    }

    public sealed class GameObject : Object
    {
        internal Transform _transform;
        internal readonly List<Component> _components = new();
        private bool _active = true;
        public int layer;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            _transform = (Transform)Activator.CreateInstance(transformType);
            Attach(_transform);
            Scene.Roots.Add(this);
            foreach (Type type in components) { if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type); }
        }

        private GameObject(GameObject like, Transform transform)
        {
            name = like.name;
            layer = like.layer;
            _active = like._active;
            _transform = transform;
            Attach(transform);
            Scene.Roots.Add(this);
        }

        private void Attach(Component c)
        {
            c._gameObject = this;
            _components.Add(c);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => !_destroyed && _active && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Unlike in Unity, neither turning an object on nor turning it off calls OnEnable or
        /// OnDisable. Turning an object on only runs Awake on behaviours that have never had it.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            if (value) Wake();
        }

        /// Awakes the behaviours in this hierarchy that are active and have not awoken.
        internal void Wake()
        {
            if (Cloning.Busy || !activeInHierarchy) return;
            foreach (Component c in _components.ToArray()) { if (c is MonoBehaviour b) b.AwakeOnce(); }
            foreach (Transform child in _transform._children.ToArray()) child.gameObject.Wake();
        }

        internal GameObject CloneTree(Dictionary<object, object> map)
        {
            var transform = (Transform)Activator.CreateInstance(_transform.GetType());
            var copy = new GameObject(this, transform);
            map[this] = copy;
            map[_transform] = transform;
            Cloning.CopyFields(_transform, transform, map);
            foreach (Component c in _components)
            {
                if (c is Transform) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType());
                map[c] = clone;
                copy.Attach(clone);
            }
            foreach (Transform child in _transform._children)
            {
                GameObject sub = child.gameObject.CloneTree(map);
                sub.transform.SetParent(transform, false);
            }
            return copy;
        }

        internal void Kill()
        {
            if (_destroyed) return;
            foreach (Transform child in _transform._children.ToArray()) child.gameObject.Kill();
            foreach (Component c in _components.ToArray()) { if (!(c is Transform)) c.Remove(); }
            _transform._destroyed = true;
            _destroyed = true;
            if (_transform._parent != null) _transform._parent._children.Remove(_transform);
            Scene.Roots.Remove(this);
        }

        internal void Detach(Component c) => _components.Remove(c);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            Attach(c);
            if (c is MonoBehaviour b && activeInHierarchy) b.AwakeOnce();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => _components.FirstOrDefault(c => !c._destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => _components.Where(c => !c._destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (_destroyed || (!includeInactive && !activeInHierarchy)) return;
            found.AddRange(_components.Where(c => !c._destroyed).OfType<T>());
            foreach (Transform child in _transform._children.ToArray()) child.gameObject.Collect(found, includeInactive);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = _transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?._transform;
        public override string name { get => _gameObject?.name; set => _gameObject.name = value; }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();

        internal virtual void Remove()
        {
            if (_destroyed) return;
            if (this is MonoBehaviour b && b._awoken) b.Call("OnDestroy");
            _destroyed = true;
            _gameObject?.Detach(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain flag in this stub. Unlike in Unity, changing it calls no OnEnable or
        /// OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started;

        internal void AwakeOnce()
        {
            if (_awoken) return;
            _awoken = true;
            Call("Awake");
        }

        internal void Call(string message) => Scene.Message(GetType(), message)?.Invoke(this, null);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        /// <summary>
        /// This multiplies the parents' scales axis by axis. Unity's value also takes rotations
        /// into account, so the two differ under a rotated parent with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 scale = lossyScale;
            return new Vector3(Div(local.x, scale.x), Div(local.y, scale.y), Div(local.z, scale.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            if (_parent != null) _parent._children.Remove(this);
            else Scene.Roots.Remove(gameObject);
            _parent = parent;
            if (parent != null) parent._children.Add(this);
            else Scene.Roots.Add(gameObject);
            if (worldPositionStays)
            {
                rotation = worldRotation;
                position = worldPosition;
                Vector3 above = parent == null ? Vector3.one : parent.lossyScale;
                _localScale = new Vector3(Div(worldScale.x, above.x), Div(worldScale.y, above.y), Div(worldScale.z, above.z));
            }
            gameObject.Wake();
        }

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at._children.FirstOrDefault(c => c.name == part);
                if (at == null) return null;
            }
            return at;
        }

        /// <summary>
        /// Here a root transform reports 0, and SetSiblingIndex leaves roots unchanged. Unity
        /// orders root transforms within the scene.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Clamp(index, 0, _parent._children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }
}
