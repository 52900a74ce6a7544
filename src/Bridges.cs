/*
 * Every half second, examines each drawbridge from BridgePass within 160 metres of the ship. A
 * lowered deck that the route passes close to sets Ahead to its distance along the route. It is
 * raised once it is within 130 metres, if the helm may work it and it has rested. A bridge the
 * helm may not work sets Barred when it is under 70 metres ahead. Raised bridges are tracked by
 * their closest approach and brought down again by Lower.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Hafvisir
{
    // Raises the drawbridges lying on the ship's course ahead of it and
    // lowers them again once the ship is well past.
    internal static class Bridges
    {
        private const float Reach = 160f;
        private const float OpenWithin = 130f;
        /// <summary>
        /// Distance to the ship when the helm raised the bridge, later shrunk to the closest
        /// approach. Only bridges in here are ever lowered.
        /// </summary>
        private static readonly Dictionary<Door, float> Raised = new Dictionary<Door, float>();
        private static readonly Dictionary<Door, float> Used = new Dictionary<Door, float>();
        private static readonly List<Door> Scratch = new List<Door>();
        private static readonly Dictionary<Door, float> Heights = new Dictionary<Door, float>();
        private static float _timer;
        public static float Ahead { get; private set; } = float.MaxValue;

        // A lowered drawbridge on course, close ahead, that the helm may not work.
        public static bool Barred { get; private set; }

        public static void Reset()
        {
            Heights.Clear(); Raised.Clear(); Used.Clear();
            Ahead = float.MaxValue;
            Barred = false;
            _timer = 0f;
        }

        public static void Tick(Ship ship, Nav.Route route, float progress, float halfBeam, float halfLength, float dt)
        {
            _timer -= dt;
            if (_timer > 0f) return;
            _timer = 0.5f;
            Ahead = float.MaxValue;
            Barred = false;
            Vector3 pos = ship.transform.position;
            foreach (Door door in BridgePass.Drawbridges)
            {
                if (!IsDrawbridge(door)) continue;
                // Doors beyond Reach are not examined at all.
                if ((door.transform.position - pos).sqrMagnitude > Reach * Reach) continue;
                Bounds deck;
                if (!Deck(door, out deck)) continue;
                // A bridge raised by the helm whose deck is still moving counts
                // as lying ahead while it is in front of the ship
                bool moving = Heights.TryGetValue(door, out var prev) && Mathf.Abs(deck.size.y - prev) > 0.04f;
                Heights[door] = deck.size.y;
                Vector3 off = door.transform.position - pos; off.y = 0f;
                if (Raised.ContainsKey(door) && moving && Vector3.Dot(off, ship.transform.forward) > 0f)
                    Ahead = Mathf.Min(Ahead, Mathf.Max(0f, off.magnitude - 4f));
                if (!Lowered(deck)) continue;
                // With a half beam of 2, the route must pass within 5 metres of the deck box.
                float ahead = OnCourse(route, progress, deck, halfBeam + 3f);
                if (ahead < 0f) continue;
                Ahead = Mathf.Min(Ahead, ahead);
                if (!MayUse(door)) { if (ahead < 70f) Barred = true; continue; }
                if (ahead > OpenWithin) continue;
                if (!Rested(door)) continue;
                if (!Raised.ContainsKey(door))
                {
                    var helm = Player.m_localPlayer;
                    if (helm != null) helm.Message(MessageHud.MessageType.Center, "Hafvisir: raising the drawbridge");
                }
                // The distance is kept from the first raising only. Use runs again on a later pass
                // whenever the deck still reads lowered and the door has rested.
                if (!Raised.ContainsKey(door)) Raised[door] = off.magnitude;
                Use(door);
            }
            Lower(pos, halfLength, false);
        }

        /// <summary>
        /// Without all, a bridge comes down once the ship is over 12 m beyond its closest approach
        /// and over half its length plus 16 m away, and the door has rested. With all, 4 m beyond
        /// the closest approach is enough and resting is ignored. A closest approach of 5 and a
        /// half length of 10 means beyond 26 m.
        /// </summary>
        public static void Lower(Vector3 pos, float halfLength, bool all)
        {
            Scratch.Clear();
            foreach (var entry in Raised)
            {
                Door door = entry.Key;
                if (door == null) { Scratch.Add(door); continue; }
                Vector3 off = door.transform.position - pos;
                off.y = 0f;
                float dist = off.magnitude;
                // A closer distance goes through Nearest and is written back after the loop, so
                // Raised is not changed while it is being enumerated.
                if (dist < entry.Value) { Nearest[door] = dist; continue; }
                if (!(dist > entry.Value + 12f && dist > halfLength + 16f || (all && dist > entry.Value + 4f))) continue;
                if (!Rested(door) && !all) continue;
                Bounds deck;
                // Use only runs while the deck stands raised; the entry is dropped either way.
                if (Deck(door, out deck) && !Lowered(deck)) Use(door);
                Scratch.Add(door);
            }
            foreach (var entry in Nearest) Raised[entry.Key] = entry.Value;
            Nearest.Clear();
            foreach (Door door in Scratch) Raised.Remove(door);
        }

        private static readonly Dictionary<Door, float> Nearest = new Dictionary<Door, float>();

        // Drawbridges are recognised by their prefab name.
        internal static bool IsDrawbridge(Door door)
        {
            if (door == null || door.m_nview == null || !door.m_nview.IsValid()) return false;
            return Utils.GetPrefabName(door.gameObject).ToLowerInvariant().Contains("drawbridge");
        }

        // The moving deck piece hangs under the hinged Rigidbody.
        internal static bool Deck(Door door, out Bounds deck)
        {
            deck = default;
            // Only the first Rigidbody found under the door is read. The deck is the union of the
            // world bounds of its enabled, non-trigger colliders.
            Rigidbody body = door.GetComponentInChildren<Rigidbody>();
            if (body == null) return false;
            bool any = false;
            foreach (Collider collider in body.GetComponentsInChildren<Collider>())
            {
                if (collider.isTrigger || !collider.enabled) continue;
                if (any) deck.Encapsulate(collider.bounds); else deck = collider.bounds;
                any = true;
            }
            return any;
        }

        // Closed door-bridges are thin slabs; walls and other doors are tall.
        private static bool Lowered(Bounds deck)
            => deck.size.y < Mathf.Max(deck.size.x, deck.size.z) * 0.75f;

        /// <summary>
        /// Samples every 3 m from the ship's progress up to 160 m, stopping at the route's end.
        /// Each point is set to the deck centre's height, so only horizontal distance counts.
        /// Returns the first matching distance, or -1 when the route misses the deck.
        /// </summary>
        private static float OnCourse(Nav.Route route, float progress, Bounds deck, float margin)
        {
            for (float d = 0f; d <= Reach; d += 3f)
            {
                if (progress + d > route.Length) break;
                route.PointAt(progress + d, out float x, out float z);
                if (deck.SqrDistance(new Vector3(x, deck.center.y, z)) < margin * margin) return d;
            }
            return -1f;
        }

        // Ward and key gate toggling; a key-gated bridge is never worked
        // from the helm.
        private static bool MayUse(Door door)
        {
            if (door.m_keyItem != null) return false;
            return !door.m_checkGuardStone
                || PrivateArea.CheckAccess(door.transform.position, 0f, false, false);
        }

        // A bridge is worked again only once its last move has settled
        private static bool Rested(Door door)
            => !Used.TryGetValue(door, out float last) || Time.time > last + 8f;

        private static void Use(Door door)
        {
            Used[door] = Time.time;
            Plugin.Log.LogInfo($"Drawbridge at {door.transform.position.x:0},{door.transform.position.z:0} worked by the helm (was state {door.m_nview.GetZDO().GetInt(ZDOVars.s_state)})");
            door.m_nview.InvokeRPC("UseDoor", true);
        }
    }
}
