// Inventory QoL - counting from nearby chests
//
// While a recipe or a piece is being checked or paid for, item counts also
// include what nearby chests hold.

using HarmonyLib;

namespace JalveVio.InventoryQoL.Patches
{
    /// <summary>
    /// Each prefix here opens a CraftFromChests scope and its finalizer closes it, bracketing every
    /// requirement check, payment and requirement display.
    /// </summary>
    [HarmonyPatch(typeof(Player), "HaveRequirementItems",
        typeof(Recipe), typeof(bool), typeof(int), typeof(int))]
    internal static class PlayerHaveRequirementItems
    {
        /// <summary>
        /// Opens the scope before the original runs.
        /// </summary>
        private static void Prefix() => CraftFromChests.Enter();

        /// <summary>
        /// A finalizer runs even when the original throws, so Exit always pairs with Enter.
        /// Returning __exception unchanged keeps it thrown.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception)
        {
            CraftFromChests.Exit();
            return __exception;
        }
    }

    /// <summary>
    /// The same bracket for checking whether a piece can be built.
    /// </summary>
    [HarmonyPatch(typeof(Player), "HaveRequirements",
        typeof(Piece), typeof(Player.RequirementMode))]
    internal static class PlayerHaveRequirementsPiece
    {
        private static void Prefix() => CraftFromChests.Enter();

        private static System.Exception Finalizer(System.Exception __exception)
        {
            CraftFromChests.Exit();
            return __exception;
        }
    }

    /// <summary>
    /// The same bracket for paying for a recipe or piece.
    /// </summary>
    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    internal static class PlayerConsumeResources
    {
        private static void Prefix() => CraftFromChests.Enter();

        private static System.Exception Finalizer(System.Exception __exception)
        {
            CraftFromChests.Exit();
            return __exception;
        }
    }

    /// <summary>
    /// The same bracket for each requirement slot the crafting panel draws.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    internal static class InventoryGuiSetupRequirement
    {
        private static void Prefix() => CraftFromChests.Enter();

        private static System.Exception Finalizer(System.Exception __exception)
        {
            CraftFromChests.Exit();
            return __exception;
        }
    }

    /// <summary>
    /// Inside a scope, adds chest contents to the count for inventories that
    /// CraftFromChests.Applies accepts.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems),
        typeof(string), typeof(int), typeof(bool))]
    internal static class InventoryCountItems
    {
        private static void Postfix(Inventory __instance,
            string name, int quality, bool matchWorldLevel, ref int __result)
        {
            // A null name counts every item. QuickStack.StackInto counts that way, so its before
            // and after totals stay chest-only.
            if (name == default || !CraftFromChests.Applies(__instance)) return;
            // On error the unadjusted count is kept.
            try { __result += CraftFromChests.CountInChests(name, quality, matchWorldLevel); }
            catch (System.Exception e) { InventoryModule.Log.LogError(e); }
        }
    }
}
