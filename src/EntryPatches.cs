/*
 * Harmony patches hand the game's ship behaviour to Autopilot and Fleet. Each fixed update either
 * Autopilot drives the ship or Fleet does, and afterwards the speed setting is forced for moving
 * or stranded fleet ships. Sail force is computed here while Autopilot.EngineActive holds. Strong
 * steering input cancels a fleet voyage or pauses the helm. Damage is skipped for ships in certain
 * voyage states.
 */
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Hafvisir
{
    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
    internal static class ShipFixedUpdatePatch
    {
        /// <summary>
        /// Returns void, so the game's own update always runs after this. GhostHull.Ensure is
        /// called only for moving ships, and before Fleet.DriveInstance.
        /// </summary>
        private static void Prefix(Ship __instance, float fixedDeltaTime)
        {
            if (Autopilot.Controls(__instance))
            {
                Autopilot.Drive(__instance, fixedDeltaTime);
            }
            else
            {
                Autopilot.Settle(__instance, fixedDeltaTime);
                if (Fleet.Moving(__instance))
                {
                    GhostHull.Ensure(__instance);
                }
                Fleet.DriveInstance(__instance);
            }
        }

        private static void Postfix(Ship __instance)
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }
            // Overwrites whatever speed the original update left: Full while Fleet reports the
            // ship moving, Stop while stranded.
            if (Fleet.Moving(__instance))
            {
                __instance.m_speed = Ship.Speed.Full;
            }
            else if (Fleet.Stranded(__instance))
            {
                __instance.m_speed = Ship.Speed.Stop;
            }
        }
    }

    [HarmonyPatch(typeof(Ship), "GetSailForce")]
    internal static class ShipSailForcePatch
    {
        private static bool Prefix(Ship __instance, float sailSize, ref Vector3 __result)
        {
            if (!Autopilot.EngineActive(__instance))
            {
                return true;
            }
            // Power is capped at 1, so a fuel with Power 1.5 pushes no harder here than one with
            // 1.0. Coal at 0.42 gives 42% of full forward thrust.
            Vector3 target = __instance.transform.forward * (__instance.m_sailForceFactor * sailSize * Mathf.Min(1f, Autopilot.Burning.Power));
            // SmoothDamp over about one second, reusing the game's m_windChangeVelocity as its
            // state, makes thrust ramp instead of jumping.
            __instance.m_sailForce = Vector3.SmoothDamp(__instance.m_sailForce, target, ref __instance.m_windChangeVelocity, 1f, 99f);
            __result = __instance.m_sailForce;
            return false;
        }
    }

    [HarmonyPatch(typeof(Ship), "ApplyControlls")]
    internal static class ShipControlsPatch
    {
        private static bool Prefix(Ship __instance, Vector3 dir)
        {
            // Counts as steering when sideways input exceeds 0.1 or forward input exceeds 0.5.
            // This check runs before the Autopilot check, so it applies whoever holds the helm.
            if (Fleet.Moving(__instance) && (Mathf.Abs(dir.x) > 0.1f || Mathf.Abs(dir.z) > 0.5f))
            {
                Fleet.Cancel(__instance.m_nview.GetZDO(), "a player took the rudder", false);
            }
            if (!Autopilot.Controls(__instance))
            {
                return true;
            }
            if (Mathf.Abs(dir.x) > 0.1f || Mathf.Abs(dir.z) > 0.5f)
            {
                Autopilot.Pause("Hafvisir paused: manual steering");
                Autopilot.ReleaseToPlayer();
                return true;
            }
            // Small input while Autopilot controls the ship is swallowed, because false skips the
            // game's ApplyControlls.
            return false;
        }
    }

    [HarmonyPatch(typeof(StoreGui), "IsVisible")]
    internal static class ChartBlocksInputPatch
    {
        private static void Postfix(ref bool __result)
        {
            if (ChartWindow.IsOpen || FleetWindow.IsOpen)
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class UnmannedShipsTakeNoDamagePatch
    {
        private static bool Prefix(WearNTear __instance)
        {
            ZNetView view = __instance.m_nview;
            if (view == null || !view.IsValid())
            {
                return true;
            }
            if (!Plugin.UnmannedInvulnerable.Value)
            {
                return true;
            }
            VoyageState status = Fleet.State(view.GetZDO());
            // False skips RPC_Damage, so the hit is ignored only when the ship is moving, Adrift
            // or Cursed. Any other state takes damage normally.
            return !Fleet.Moving(status) && status != VoyageState.Adrift && status != VoyageState.Cursed;
        }
    }
}
