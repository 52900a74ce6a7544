/*
 * Registers the configurable fuels and picks the fuel a ship's hold will burn next: the matching
 * stack nearest the top-left. Factor returns a per-ship-kind speed multiplier. It is learned from
 * measured speeds, and a Karve falls back to the configured Karve speed. SetShip must run first,
 * because Factor and Learn key on the ship kind it stores.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Hafvisir
{
    internal static class Fuels
    {
        public static readonly List<Fuel> All = new List<Fuel>();

        /// <summary>
        /// Keyed "shipPrefab/fuelPrefab", for example "Karve/Coal". Entries live only in memory.
        /// </summary>
        private static readonly Dictionary<string, float> Factors = new Dictionary<string, float>();
        /// <summary>
        /// Empty until SetShip sees a ship, so keys then start with "/".
        /// </summary>
        private static string _shipKind = "";

        public static float Factor(Fuel fuel)
        {
            if (Factors.TryGetValue(_shipKind + "/" + fuel.Prefab, out float measured))
            {
                return measured;
            }
            // Unlearned Karve trips use Karve speed clamped to 0.1–2 (default 0.78). Every other
            // ship kind uses 1.
            return _shipKind == "Karve" ? Mathf.Clamp(Plugin.KarveSpeed.Value, 0.1f, 2f) : 1f;
        }

        public static bool Regulated { get; private set; }

        public static void SetShip(Ship ship)
        {
            // A null ship keeps the previous kind, but Regulated is still recomputed.
            if (ship != null) _shipKind = Utils.GetPrefabName(ship.gameObject);
            Regulated = Modules.Has(Autopilot.Hold(ship), Modules.RegulatorName);
        }

        public static void Learn(Fuel fuel, float speed, float weight)
        {
            // Example: a Longship measured at 7 m/s on Coal, with cruise 6.5, gives 1.077. With a
            // prior factor of 1 and weight 0.2, the stored factor becomes 1.015. The ratio is
            // clamped to 0.3–2.5.
            float measured = Mathf.Clamp(speed / fuel.BaseCruise, 0.3f, 2.5f);
            Factors[_shipKind + "/" + fuel.Prefab] = Mathf.Lerp(Factor(fuel), measured, weight);
        }

        public static void Init(ConfigFile config)
        {
            Add(config, "Coal", 0.42f, 5.0f, 6.5f);
            Add(config, "SurtlingCore", 0.90f, 17.5f, 9.5f);
            Add(config, "Tar", 1.50f, 5.6f, 12.0f);
            Add(config, "Eitr", 9.0f, 5.9f, 17.0f);
        }

        private static void Add(ConfigFile config, string prefab, float power, float seconds, float cruise)
        {
            // Each fuel gets its own config section, such as "Fuel: Tar", holding three entries.
            string section = "Fuel: " + prefab;
            All.Add(new Fuel
            {
                Prefab = prefab,
                PowerConfig = config.Bind(section, "Power", power, "Thrust on this fuel with someone aboard. 1.0 equals a perfect tailwind in a storm; top speed grows with the square root of this."),
                SecondsConfig = config.Bind(section, "Seconds per item", seconds, "How long one item lasts at full sail. Higher means less fuel used."),
                CruiseConfig = config.Bind(section, "Cruise speed", cruise, "Metres per second a Longship averages on this fuel. Sets the speed of unmanned trips, and every time and fuel estimate."),
            });
        }
        /// <summary>
        /// Overwrites user-edited values. Plugin.Awake calls it only during the config upgrade.
        /// </summary>
        public static void ResetToDefaults()
        {
            foreach (Fuel fuel in All)
            {
                fuel.PowerConfig.Value = (float)fuel.PowerConfig.DefaultValue;
                fuel.SecondsConfig.Value = (float)fuel.SecondsConfig.DefaultValue;
                fuel.CruiseConfig.Value = (float)fuel.CruiseConfig.DefaultValue;
            }
        }

        public static void ResolveAll()
        {
            foreach (Fuel fuel in All) fuel.Resolve();
        }

        public static Fuel Match(ItemDrop.ItemData item)
        {
            foreach (Fuel fuel in All)
            {
                // Only resolved fuels match, by the item's shared name. The first fuel in All
                // order wins.
                if (fuel.Resolved && item.m_shared.m_name == fuel.ItemName) return fuel;
            }
            return null;
        }

        public static Fuel Next(Inventory hold, out ItemDrop.ItemData stack)
        {
            stack = null;
            if (hold == null) return null;
            ResolveAll();
            Fuel best = null;
            foreach (ItemDrop.ItemData item in hold.GetAllItems())
            {
                Fuel fuel = Match(item);
                if (fuel == null) continue;
                // Picks the lowest row, then the lowest column. An item at (3,0) beats one at
                // (0,1).
                if (stack == null || item.m_gridPos.y < stack.m_gridPos.y || (item.m_gridPos.y == stack.m_gridPos.y && item.m_gridPos.x < stack.m_gridPos.x))
                {
                    stack = item;
                    best = fuel;
                }
            }
            return best;
        }

        public static int Count(Inventory hold, Fuel fuel)
        {
            return hold == null || !fuel.Resolved ? 0 : hold.CountItems(fuel.ItemName, -1, true);
        }

        public static int Needed(Fuel fuel, float metres)
        {
            // The divisor is at least 1 metre, so a zero yield cannot divide by zero. For 1000 m
            // at 300 m per item, 3.33 rounds up to 4 items.
            return Mathf.CeilToInt(metres / Mathf.Max(1f, fuel.MetresPerItem));
        }
    }
}
