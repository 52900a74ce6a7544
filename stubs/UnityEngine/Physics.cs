// Stand-in for the Unity engine's plain physics: colliders as world-space axis-aligned boxes, layers, queries and rigid bodies.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity physics with every collider reduced to its world-space axis-aligned bounds.
    /// Queries test only those boxes, and Simulate only turns forces into velocity and motion, with
    /// no contacts between bodies.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public struct LayerMask
    {
        internal static readonly string[] Names = new string[32];
        public int value;

        static LayerMask()
        {
            string[] named = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
                "effect", "piece", "character", "static_solid", "terrain", "item", "Default_small", "piece_nonsolid",
                "character_net", "character_ghost", "hitbox", "skybox", "vehicle", "character_noenv", "smoke", "viewblock" };
            named.CopyTo(Names, 0);
        }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string name in names) { int layer = NameToLayer(name); if (layer >= 0) mask |= 1 << layer; }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger;
        public Vector3 center;

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// The collider's local box before the transform: a unit cube unless the type says otherwise.
        internal virtual Vector3 LocalSize => Vector3.one;

        public Bounds bounds
        {
            get
            {
                Vector3 half = Vector3.Scale(LocalSize, transform.lossyScale) * 0.5f;
                Vector3 middle = transform.TransformPoint(center);
                var box = new Bounds(middle, Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    box.Encapsulate(middle + transform.rotation * new Vector3((i & 1) == 0 ? -half.x : half.x,
                        (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z));
                }
                return box;
            }
        }

        internal bool Live(int mask, QueryTriggerInteraction triggers) =>
            !_destroyed && enabled && gameObject.activeInHierarchy && (mask & (1 << gameObject.layer)) != 0
            && !(isTrigger && triggers == QueryTriggerInteraction.Ignore);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        internal override Vector3 LocalSize => size;
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>
        /// Queries use this capsule's bounding box, not the rounded shape that Unity tests.
        /// </summary>
        internal override Vector3 LocalSize => new Vector3(radius * 2f, height, radius * 2f);
    }

    /// <summary>
    /// This is a fixed unit cube here. Unity's terrain collider follows the terrain's heights.
    /// </summary>
    public class TerrainCollider : Collider { }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public float mass = 1f;
        public bool isKinematic;
        public bool useGravity = true;
        private Vector3 _force, _kick;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: _force += force / Mathf.Max(mass, 0.0001f); break;
                case ForceMode.Acceleration: _force += force; break;
                case ForceMode.Impulse: _kick += force / Mathf.Max(mass, 0.0001f); break;
                default: _kick += force; break;
            }
        }

        /// One fixed step: forces turn into velocity, velocity into motion.
        internal void Integrate(float dt)
        {
            if (isKinematic) { _force = _kick = Vector3.zero; return; }
            // useGravity is never read here. Unlike in Unity, bodies gain no gravity and lose
            // nothing to drag.
            linearVelocity += _force * dt + _kick;
            _force = _kick = Vector3.zero;
            position += linearVelocity * dt;
            if (angularVelocity.sqrMagnitude > 0f)
            {
                rotation = Quaternion.Euler(angularVelocity * (dt * Mathf.Rad2Deg)) * rotation;
            }
        }
    }

    public static class Physics
    {
        private static readonly bool[,] Ignored = new bool[32, 32];

        /// Moves every awake body on by one step.
        public static void Simulate(float step)
        {
            foreach (Rigidbody body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None)) body.Integrate(step);
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            Ignored[layer1, layer2] = Ignored[layer2, layer1] = ignore;
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => Ignored[layer1, layer2];

        /// Bodies are not stopped by one another's colliders here, so there is no pair to ignore.
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }

        internal static IEnumerable<Collider> All(int mask, QueryTriggerInteraction triggers) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => c.Live(mask, triggers));

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return All(layerMask, queryTriggerInteraction)
                .Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                box.Encapsulate(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x,
                    (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
            }
            return All(layermask, queryTriggerInteraction).Any(c => c.bounds.Intersects(box));
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var ray = new Ray(origin, direction);
            int count = 0;
            foreach (Collider c in All(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                // A ray that starts inside a box hits it at distance 0 here. Unity does not report
                // colliders that contain the ray's origin.
                if (Enter(c.bounds, ray, out float distance) && distance <= maxDistance)
                {
                    results[count++] = new RaycastHit { collider = c, distance = distance, point = ray.GetPoint(distance) };
                }
            }
            return count;
        }

        /// Where a ray enters a box (the slab method), or false when it misses.
        private static bool Enter(Bounds box, Ray ray, out float distance)
        {
            float near = 0f, far = float.MaxValue;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = axis == 0 ? ray.origin.x : axis == 1 ? ray.origin.y : ray.origin.z;
                float d = axis == 0 ? ray.direction.x : axis == 1 ? ray.direction.y : ray.direction.z;
                float lo = axis == 0 ? box.min.x : axis == 1 ? box.min.y : box.min.z;
                float hi = axis == 0 ? box.max.x : axis == 1 ? box.max.y : box.max.z;
                if (Mathf.Abs(d) < 1e-8f)
                {
                    if (o < lo || o > hi) { distance = 0f; return false; }
                    continue;
                }
                float a = (lo - o) / d, b = (hi - o) / d;
                near = Mathf.Max(near, Mathf.Min(a, b));
                far = Mathf.Min(far, Mathf.Max(a, b));
            }
            distance = near;
            return near <= far;
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }
}
