/*
 * Enlarges the minimap's explore radius while the ship the local player steers or stands on holds
 * a Sonar Antenna, checking the hold once a second and putting back the game's own radius
 * otherwise.
 */
using HarmonyLib;
using UnityEngine;

namespace Hafvisir
{
    // Widens what the minimap uncovers while the player's ship carries a
    // Sonar Antenna in its storage
    [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
    internal static class Antenna
    {
        /// <summary>
        /// The game's own radius, read on the first call; -1 marks it as not yet read.
        /// </summary>
        private static float _vanilla = -1f;
        private static float _nextCheck;
        private static bool _active;

        public static bool Active => _active;

        private static void Prefix(Minimap __instance, Player player)
        {
            if (_vanilla < 0f) _vanilla = __instance.m_exploreRadius;
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 1f;
                Ship ship = player != null ? player.GetControlledShip() ?? player.GetStandingOnShip() : null;
                Inventory hold = Autopilot.Hold(ship);
                _active = hold != null && hold.CountItems(Modules.AntennaName) > 0;
            }
            __instance.m_exploreRadius = _active ? Mathf.Max(_vanilla, Plugin.AntennaRadius.Value) : _vanilla;
        }
    }
}
