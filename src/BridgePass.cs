/*
 * Ticks every half second. Every sixth tick it rescans the scene for drawbridge doors and turns
 * each one into a circular gate around its door. Every tick it hands each ship that lies inside a
 * gate, with the gate widened by that ship's hull clearance, to GhostHull.Hold. Bridges reads the
 * same Drawbridges list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hafvisir
{
    // Keeps a list of the drawbridges in the scene and lets ships inside a
    // bridge's gate pass through it.
    internal static class BridgePass
    {
        private const float Frame = 4f;
        private static readonly List<Gate> Gates = new List<Gate>();
        public static readonly List<Door> Drawbridges = new List<Door>();
        private static float _timer;
        /// <summary>
        /// Counts down ticks between rescans. A scan sets it to 5, so the next scan comes on the
        /// sixth tick, about every three seconds.
        /// </summary>
        private static int _refresh;

        private struct Gate
        {
            public Vector3 Centre;
            public float Radius;
        }

        /// <summary>
        /// Only the horizontal distance to each gate centre counts, and margin widens every gate by
        /// the same amount.
        /// </summary>
        public static bool InGate(Vector3 point, float margin = 0f)
        {
            foreach (Gate gate in Gates)
            {
                float dx = point.x - gate.Centre.x, dz = point.z - gate.Centre.z;
                float reach = gate.Radius + margin;
                if (dx * dx + dz * dz < reach * reach) return true;
            }
            return false;
        }

        public static bool Covers(Collider collider)
        {
            if (collider == null || Gates.Count == 0 || !InGate(collider.bounds.center)) return false;
            // Only building pieces inside a gate count
            return collider.GetComponentInParent<Piece>() != null;
        }

        public static void Tick()
        {
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = 0.5f;
            // Clearing here leaves Bridges with no drawbridges to work.
            if (!Plugin.BridgesPassable.Value || ZNetScene.instance == null || Ship.Instances.Count == 0)
            {
                Gates.Clear();
                Drawbridges.Clear();
                return;
            }
            if (_refresh-- <= 0)
            {
                _refresh = 5;
                Gates.Clear();
                Drawbridges.Clear();
                foreach (Door door in Object.FindObjectsByType<Door>(FindObjectsSortMode.None))
                {
                    if (!Bridges.IsDrawbridge(door)) continue;
                    Drawbridges.Add(door);
                    // Without a measurable deck the radius is 8; otherwise it is the deck's
                    // largest dimension, so a 10 x 1 x 6 deck gives a gate of 10 + 4 = 14.
                    float radius = 8f;
                    if (Bridges.Deck(door, out Bounds deck))
                        radius = Mathf.Max(deck.size.x, Mathf.Max(deck.size.y, deck.size.z));
                    Gates.Add(new Gate { Centre = door.transform.position, Radius = radius + Frame });
                }
            }
            if (Gates.Count == 0) return;
            foreach (Ship ship in Ship.Instances)
            {
                if (ship == null || !InGate(ship.transform.position, Fleet.HullClearance(ship))) continue;
                GhostHull.Hold(ship, 1.2f);
            }
        }
    }
}
