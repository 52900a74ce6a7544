/*
 * After each Player or GameCamera runs Awake, GhostHull.TeachMasks is handed the instance once for
 * every listed class in its hierarchy.
 */
using HarmonyLib;
using UnityEngine;

namespace Hafvisir
{
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class PlayerSeesGhostHulls
    {
        private static void Postfix(Player __instance)
        {
            GhostHull.TeachMasks(__instance, typeof(Player));
            GhostHull.TeachMasks(__instance, typeof(Humanoid));
            GhostHull.TeachMasks(__instance, typeof(Character));
        }
    }

    [HarmonyPatch(typeof(GameCamera), "Awake")]
    internal static class CameraSeesGhostHulls
    {
        private static void Postfix(GameCamera __instance)
        {
            GhostHull.TeachMasks(__instance, typeof(GameCamera));
        }
    }
}
