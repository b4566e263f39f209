// Inventory QoL - quick stack patches

using HarmonyLib;

namespace JalveVio.InventoryQoL.Patches
{
    /// <summary>
    /// Takes over StackAll only for a chest that QuickStack.Run has marked as pending, and only
    /// when the items come from the local player's inventory. All other calls run the game's own
    /// code.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
    internal static class InventoryStackAll
    {
        private static bool Prefix(Inventory __instance, Inventory fromInventory, ref int __result)
        {
            if (!QuickStack.IsPending(__instance) || Player.m_localPlayer == default
                || fromInventory != Player.m_localPlayer.GetInventory())
                return true;

            try
            {
                // The moved count becomes the call's result, and returning false skips the
                // original.
                __result = QuickStack.StackInto(__instance, fromInventory, Settings.QuickStackSkipHotbar);
                QuickStack.Granted(__instance, __result);
                return false;
            }
            catch (System.Exception e)
            {
                InventoryModule.Log.LogError(e);
                // On error, the game's own StackAll runs instead.
                return true;
            }
        }
    }

    // Reports a server refusal on the stacking client, which is the one left
    // to tell the player about it.
    [HarmonyPatch(typeof(Container), "RPC_StackResponse")]
    internal static class ContainerStackResponse
    {
        /// <summary>
        /// Handles a refusal for a pending chest and skips the original handler. Granted replies
        /// and chests that are not pending go to the original.
        /// </summary>
        private static bool Prefix(Container __instance, bool granted)
        {
            try
            {
                if (!granted && QuickStack.IsPending(__instance.GetInventory())) { QuickStack.Refused(__instance.GetInventory()); return false; }
            }
            catch (System.Exception e) { InventoryModule.Log.LogError(e); }
            // Also reached after a logged error, so the original still runs.
            return true;
        }
    }
}
