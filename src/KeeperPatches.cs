using HarmonyLib;

namespace Hafvisir
{
    // A trader carrying a Keeper handles purchases itself and takes no sales
    [HarmonyPatch(typeof(Trader), "OnBought")]
    internal static class KeeperSold
    {
        private static bool Prefix(Trader __instance)
        {
            Keeper keeper = __instance.GetComponent<Keeper>();
            if (keeper == null) return true;
            keeper.Bought();
            // Returning false skips the game's OnBought, and the Keeper handles the purchase.
            return false;
        }
    }

    [HarmonyPatch(typeof(Trader), "OnSold")]
    internal static class KeeperBought
    {
        /// <summary>
        /// This is false for a Keeper trader, which skips OnSold entirely.
        /// </summary>
        private static bool Prefix(Trader __instance) => __instance.GetComponent<Keeper>() == null;
    }
}
